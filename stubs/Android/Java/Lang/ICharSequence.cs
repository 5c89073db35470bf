// Stands in for Mono.Android's Java.Lang.ICharSequence and the java.lang.String peer that answers it.
using Android.Runtime;

namespace Java.Lang;

[Register("java/lang/CharSequence", "", "Java.Lang.String")]
public interface ICharSequence : IJavaObject
{
}

[Register("java/lang/String", DoNotGenerateAcw = true)]
internal sealed class String(IntPtr handle, JniHandleOwnership transfer) : Object(handle, transfer), ICharSequence;
