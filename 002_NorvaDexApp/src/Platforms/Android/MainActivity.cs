using Android.App;
using Android.Content;
using Android.Net.Wifi;
using Android.OS;
using NorvaDex.App.Platforms.Android;
using NorvaDex.App.Services;

namespace NorvaDex.App;

/// <summary>
/// The app's launcher activity: it opens the app's window. It also carries the static hand-offs the pages use: the VPN
/// consent and device-admin screens, the unsafe-network and device-shutdown watchdogs, and the requests that arrive as
/// intents (the quick tile's toggle, an unsafe-network alert's "connect") for ServersPage to act on.
/// </summary>
[Activity(MainLauncher = true)]
public class MainActivity : MauiAppCompatActivity
{
    public const string ActionQuickTileToggle = "com.norvadex.app.QUICK_TILE_TOGGLE";
    public const string ActionUnsafeNetworkConnect = "com.norvadex.app.UNSAFE_NETWORK_CONNECT";
    private const int VpnPermissionRequestCode = 1;

    private static MainActivity? _current;
    private static DeviceShutdownReceiver? _shutdownReceiver;

    // TunnelManager waits on this while the VPN consent screen is up; OnActivityResult completes it.
    public static TaskCompletionSource<bool>? PendingVpnPermissionRequest { get; set; }

    // Set by ServersPage so an alert's "connect" reaches the live page at once.
    public static Action? OnUnsafeNetworkConnectRequested { get; set; }

    // Queued requests ServersPage handles (and clears) on its next OnAppearing.
    public static bool PendingQuickTileToggle { get; set; }
    public static bool PendingUnsafeNetworkConnect { get; set; }

    private static Context AppContext => global::Android.App.Application.Context;

    protected override void OnCreate(Bundle? savedInstanceState)
    {
        base.OnCreate(savedInstanceState);
        _current = this;
        HandleIntent(Intent);
        _ = RestoreDeviceShutdownWatchdogAsync();
    }

    // The shutdown receiver lives only as long as the app's process, so each start registers it again while its
    // setting is on.
    private static async Task RestoreDeviceShutdownWatchdogAsync()
    {
        if (await new SecureStore().GetTheftAlertDeviceShutdownEnabledAsync())
            StartDeviceShutdownWatchdog();
    }

    protected override void OnNewIntent(Intent? intent)
    {
        base.OnNewIntent(intent);
        HandleIntent(intent);
    }

    protected override void OnActivityResult(int requestCode, Result resultCode, Intent? data)
    {
        base.OnActivityResult(requestCode, resultCode, data);
        if (requestCode == VpnPermissionRequestCode)
            PendingVpnPermissionRequest?.TrySetResult(resultCode == Result.Ok);
    }

    private static void HandleIntent(Intent? intent)
    {
        switch (intent?.Action)
        {
            case ActionQuickTileToggle:
                PendingQuickTileToggle = true;
                break;
            case ActionUnsafeNetworkConnect:
                // A live ServersPage connects now; otherwise the request waits for it to appear.
                if (OnUnsafeNetworkConnectRequested is { } connect) connect();
                else PendingUnsafeNetworkConnect = true;
                break;
        }
    }

    /// <summary>
    /// The consent screen needs an activity to return its answer to; with none on screen the request is refused.
    /// </summary>
    public static void RequestVpnPermission(Intent intent)
    {
        if (_current is { } activity) activity.StartActivityForResult(intent, VpnPermissionRequestCode);
        else PendingVpnPermissionRequest?.TrySetResult(false);
    }

    /// <summary>
    /// Nothing waits for the answer: DeviceSecurityPage rereads the admin state when it appears again.
    /// </summary>
    public static void RequestDeviceAdminActivation(Intent intent)
        => AppContext.StartActivity(intent.AddFlags(ActivityFlags.NewTask));

    public static void StartUnsafeNetworkWatchdog()
        => AppContext.StartForegroundService(new Intent(AppContext, typeof(UnsafeNetworkWatchdogService)));

    public static void StopUnsafeNetworkWatchdog()
        => AppContext.StopService(new Intent(AppContext, typeof(UnsafeNetworkWatchdogService)));

    // A second start keeps the one receiver already registered.
    public static void StartDeviceShutdownWatchdog()
    {
        if (_shutdownReceiver is not null) return;
        _shutdownReceiver = new DeviceShutdownReceiver();
        AppContext.RegisterReceiver(_shutdownReceiver, new IntentFilter(Intent.ActionShutdown));
    }

    public static void StopDeviceShutdownWatchdog()
    {
        if (_shutdownReceiver is null) return;
        AppContext.UnregisterReceiver(_shutdownReceiver);
        _shutdownReceiver = null;
    }

    /// <summary>
    /// The unsafe-network watchdog: a foreground service that checks every network the device joins and alerts when
    /// it is an open or outdated-encryption Wi-Fi network the user hasn't trusted while the VPN is off. Tapping the
    /// alert brings MainActivity up with the connect request.
    /// </summary>
    [Service]
    public class UnsafeNetworkWatchdogService : Service
    {
        private const string ChannelId = "unsafe_network_alerts";
        private const int ForegroundNotificationId = 2001;
        private const int AlertNotificationId = 2002;

        private NetworkMonitorService? _monitor;

        private NotificationManager Notifications => (NotificationManager)GetSystemService(NotificationService)!;

        public override void OnCreate()
        {
            base.OnCreate();
            Notifications.CreateNotificationChannel(new NotificationChannel(ChannelId, "Unsafe Wi-Fi alerts", NotificationImportance.High));
            StartForeground(ForegroundNotificationId, new Notification.Builder(this, ChannelId)
                .SetContentTitle("NorvaDex")
                .SetContentText("Watching for unsafe Wi-Fi networks.")
                .SetOngoing(true)
                .Build());

            // The monitor also reports the network the device is already on, so that one is checked right away.
            _monitor = new NetworkMonitorService();
            _monitor.NetworkChanged += () => _ = CheckNetworkAsync();
            _monitor.Start();
        }

        public override void OnDestroy()
        {
            _monitor?.Stop();
            base.OnDestroy();
        }

        private async Task CheckNetworkAsync()
        {
            // With the VPN up the traffic is already protected, and off Wi-Fi there is nothing to warn about.
            if (QuickTileState.IsConnected) return;
            var ssid = await NetworkNameService.GetCurrentWifiSsidAsync();
            if (ssid is null) return;

            // Read straight from secure storage, as BootCompletedReceiver does: after a boot no page has run yet.
            if ((await new SecureStore().GetTrustedNetworksAsync()).Contains(ssid, StringComparer.OrdinalIgnoreCase))
                return;
            if (!IsOpenOrOutdated(ssid))
                return;

            var connect = new Intent(this, typeof(MainActivity)).SetAction(ActionUnsafeNetworkConnect);
            Notifications.Notify(AlertNotificationId, new Notification.Builder(this, ChannelId)
                .SetContentTitle("Unsafe Wi-Fi network")
                .SetContentText($"\"{ssid}\" is open or uses outdated encryption. Tap to connect NorvaDex.")
                .SetContentIntent(PendingIntent.GetActivity(this, 0, connect, PendingIntentFlags.UpdateCurrent | PendingIntentFlags.Immutable))
                .Build());
        }

        // Android describes a network's security in its scan result, e.g. "[WPA2-PSK-CCMP][RSN-PSK-CCMP][ESS]": no WPA
        // or RSN entry is an open network; WEP, and WPA with TKIP alone, are the outdated ones. Unknown counts as safe.
        private bool IsOpenOrOutdated(string ssid)
        {
            var capabilities = ((WifiManager)GetSystemService(WifiService)!).ScanResults?.FirstOrDefault(r => r.Ssid == ssid)?.Capabilities;
            if (capabilities is null) return false;
            return capabilities.Contains("WEP") || (!capabilities.Contains("WPA") && !capabilities.Contains("RSN"))
                || (capabilities.Contains("TKIP") && !capabilities.Contains("CCMP"));
        }
    }

    /// <summary>
    /// The device-shutdown theft alert: the alert is sent before OnReceive returns, since the device is powering off.
    /// </summary>
    private sealed class DeviceShutdownReceiver : BroadcastReceiver
    {
        public override void OnReceive(Context? context, Intent? intent)
            => TheftProtectionDeviceAdminReceiver.SendTheftAlertAsync("device_shutdown", "This device was switched off.")
                .Wait(TimeSpan.FromSeconds(5));
    }
}
