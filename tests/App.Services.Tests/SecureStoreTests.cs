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
}
