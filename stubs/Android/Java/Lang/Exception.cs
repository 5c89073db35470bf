// Stands in for Mono.Android's Java.Lang.Exception: the peer of java.lang.Exception.
using Android.Runtime;

namespace Java.Lang;

[Register("java/lang/Exception", DoNotGenerateAcw = true)]
public class Exception(IntPtr handle, JniHandleOwnership transfer) : Throwable(handle, transfer);
