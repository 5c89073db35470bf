// Stands in for Mono.Android's Java.Lang.Throwable: a Java exception's managed peer, thrown in managed code.
using Android.Runtime;
using Java.Interop;

namespace Java.Lang;

[Register("java/lang/Throwable", DoNotGenerateAcw = true)]
public class Throwable : System.Exception, IJavaObject, IJavaPeerable
{
    private static readonly JniPeerMembers _members = new XAPeerMembers("java/lang/Throwable", typeof(Throwable));

    /// <summary>
    /// Only the handle constructor is here; Mono.Android's Throwable also has constructors taking
    /// nothing, a message or a cause, which create a new Java throwable.
    /// </summary>
    public Throwable(IntPtr handle, JniHandleOwnership transfer) => SetHandle(handle, transfer);

    public IntPtr Handle { get; private set; }

    public virtual JniPeerMembers JniPeerMembers => _members;

    protected virtual IntPtr ThresholdClass => JniPeerMembers.JniPeerType.PeerReference.Handle;

    protected virtual Type ThresholdType => JniPeerMembers.ManagedPeerType;

    public JniObjectReference PeerReference => new(Handle);

    // Java's getMessage(); a Throwable made with only a cause reports the cause.
    public override string Message => (JavaVm.GetOrNull(Handle) as JavaThrowable) is { } java
        ? java.Message ?? java.Cause?.ToString() ?? java.ClassName.Replace('/', '.')
        : base.Message;

    protected void SetHandle(IntPtr value, JniHandleOwnership transfer)
    {
        Handle = value == IntPtr.Zero ? IntPtr.Zero : JavaVm.NewRef(value);
        if (value != IntPtr.Zero && transfer != JniHandleOwnership.DoNotTransfer) JavaVm.DeleteRef(value);
        if (Handle != IntPtr.Zero) JavaVm.Bind(Handle, this);
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        if (Handle == IntPtr.Zero) return;
        JavaVm.Unbind(Handle, this);
        JavaVm.DeleteRef(Handle);
        Handle = IntPtr.Zero;
    }
}
