using System.Net;
using System.Net.Sockets;
using Android;
using NorvaDex.App.Platforms.Android;
using NorvaDex.App.Services;

namespace App.Platform.Tests;

public class ProxyTunnelTests
{
    public ProxyTunnelTests() => Environment.SetEnvironmentVariable("NORVADEX_PREFLIGHT_HOST", "127.0.0.1");

    private static bool ProxyServiceRunning => HostDevice.RunningServices.Any(s => s is ThirdPartyProxyVpnService);

    [Fact]
    public async Task ConnectThirdPartyProxy_WhenTun2socksCantReachTheProxy_FailsAndLeavesNothingUp()
    {
        // Starting and stopping a listener yields a loopback port that nothing listens on.
        var closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        var port = ((IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();

        // HTTP proxies skip the SOCKS5 preflight, so tun2socks is the first to find the proxy gone.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            new TunnelManager().ConnectThirdPartyProxyAsync(new Socks5ProxyConfig("127.0.0.1", port, null, null, "Http")));
        // The failure must tear down both the service and the VPN.
        Assert.False(ProxyServiceRunning);
        Assert.Null(HostDevice.Vpn);
    }
}
