// Stands in for Java.Interop's JniArgumentValue: one argument of a JNI call (the code passes references only).
namespace Java.Interop;

public readonly struct JniArgumentValue
{
    public JniArgumentValue(IntPtr value) => Reference = value;

    public IntPtr Reference { get; }
}
