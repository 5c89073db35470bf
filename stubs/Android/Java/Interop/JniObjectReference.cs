// Stands in for Java.Interop's JniObjectReference: a JNI reference handle.
namespace Java.Interop;

public readonly struct JniObjectReference
{
    public JniObjectReference(IntPtr handle) => Handle = handle;

    public IntPtr Handle { get; }
}
