using System.Reflection;
using Android;
using Microsoft.Maui.Storage;
using NorvaDex.App;
using NorvaDex.App.Platforms.Android;
using NorvaDex.App.Services;

namespace App.Platform.Tests;

public class WatchdogTests
{
    [Fact]
    public async Task Watchdog_AlertsOnAnUntrustedWifi_NotOnATrustedOne_AndTheAlertQueuesAConnect()
    {
        MemorySecureStorage.Install();
        await new SecureStore().SetTrustedNetworksAsync(["Office"]);
        MainActivity.StartUnsafeNetworkWatchdog();
        try
        {
            HostDevice.ChangeNetwork("Airport Free Wi-Fi", "open");
            var alert = await WaitForAsync(() => HostDevice.Notifications.Values.FirstOrDefault(n => n.Text?.Contains("Airport Free Wi-Fi") == true));

            HostDevice.ChangeNetwork("office", "open");
            await Task.Delay(500);
            Assert.Contains(HostDevice.Notifications.Values, n => n == alert);

            MainActivity.PendingUnsafeNetworkConnect = false;
            alert.ContentIntent!.Send();
            Assert.True(MainActivity.PendingUnsafeNetworkConnect);
        }
        finally
        {
            MainActivity.StopUnsafeNetworkWatchdog();
        }
    }

    internal static async Task<T> WaitForAsync<T>(Func<T?> probe) where T : class
    {
        for (var i = 0; i < 100; i++)
        {
            if (probe() is { } value) return value;
            await Task.Delay(50);
        }
        throw new TimeoutException();
    }

    // SecureStorage has no implementation on plain net10.0; a platform installs its own through SetDefault.
    private sealed class MemorySecureStorage : ISecureStorage
    {
        public Dictionary<string, string> Values { get; } = [];

        public static MemorySecureStorage Install()
        {
            var storage = new MemorySecureStorage();
            typeof(SecureStorage).GetMethod("SetDefault", BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, [storage]);
            return storage;
        }

        public Task<string?> GetAsync(string key) => Task.FromResult(Values.GetValueOrDefault(key));
        public Task SetAsync(string key, string value) { Values[key] = value; return Task.CompletedTask; }
        public bool Remove(string key) => Values.Remove(key);
        public void RemoveAll() => Values.Clear();
    }
}
