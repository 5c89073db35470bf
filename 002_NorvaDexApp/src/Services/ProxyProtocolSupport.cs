namespace NorvaDex.App.Services;

/// <summary>
/// The third-party proxy tunnel hands tun2socks a socks5:// or http:// URL
/// (ThirdPartyProxyVpnService), so only those two protocols can be carried.
/// </summary>
public static class ProxyProtocolSupport
{
    private static readonly string[] ConnectableProtocols = { "Socks5", "Http" };

    /// <summary>
    /// Throws for a protocol the tunnel can't carry, before any preflight or VPN prompt.
    /// </summary>
    public static void EnsureConnectable(string protocol)
    {
        if (!ConnectableProtocols.Contains(protocol, StringComparer.OrdinalIgnoreCase))
            throw new NotSupportedException($"{protocol} proxies can't be connected from this app - only SOCKS5 and HTTP proxies are supported.");
    }
}
