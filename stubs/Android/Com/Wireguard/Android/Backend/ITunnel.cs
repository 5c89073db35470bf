// Stands in for the wireguard-android binding of com.wireguard.android.backend.Tunnel and its State enum.
using System.ComponentModel;
using System.Diagnostics;
using Android.Runtime;
using Java.Interop;

namespace Com.Wireguard.Android.Backend;

[Register("com/wireguard/android/backend/Tunnel", "", "")]
public interface ITunnel : IJavaObject, IJavaPeerable
{
    string Name { [Register("getName", "()Ljava/lang/String;", "")] get; }

    [Register("onStateChange", "(Lcom/wireguard/android/backend/Tunnel$State;)V", "")]
    void OnStateChange(State newState);

    [Register("com/wireguard/android/backend/Tunnel$State", DoNotGenerateAcw = true)]
    public sealed class State : Java.Lang.Enum
    {
        private static readonly JniPeerMembers _members = new XAPeerMembers("com/wireguard/android/backend/Tunnel$State", typeof(State));

        internal State(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
        {
        }

        /// <summary>
        /// The library's Tunnel.State also has TOGGLE; this stub gives only Down and Up, so a
        /// toggle cannot be passed through this binding.
        /// </summary>
        [Register("DOWN")]
        public static State Down => GetValue("DOWN");

        [Register("UP")]
        public static State Up => GetValue("UP");

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public override JniPeerMembers JniPeerMembers => _members;

        private static State GetValue(string fieldName)
        {
            var field = _members.StaticFields.GetObjectValue(fieldName + ".Lcom/wireguard/android/backend/Tunnel$State;");
            return GetObject<State>(field.Handle, JniHandleOwnership.TransferLocalRef)!;
        }
    }
}
