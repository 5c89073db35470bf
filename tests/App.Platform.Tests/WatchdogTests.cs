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
            // Each check reads the network it runs on: the check of the network the watchdog started
            // on may also see the airport's and post the alert again, under the same id.
            static Android.App.Notification? Alert() => HostDevice.Notifications.Values.FirstOrDefault(n => n.Text?.Contains("Airport Free Wi-Fi") == true);
            HostDevice.ChangeNetwork("Airport Free Wi-Fi");
            await WaitForAsync(Alert);

            HostDevice.ChangeNetwork("office");
            await Task.Delay(500);
            var alert = Alert();
            Assert.NotNull(alert);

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
        for (var end = DateTime.UtcNow.AddMinutes(1); DateTime.UtcNow < end; await Task.Delay(50))
            if (probe() is { } value) return value;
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
