// Stands in for the generated call bodies of the wireguard-android config bindings: one JNI call with at most
// one reference argument, answering the returned object's managed peer.
using Android.Runtime;
using Java.Interop;

namespace Com.Wireguard.Config;

internal static unsafe class BindingCall
{
    public static T Invoke<T>(JniPeerMembers members, string member, Java.Lang.Object self, IntPtr? argument = null, bool ownsArgument = false) where T : class, IJavaObject
    {
        try
        {
            JniArgumentValue* args = stackalloc JniArgumentValue[1];
            args[0] = new JniArgumentValue(argument ?? IntPtr.Zero);
            var result = members.InstanceMethods.InvokeVirtualObjectMethod(member, self, argument is null ? null : args);
            return Java.Lang.Object.GetObject<T>(result.Handle, JniHandleOwnership.TransferLocalRef)!;
        }
        finally
        {
            if (ownsArgument) JNIEnv.DeleteLocalRef(argument ?? IntPtr.Zero);
        }
    }

    // A new builder's Java object, made by its no-argument constructor.
    public static void Create(JniPeerMembers members, Java.Lang.Object self, Action<IntPtr, JniHandleOwnership> setHandle)
    {
        var instance = members.InstanceMethods.StartCreateInstance("()V", self.GetType(), null);
        setHandle(instance.Handle, JniHandleOwnership.TransferLocalRef);
        members.InstanceMethods.FinishCreateInstance("()V", self, null);
    }
}
