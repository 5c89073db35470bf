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
    public async Task ConnectThirdPartyProxy_BringsTheProxyTunnelUp_AndDisconnectStopsIt()
    {
        using var proxy = new Socks5Listener("alice", "s3cret");
        var tunnels = new TunnelManager();

        await tunnels.ConnectThirdPartyProxyAsync(new Socks5ProxyConfig("127.0.0.1", proxy.Port, "alice", "s3cret", "Socks5"));

        Assert.True(ProxyServiceRunning);
        var vpn = Assert.IsType<VpnInterface>(HostDevice.Vpn);
        Assert.Contains("0.0.0.0/0", vpn.Routes);
        Assert.Contains("com.norvadex.app", vpn.DisallowedApplications);
        // The preflight and tun2socks' own session both got through the proxy's login.
        Assert.Equal(2, proxy.Authenticated);

        await tunnels.DisconnectThirdPartyProxyAsync();
        Assert.False(ProxyServiceRunning);
        Assert.Null(HostDevice.Vpn);
    }

    [Fact]
    public async Task ConnectThirdPartyProxy_WhenTun2socksCantReachTheProxy_FailsAndLeavesNothingUp()
    {
        var closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        var port = ((IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();

        // HTTP proxies skip the SOCKS5 preflight, so tun2socks is the first to find the proxy gone.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            new TunnelManager().ConnectThirdPartyProxyAsync(new Socks5ProxyConfig("127.0.0.1", port, null, null, "Http")));
        Assert.False(ProxyServiceRunning);
        Assert.Null(HostDevice.Vpn);
    }

    // A SOCKS5 proxy on loopback: username/password login, then CONNECT answered as succeeded.
    private sealed class Socks5Listener : IDisposable
    {
        private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
        private readonly string _user;
        private readonly string _password;
        private int _authenticated;

        public Socks5Listener(string user, string password)
        {
            (_user, _password) = (user, password);
            _listener.Start();
            _ = AcceptAsync();
        }

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        public int Authenticated => _authenticated;

        private async Task AcceptAsync()
        {
            while (true)
            {
                var client = await _listener.AcceptTcpClientAsync();
                _ = ServeAsync(client);
            }
        }

        private async Task ServeAsync(TcpClient client)
        {
            using var _ = client;
            var s = client.GetStream();
            var methods = await ReadAsync(s, (await ReadAsync(s, 2))[1]);
            if (!methods.Contains((byte)2)) { await s.WriteAsync(new byte[] { 5, 0xFF }); return; }
            await s.WriteAsync(new byte[] { 5, 2 });
            var user = System.Text.Encoding.ASCII.GetString(await ReadAsync(s, (await ReadAsync(s, 2))[1]));
            var password = System.Text.Encoding.ASCII.GetString(await ReadAsync(s, (await ReadAsync(s, 1))[0]));
            var ok = user == _user && password == _password;
            await s.WriteAsync(new byte[] { 1, (byte)(ok ? 0 : 1) });
            if (!ok) return;
            Interlocked.Increment(ref _authenticated);

            var head = await ReadAsync(s, 4);
            await ReadAsync(s, head[3] == 1 ? 4 + 2 : (await ReadAsync(s, 1))[0] + 2);
            await s.WriteAsync(new byte[] { 5, 0, 0, 1, 127, 0, 0, 1, 0, 0 });
        }

        private static async Task<byte[]> ReadAsync(NetworkStream s, int count)
        {
            var buffer = new byte[count];
            await s.ReadExactlyAsync(buffer);
            return buffer;
        }

        public void Dispose() => _listener.Stop();
    }
}
