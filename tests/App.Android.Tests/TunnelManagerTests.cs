/*
 * Checks that TunnelManager.ConnectAsync lets the WireGuard library's ParseException through for a
 * malformed first key, and that the failed attempt leaves no "norvadex" entry in
 * GoBackendDevice.RunningTunnels.
 */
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

    [Fact]
    public async Task A_bad_key_fails_with_the_library_exception()
    {
        var config = new WireGuardClientConfig("not-a-wireguard-key", "10.66.0.7/32", "10.66.0.1", NewKey(), "127.0.0.1:51820");

        var error = await Assert.ThrowsAsync<ParseException>(() => new TunnelManager().ConnectAsync(config));

        // Text holds the input that the parser rejected.
        Assert.Equal("not-a-wireguard-key", error.Text);
        Assert.False(GoBackendDevice.RunningTunnels.ContainsKey(TunnelName));
    }
}
