// Stands in for the wireguard-android binding of com.wireguard.config.Interface and its Builder.
using System.ComponentModel;
using System.Diagnostics;
using Android.Runtime;
using Java.Interop;

namespace Com.Wireguard.Config;

/// <summary>
/// Unlike the binding, Interface here offers none of the library's getters or toWgQuickString.
/// </summary>
[Register("com/wireguard/config/Interface", DoNotGenerateAcw = true)]
public sealed class Interface(IntPtr javaReference, JniHandleOwnership transfer) : Java.Lang.Object(javaReference, transfer)
{
    private static readonly JniPeerMembers _members = new XAPeerMembers("com/wireguard/config/Interface", typeof(Interface));

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    [EditorBrowsable(EditorBrowsableState.Never)]
    public override JniPeerMembers JniPeerMembers => _members;

    /// <summary>
    /// The binding's Builder also has parseListenPort, parseMtu, includeApplications, addAddress,
    /// addDnsServer and setKeyPair, which this stub leaves out.
    /// </summary>
    [Register("com/wireguard/config/Interface$Builder", DoNotGenerateAcw = true)]
    public sealed class Builder : Java.Lang.Object
    {
        private static readonly JniPeerMembers _members = new XAPeerMembers("com/wireguard/config/Interface$Builder", typeof(Builder));

        internal Builder(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
        {
        }

        [Register(".ctor", "()V", "")]
        public Builder() : base(IntPtr.Zero, JniHandleOwnership.DoNotTransfer) => BindingCall.Create(_members, this, SetHandle);

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public override JniPeerMembers JniPeerMembers => _members;

        [Register("parsePrivateKey", "(Ljava/lang/String;)Lcom/wireguard/config/Interface$Builder;", "")]
        public Builder ParsePrivateKey(string privateKey)
            => BindingCall.Invoke<Builder>(_members, "parsePrivateKey.(Ljava/lang/String;)Lcom/wireguard/config/Interface$Builder;", this, JNIEnv.NewString(privateKey), true);

        [Register("parseAddresses", "(Ljava/lang/CharSequence;)Lcom/wireguard/config/Interface$Builder;", "")]
        public Builder ParseAddresses(string addresses)
            => BindingCall.Invoke<Builder>(_members, "parseAddresses.(Ljava/lang/CharSequence;)Lcom/wireguard/config/Interface$Builder;", this, CharSequence.ToLocalJniHandle(addresses), true);

        [Register("parseDnsServers", "(Ljava/lang/CharSequence;)Lcom/wireguard/config/Interface$Builder;", "")]
        public Builder ParseDnsServers(string dnsServers)
            => BindingCall.Invoke<Builder>(_members, "parseDnsServers.(Ljava/lang/CharSequence;)Lcom/wireguard/config/Interface$Builder;", this, CharSequence.ToLocalJniHandle(dnsServers), true);

        [Register("excludeApplications", "(Ljava/util/Collection;)Lcom/wireguard/config/Interface$Builder;", "")]
        public Builder ExcludeApplications(ICollection<string> applications)
            => BindingCall.Invoke<Builder>(_members, "excludeApplications.(Ljava/util/Collection;)Lcom/wireguard/config/Interface$Builder;", this, JavaVm.NewObject(JavaCollection.Set(applications)), true);

        [Register("build", "()Lcom/wireguard/config/Interface;", "")]
        public Interface Build() => BindingCall.Invoke<Interface>(_members, "build.()Lcom/wireguard/config/Interface;", this);
    }
}
