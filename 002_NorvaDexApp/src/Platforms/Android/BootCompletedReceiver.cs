using Android.Content;

namespace NorvaDex.App.Platforms.Android;

[BroadcastReceiver(Enabled = true, Exported = true)]
[global::Android.App.IntentFilter(new[] { global::Android.Content.Intent.ActionBootCompleted })]
public class BootCompletedReceiver : BroadcastReceiver
{
    public override void OnReceive(Context? context, Intent? intent)
    {
        if (intent?.Action != global::Android.Content.Intent.ActionBootCompleted)
            return;

        // After a reboot the watchdog is restarted unless either setting is
        // turned off; if the settings can't be read, it is started anyway.
        try
        {
            // A setting that was never saved counts as enabled, so the watchdog starts by default.
            if (!IsEnabled("unsafe_network_alerts_enabled") || !IsEnabled("launch_at_startup_enabled"))
                return;
        }
        catch
        {
        }

        MainActivity.StartUnsafeNetworkWatchdog();
    }

    private static bool IsEnabled(string key)
    {
        // Blocks on the async read because OnReceive is synchronous.
        string? value = Microsoft.Maui.Storage.SecureStorage.Default.GetAsync(key).GetAwaiter().GetResult();
        return value is null || bool.Parse(value);
    }
}
