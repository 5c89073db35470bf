using Android.App.Admin;
using Android.Content;
using NorvaDex.App.Services;

namespace NorvaDex.App.Platforms.Android;

/// <summary>
/// The device admin DeviceSecurityPage activates: it lets NorvaDex hear failed unlock attempts and attempts to turn
/// the admin off (the step before uninstalling), and report them as theft alerts when those settings are on. Turning
/// it off sends one final alert.
/// </summary>
[BroadcastReceiver(Permission = "android.permission.BIND_DEVICE_ADMIN", Exported = true)]
[global::Android.App.MetaData("android.app.device_admin", Resource = "@xml/device_admin")]
[global::Android.App.IntentFilter(new[] { "android.app.action.DEVICE_ADMIN_ENABLED" })]
public class TheftProtectionDeviceAdminReceiver : DeviceAdminReceiver
{
    public override void OnPasswordFailed(Context context, Intent intent)
        => _ = SendTheftAlertAsync("failed_unlock", "Someone entered a wrong screen-lock code on this device.",
            store => store.GetTheftAlertFailedUnlockEnabledAsync());

    public override string? OnDisableRequested(Context context, Intent intent)
    {
        _ = SendTheftAlertAsync("uninstall_attempt", "Someone tried to turn off NorvaDex device protection, the step before uninstalling it.",
            store => store.GetTheftAlertUninstallProtectionEnabledAsync());
        return "Turning this off stops NorvaDex theft alerts for this device.";
    }

    public override void OnDisabled(Context context, Intent intent)
        => _ = SendTheftAlertAsync("device_admin_disabled", "NorvaDex device protection was turned off on this device.");

    /// <summary>
    /// Sends the alert when the setting (if any) is on. A failure is dropped: a broadcast has no one to show it to.
    /// </summary>
    internal static Task SendTheftAlertAsync(string reason, string detail, Func<SecureStore, Task<bool>>? isEnabled = null)
    {
        var services = IPlatformApplication.Current?.Services;
        var api = services?.GetService<ApiClient>();
        var secureStore = services?.GetService<SecureStore>();
        if (api is null || secureStore is null) return Task.CompletedTask;

        return Task.Run(async () =>
        {
            try
            {
                if (isEnabled is null || await isEnabled(secureStore))
                    await api.SendTheftAlertAsync(reason, "android", detail);
            }
            catch
            {
            }
        });
    }
}
