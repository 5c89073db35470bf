using System.Collections.ObjectModel;
using System.Reflection;
using Microsoft.Maui.Storage;
using NorvaDex.App.Services;

namespace App.Services.Tests;

public class SecureStoreTests
{
    // What a platform gives SecureStorage; installed through the same internal hook a host uses.
    private sealed class InMemorySecureStorage : ISecureStorage
    {
        public readonly Dictionary<string, string> Values = new();
        public Task<string?> GetAsync(string key) => Task.FromResult(Values.TryGetValue(key, out var v) ? v : null);
        public Task SetAsync(string key, string value) { Values[key] = value; return Task.CompletedTask; }
        public bool Remove(string key) => Values.Remove(key);
        public void RemoveAll() => Values.Clear();
    }

    private readonly InMemorySecureStorage _storage = new();
    private readonly SecureStore _store = new();

    public SecureStoreTests()
    {
        typeof(SecureStorage).GetMethod("SetDefault", BindingFlags.NonPublic | BindingFlags.Static)!
            .Invoke(null, new object?[] { _storage });
    }

    [Fact]
    public async Task Unset_settings_read_as_their_defaults()
    {
        Assert.Null(await _store.GetTokenAsync());
        Assert.True(await _store.GetUnsafeNetworkAlertsEnabledAsync());
        Assert.True(await _store.GetLaunchAtStartupEnabledAsync());
        Assert.True(await _store.GetAdBlockEnabledAsync());
        Assert.False(await _store.GetKillSwitchEnabledAsync());
        Assert.False(await _store.GetDidRequestInitialPermissionsAsync());
        Assert.Empty(await _store.GetTrustedNetworksAsync());
    }

    [Fact]
    public async Task Boot_receiver_keys_hold_the_switches_as_bool_text()
    {
        await _store.SetUnsafeNetworkAlertsEnabledAsync(false);
        await _store.SetLaunchAtStartupEnabledAsync(true);

        // BootCompletedReceiver reads these two keys itself with bool.Parse.
        Assert.False(bool.Parse(_storage.Values["unsafe_network_alerts_enabled"]));
        Assert.True(bool.Parse(_storage.Values["launch_at_startup_enabled"]));
        Assert.False(await _store.GetUnsafeNetworkAlertsEnabledAsync());
    }

    [Fact]
    public async Task Trusted_device_token_stored_under_servers_email_is_found_under_typed_email()
    {
        await _store.SetTrustedDeviceTokenAsync("user@example.com", "device-token");

        Assert.Equal("device-token", await _store.GetTrustedDeviceTokenAsync(" User@Example.COM "));
        Assert.Null(await _store.GetTrustedDeviceTokenAsync("other@example.com"));
    }

    [Fact]
    public async Task ClearSession_removes_token_and_email_but_keeps_the_device()
    {
        await _store.SetTokenAsync("jwt");
        await _store.SetEmailAsync("user@example.com");
        await _store.SetWgKeyPairAsync("priv", "pub");
        await _store.SetTrustedDeviceTokenAsync("user@example.com", "device-token");

        _store.ClearSession();

        Assert.Null(await _store.GetTokenAsync());
        Assert.DoesNotContain("auth_email", _storage.Values.Keys);
        Assert.Equal("priv", await _store.GetWgPrivateKeyAsync());
        Assert.Equal("pub", await _store.GetWgPublicKeyAsync());
        Assert.Equal("device-token", await _store.GetTrustedDeviceTokenAsync("user@example.com"));
    }

    [Fact]
    public async Task Lists_and_ids_round_trip()
    {
        var serverId = Guid.NewGuid();
        await _store.SetLastServerIdAsync(serverId);
        // An SSID may contain commas, so the list must not be split on them.
        await _store.SetTrustedNetworksAsync(new ObservableCollection<string> { "Home, 5GHz", "Office" });
        await _store.SetScheduledDaysAsync("0,6");

        Assert.Equal(serverId.ToString(), await _store.GetLastServerIdAsync());
        Assert.Equal(new[] { "Home, 5GHz", "Office" }, await _store.GetTrustedNetworksAsync());
        Assert.Equal("0,6", await _store.GetScheduledDaysAsync());
    }
}
