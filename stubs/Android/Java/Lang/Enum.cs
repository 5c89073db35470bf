// Stands in for Mono.Android's Java.Lang.Enum: the peer of a Java enum constant.
using Android.Runtime;

namespace Java.Lang;

[Register("java/lang/Enum", DoNotGenerateAcw = true)]
public abstract class Enum(IntPtr handle, JniHandleOwnership transfer) : Object(handle, transfer);
