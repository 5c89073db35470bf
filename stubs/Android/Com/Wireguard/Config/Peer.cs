// Stands in for the wireguard-android binding of com.wireguard.config.Peer and its Builder.
using System.ComponentModel;
using System.Diagnostics;
using Android.Runtime;
using Java.Interop;

namespace Com.Wireguard.Config;

/// <summary>
/// Unlike the binding, Peer here offers none of the library's getters or toWgQuickString.
/// </summary>
[Register("com/wireguard/config/Peer", DoNotGenerateAcw = true)]
public sealed class Peer(IntPtr javaReference, JniHandleOwnership transfer) : Java.Lang.Object(javaReference, transfer)
{
    private static readonly JniPeerMembers _members = new XAPeerMembers("com/wireguard/config/Peer", typeof(Peer));

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    [EditorBrowsable(EditorBrowsableState.Never)]
    public override JniPeerMembers JniPeerMembers => _members;

    /// <summary>
    /// The binding's Builder also has parsePreSharedKey, setPublicKey, setEndpoint, addAllowedIp
    /// and setPersistentKeepalive, which this stub leaves out.
    /// </summary>
    [Register("com/wireguard/config/Peer$Builder", DoNotGenerateAcw = true)]
    public sealed class Builder : Java.Lang.Object
    {
        private static readonly JniPeerMembers _members = new XAPeerMembers("com/wireguard/config/Peer$Builder", typeof(Builder));

        internal Builder(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
        {
        }

        [Register(".ctor", "()V", "")]
        public Builder() : base(IntPtr.Zero, JniHandleOwnership.DoNotTransfer) => BindingCall.Create(_members, this, SetHandle);

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public override JniPeerMembers JniPeerMembers => _members;

        [Register("parsePublicKey", "(Ljava/lang/String;)Lcom/wireguard/config/Peer$Builder;", "")]
        public Builder ParsePublicKey(string publicKey)
            => BindingCall.Invoke<Builder>(_members, "parsePublicKey.(Ljava/lang/String;)Lcom/wireguard/config/Peer$Builder;", this, JNIEnv.NewString(publicKey), true);

        [Register("parseEndpoint", "(Ljava/lang/String;)Lcom/wireguard/config/Peer$Builder;", "")]
        public Builder ParseEndpoint(string endpoint)
            => BindingCall.Invoke<Builder>(_members, "parseEndpoint.(Ljava/lang/String;)Lcom/wireguard/config/Peer$Builder;", this, JNIEnv.NewString(endpoint), true);

        [Register("parseAllowedIPs", "(Ljava/lang/CharSequence;)Lcom/wireguard/config/Peer$Builder;", "")]
        public Builder ParseAllowedIPs(string allowedIPs)
            => BindingCall.Invoke<Builder>(_members, "parseAllowedIPs.(Ljava/lang/CharSequence;)Lcom/wireguard/config/Peer$Builder;", this, CharSequence.ToLocalJniHandle(allowedIPs), true);

        [Register("parsePersistentKeepalive", "(Ljava/lang/String;)Lcom/wireguard/config/Peer$Builder;", "")]
        public Builder ParsePersistentKeepalive(string persistentKeepalive)
            => BindingCall.Invoke<Builder>(_members, "parsePersistentKeepalive.(Ljava/lang/String;)Lcom/wireguard/config/Peer$Builder;", this, JNIEnv.NewString(persistentKeepalive), true);

        [Register("build", "()Lcom/wireguard/config/Peer;", "")]
        public Peer Build() => BindingCall.Invoke<Peer>(_members, "build.()Lcom/wireguard/config/Peer;", this);
    }
}
