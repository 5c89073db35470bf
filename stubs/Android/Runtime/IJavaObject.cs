// Stands in for Mono.Android's Android.Runtime.IJavaObject: anything with a JNI handle.
namespace Android.Runtime;

public interface IJavaObject : IDisposable
{
    IntPtr Handle { get; }
}
