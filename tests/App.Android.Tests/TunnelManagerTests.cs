using System.Reflection;
using System.Security.Cryptography;
using Com.Wireguard.Android.Backend;
using Com.Wireguard.Config;
using NorvaDex.App.Services;

namespace App.Android.Tests;

// TunnelManager's WireGuard path through the project's GoBackend binding and the stand-in's Java side.
public class TunnelManagerTests
{
    private const string TunnelName = "norvadex";

    private static string NewKey() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));

    private static object? CurrentBackend()
        => typeof(TunnelManager).GetField("_backend", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null);

    [Fact]
    public async Task Connect_brings_the_tunnel_up_and_disconnect_takes_it_down()
    {
        var manager = new TunnelManager();
        var (privateKey, serverKey) = (NewKey(), NewKey());
        var config = new WireGuardClientConfig(privateKey, "10.66.0.7/32", "10.66.0.1", serverKey, "127.0.0.1:51820");

        await manager.ConnectAsync(config, excludedAppPackages: ["com.example.bank"]);

        var running = GoBackendDevice.RunningTunnels[TunnelName];
        Assert.Contains($"PrivateKey = {privateKey}", running);
        Assert.Contains("Address = 10.66.0.7/32", running);
        Assert.Contains("DNS = 10.66.0.1", running);
        Assert.Contains("ExcludedApplications = com.example.bank", running);
        Assert.Contains($"PublicKey = {serverKey}", running);
        Assert.Contains("Endpoint = 127.0.0.1:51820", running);
        Assert.Contains("AllowedIPs = 0.0.0.0/0", running);
        var firstBackend = CurrentBackend();

        await manager.DisconnectAsync();
        Assert.False(GoBackendDevice.RunningTunnels.ContainsKey(TunnelName));
        Assert.Null(CurrentBackend());

        // The next "on" after an "off" gets a fresh backend.
        await manager.ConnectAsync(config);
        Assert.NotSame(firstBackend, CurrentBackend());
        Assert.True(GoBackendDevice.RunningTunnels.ContainsKey(TunnelName));
        await manager.DisconnectAsync();
    }

    [Fact]
    public async Task A_bad_key_fails_with_the_library_exception()
    {
        var config = new WireGuardClientConfig("not-a-wireguard-key", "10.66.0.7/32", "10.66.0.1", NewKey(), "127.0.0.1:51820");

        var error = await Assert.ThrowsAsync<ParseException>(() => new TunnelManager().ConnectAsync(config));

        Assert.Equal("not-a-wireguard-key", error.Text);
        Assert.False(GoBackendDevice.RunningTunnels.ContainsKey(TunnelName));
    }
}
