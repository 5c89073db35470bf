// Stands in for Mono.Android's Android.Content.Context: the app's view of the device (HostDevice): its package, cache
// folder and package manager, the system services, starting services and activities, and broadcasts.
using Android.App;
using Android.App.Admin;
using Android.Content.PM;
using Android.Net;
using Android.Net.Wifi;
using Android.OS;

namespace Android.Content;

public class Context : Java.Lang.Object
{
    public const string ConnectivityService = "connectivity";
    public const string PowerService = "power";
    public const string DevicePolicyService = "device_policy";
    public const string NotificationService = "notification";
    public const string KeyguardService = "keyguard";
    public const string WifiService = "wifi";

    public Context()
    {
    }

    protected Context(IntPtr javaReference, Runtime.JniHandleOwnership transfer) : base(javaReference, transfer)
    {
    }

    public string? PackageName => HostDevice.PackageName;

    public Java.IO.File? CacheDir => new(HostDevice.CacheDir);

    public PackageManager? PackageManager => new();

    public Java.Lang.Object? GetSystemService(string name) => name switch
    {
        ConnectivityService => new ConnectivityManager(),
        PowerService => new PowerManager(),
        DevicePolicyService => new DevicePolicyManager(),
        NotificationService => new NotificationManager(),
        KeyguardService => new KeyguardManager(),
        WifiService => new WifiManager(),
        _ => null,
    };

    public ComponentName? StartService(Intent service) => HostDevice.StartService(service);

    public ComponentName? StartForegroundService(Intent service) => HostDevice.StartService(service);

    public bool StopService(Intent service) => service.ComponentType is { } type && HostDevice.StopService(type);

    public void StartActivity(Intent intent) => Launch(intent);

    // Every started activity is recorded (HostDevice.StartedActivities). One of the app's own activities is created
    // or handed the intent; the system's consent screens answer as their user does, agreeing: adding the device admin
    // the intent names, exempting a package from battery optimization, letting it install apps. True when agreed.
    internal bool Launch(Intent intent)
    {
        HostDevice.RecordActivity(intent);
        HostDevice.LaunchActivity(this, intent);
        switch (intent.Action)
        {
            case DevicePolicyManager.ActionAddDeviceAdmin when intent.GetExtra(DevicePolicyManager.ExtraDeviceAdmin) is ComponentName admin:
                HostDevice.ActivateAdmin(admin);
                return true;
            case Provider.Settings.ActionRequestIgnoreBatteryOptimizations when intent.Data?.SchemeSpecificPart is { } package:
                lock (HostDevice.Sync) HostDevice.BatteryExemptPackages.Add(package);
                return true;
            case Provider.Settings.ActionManageUnknownAppSources when intent.Data?.SchemeSpecificPart is { } package:
                lock (HostDevice.Sync) HostDevice.InstallAllowedPackages.Add(package);
                return true;
            default:
                return false;
        }
    }

    public Intent? RegisterReceiver(BroadcastReceiver? receiver, IntentFilter? filter)
    {
        if (receiver is not null && filter is not null)
            lock (HostDevice.Sync) HostDevice.Receivers.Add((receiver, filter));
        return null;
    }

    public void UnregisterReceiver(BroadcastReceiver? receiver)
    {
        lock (HostDevice.Sync) HostDevice.Receivers.RemoveAll(r => r.Receiver == receiver);
    }

    public void SendBroadcast(Intent intent)
    {
        foreach (var (receiver, filter) in HostDevice.Snapshot(HostDevice.Receivers))
            if (filter.HasAction(intent.Action)) receiver.OnReceive(this, intent);
    }
}
