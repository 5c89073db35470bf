// Stands in for Mono.Android's Android.Runtime.XAPeerMembers: the peer-members table bindings declare.
using Java.Interop;

namespace Android.Runtime;

public class XAPeerMembers(string jniPeerTypeName, Type managedPeerType) : JniPeerMembers(jniPeerTypeName, managedPeerType);
