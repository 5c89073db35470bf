// Stands in for the wireguard-android binding of com.wireguard.config.Config and its Builder.
using System.ComponentModel;
using System.Diagnostics;
using Android.Runtime;
using Java.Interop;

namespace Com.Wireguard.Config;

/// <summary>
/// Unlike the binding, Config here offers no getInterface, getPeers, toWgQuickString or parse, and
/// its Builder has no addPeers, parseInterface or parsePeer.
/// </summary>
[Register("com/wireguard/config/Config", DoNotGenerateAcw = true)]
public sealed class Config(IntPtr javaReference, JniHandleOwnership transfer) : Java.Lang.Object(javaReference, transfer)
{
    private static readonly JniPeerMembers _members = new XAPeerMembers("com/wireguard/config/Config", typeof(Config));

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    [EditorBrowsable(EditorBrowsableState.Never)]
    public override JniPeerMembers JniPeerMembers => _members;

    [Register("com/wireguard/config/Config$Builder", DoNotGenerateAcw = true)]
    public sealed class Builder : Java.Lang.Object
    {
        private static readonly JniPeerMembers _members = new XAPeerMembers("com/wireguard/config/Config$Builder", typeof(Builder));

        internal Builder(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
        {
        }

        [Register(".ctor", "()V", "")]
        public Builder() : base(IntPtr.Zero, JniHandleOwnership.DoNotTransfer) => BindingCall.Create(_members, this, SetHandle);

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public override JniPeerMembers JniPeerMembers => _members;

        [Register("setInterface", "(Lcom/wireguard/config/Interface;)Lcom/wireguard/config/Config$Builder;", "")]
        public Builder SetInterface(Interface @interface)
            => BindingCall.Invoke<Builder>(_members, "setInterface.(Lcom/wireguard/config/Interface;)Lcom/wireguard/config/Config$Builder;", this, @interface.Handle);

        [Register("addPeer", "(Lcom/wireguard/config/Peer;)Lcom/wireguard/config/Config$Builder;", "")]
        public Builder AddPeer(Peer peer)
            => BindingCall.Invoke<Builder>(_members, "addPeer.(Lcom/wireguard/config/Peer;)Lcom/wireguard/config/Config$Builder;", this, peer.Handle);

        [Register("build", "()Lcom/wireguard/config/Config;", "")]
        public Config Build() => BindingCall.Invoke<Config>(_members, "build.()Lcom/wireguard/config/Config;", this);
    }
}
