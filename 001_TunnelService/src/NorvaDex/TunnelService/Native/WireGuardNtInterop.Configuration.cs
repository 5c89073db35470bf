using System.Runtime.InteropServices;

namespace NorvaDex.TunnelService.Native;

internal static partial class WireGuardNtInterop
{
    /// <summary>
    /// Hands the keys and the server to wireguard.dll as one contiguous buffer: the interface,
    /// then its one peer, then that peer's one allowed IP, which is the order
    /// WireGuardSetConfiguration walks.
    /// </summary>
    private static unsafe void ApplyConfiguration(IntPtr adapter, TunnelConfig config)
    {
        var size = sizeof(WIREGUARD_INTERFACE) + sizeof(WIREGUARD_PEER) + sizeof(WIREGUARD_ALLOWED_IP);
        // Zeroed, so the padding and the fields left unset (listen port, preshared key) read as 0.
        var buffer = new byte[size];
        fixed (byte* p = buffer)
        {
            var iface = (WIREGUARD_INTERFACE*)p;
            // ReplacePeers drops any peer left on a reused adapter by a previous run.
            iface->Flags = (uint)(InterfaceFlag.HasPrivateKey | InterfaceFlag.ReplacePeers);
            CopyKey(Convert.FromBase64String(config.ClientPrivateKey), iface->PrivateKey);
            iface->PeersCount = 1;

            var peer = (WIREGUARD_PEER*)(p + sizeof(WIREGUARD_INTERFACE));
            peer->Flags = (uint)(PeerFlag.HasPublicKey | PeerFlag.HasEndpoint | PeerFlag.ReplaceAllowedIps | PeerFlag.HasPersistentKeepalive);
            CopyKey(Convert.FromBase64String(config.ServerPublicKey), peer->PublicKey);
            // 25 s keeps NAT mappings on the way to the server open while the tunnel is idle.
            peer->PersistentKeepalive = 25;
            var endpoint = ParseEndpoint(config.ServerEndpoint);
            for (var i = 0; i < endpoint.Length; i++)
                peer->Endpoint[i] = endpoint[i];
            peer->AllowedIPsCount = 1;

            // 0.0.0.0/0 sends all IPv4 traffic through the tunnel; the address bytes stay zero.
            var allowedIp = (WIREGUARD_ALLOWED_IP*)(p + sizeof(WIREGUARD_INTERFACE) + sizeof(WIREGUARD_PEER));
            allowedIp->AddressFamily = 2; // AF_INET
            allowedIp->Cidr = 0;

            if (!WireGuardSetConfiguration(adapter, p, (uint)size))
                throw new InvalidOperationException($"WireGuardSetConfiguration failed (error {Marshal.GetLastWin32Error()}).");
        }
    }
}
