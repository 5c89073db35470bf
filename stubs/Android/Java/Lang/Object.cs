// Stands in for Mono.Android's Java.Lang.Object: the managed peer of a Java object, bound to it by a JNI handle.
using Android.Runtime;
using Java.Interop;

namespace Java.Lang;

[Register("java/lang/Object", DoNotGenerateAcw = true)]
public class Object : IJavaObject, IJavaPeerable, IDisposable
{
    private static readonly JniPeerMembers _members = new XAPeerMembers("java/lang/Object", typeof(Object));

    // A peer made from managed code gets its own Java object (a plain java.lang.Object unless the
    // subclass binds one itself), so every peer has a handle Java can refer to.
    public Object()
    {
        SetHandle(JavaVm.NewObject(new JavaObject(JniPeerMembers.JniPeerType.Name)), JniHandleOwnership.TransferLocalRef);
    }

    public Object(IntPtr handle, JniHandleOwnership transfer) => SetHandle(handle, transfer);

    public IntPtr Handle { get; private set; }

    public virtual JniPeerMembers JniPeerMembers => _members;

    protected virtual IntPtr ThresholdClass => JniPeerMembers.JniPeerType.PeerReference.Handle;

    protected virtual Type ThresholdType => JniPeerMembers.ManagedPeerType;

    public JniObjectReference PeerReference => new(Handle);

    // The peer keeps a global reference of its own and releases the one it was handed when told to.
    protected void SetHandle(IntPtr value, JniHandleOwnership transfer)
    {
        if (value == IntPtr.Zero)
        {
            Handle = IntPtr.Zero;
            return;
        }

        Handle = JavaVm.NewRef(value);
        if (transfer != JniHandleOwnership.DoNotTransfer)
        {
            JavaVm.DeleteRef(value);
        }

        JavaVm.Bind(Handle, this);
    }

    public static T? GetObject<T>(IntPtr handle, JniHandleOwnership transfer) where T : class, IJavaObject
        => JavaVm.GetPeer<T>(handle, transfer);

    public static T? GetObject<T>(IntPtr jnienv, IntPtr handle, JniHandleOwnership transfer) where T : class, IJavaObject
        => JavaVm.GetPeer<T>(handle, transfer);

    public override string? ToString() => Handle == IntPtr.Zero ? base.ToString() : JavaVm.Get(Handle).ToString();

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        if (Handle == IntPtr.Zero)
        {
            return;
        }

        JavaVm.Unbind(Handle, this);
        JavaVm.DeleteRef(Handle);
        Handle = IntPtr.Zero;
    }
}
