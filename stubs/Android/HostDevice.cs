// Stands in for the Android device itself: what its user and system hold (the installed apps and screen lock read
// from a device file, the network it is on, the VPN interface, running services and activities, registered
// receivers, device admins, consents) and what apps asked it to show (started activities, notifications). A host or
// test drives the device through the public members here; the Android stand-in classes act on the same state.
using System.Text.Json;
using Android.App;
using Android.Content;

namespace Android;

public static class HostDevice
{
    internal static readonly object Sync = new();
    private static readonly List<Intent> _startedActivities = [];
    private static readonly List<Service> _runningServices = [];
    private static readonly List<Activity> _activities = [];
    internal static readonly Dictionary<int, Notification> PostedNotifications = [];
    private static readonly List<(int Id, Notification Notification)> _notificationLog = [];
    internal static readonly HashSet<string> NotificationChannels = [];
    internal static readonly List<(BroadcastReceiver Receiver, IntentFilter Filter)> Receivers = [];
    internal static readonly List<(Net.NetworkRequest Request, Net.ConnectivityManager.NetworkCallback Callback)> NetworkCallbacks = [];
    internal static readonly HashSet<string> ActiveAdmins = [];
    internal static readonly HashSet<string> BatteryExemptPackages = [];
    internal static readonly HashSet<string> InstallAllowedPackages = [];
    private static DeviceData? _data;
    private static int _nextFd = 100;

    // The app this device runs (Application.Context's package).
    public const string PackageName = "com.norvadex.app";

    // The device file: the path in NORVADEX_ANDROID_DEVICE, else android-device.json shipped beside this assembly.
    public static string DeviceFile { get; } = Environment.GetEnvironmentVariable("NORVADEX_ANDROID_DEVICE")
        ?? Path.Combine(AppContext.BaseDirectory, "android-device.json");

    internal static DeviceData Data => _data ??= JsonSerializer.Deserialize<DeviceData>(File.ReadAllText(DeviceFile), new JsonSerializerOptions(JsonSerializerDefaults.Web) { ReadCommentHandling = JsonCommentHandling.Skip })!;

    // The app's cache folder, a folder under the machine's temp folder.
    internal static string CacheDir => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), PackageName, "cache")).FullName;

    public static bool ScreenLockSet => Data.ScreenLockSet;

    // The current network: its Wi-Fi name, null on mobile data.
    public static string? WifiSsid => CurrentNetwork?.WifiSsid;

    internal static Net.Network? CurrentNetwork
    {
        get => _currentNetwork ??= new Net.Network(Data.WifiSsid, Data.WifiSecurity ?? "wpa2");
        private set => _currentNetwork = value;
    }
    private static Net.Network? _currentNetwork;

    // The device joins a new network (a Wi-Fi network of that name and security: open, wep, wpa, wpa2 or wpa3; or
    // mobile data when the name is null); callbacks whose request it meets hear OnAvailable.
    public static void ChangeNetwork(string? wifiSsid, string security = "wpa2")
    {
        var network = new Net.Network(wifiSsid, security);
        CurrentNetwork = network;
        foreach (var (request, callback) in Snapshot(NetworkCallbacks))
            if (request.IsMetBy(network)) callback.OnAvailable(network);
    }

    public static IReadOnlyList<Intent> StartedActivities => Snapshot(_startedActivities);

    public static IReadOnlyList<Service> RunningServices => Snapshot(_runningServices);

    public static IReadOnlyDictionary<int, Notification> Notifications { get { lock (Sync) return new Dictionary<int, Notification>(PostedNotifications); } }

    // Every notification posted, in order, also those a later one with the same id replaced.
    public static IReadOnlyList<(int Id, Notification Notification)> NotificationLog => Snapshot(_notificationLog);

    internal static void Post(int id, Notification notification)
    {
        lock (Sync)
        {
            PostedNotifications[id] = notification;
            _notificationLog.Add((id, notification));
        }
    }

    // The VPN interface an app established and has not closed yet.
    public static VpnInterface? Vpn { get; internal set; }

    // The device powers off: registered receivers hear ACTION_SHUTDOWN.
    public static void Shutdown() => Application.Context.SendBroadcast(new Intent(Intent.ActionShutdown));

    // The device restarts: registered receivers hear ACTION_SHUTDOWN, the services it ran are gone, then the manifest
    // receivers get ACTION_BOOT_COMPLETED.
    public static void Reboot()
    {
        Shutdown();
        foreach (var service in RunningServices) StopService(service.GetType());
        SendToManifestReceivers(new Intent(Intent.ActionBootCompleted));
    }

    // The user opens the app: its process starts with the manifest's application class (OnCreate), then the launcher
    // activity is created with ACTION_MAIN.
    public static void LaunchApp(System.Reflection.Assembly app)
    {
        var types = app.GetTypes();
        var application = types.Single(t => t.IsDefined(typeof(ApplicationAttribute), false));
        ((Application)Activator.CreateInstance(application, IntPtr.Zero, Runtime.JniHandleOwnership.DoNotTransfer)!).OnCreate();
        var launcher = types.Single(t => t.GetCustomAttributes(typeof(ActivityAttribute), false).Cast<ActivityAttribute>().Any(a => a.MainLauncher));
        Application.Context.StartActivity(new Intent(Application.Context, launcher).SetAction(Intent.ActionMain));
    }

    // The SIM card is taken out: the system's SIM state broadcast, its state extra ("ss") ABSENT.
    public static void RemoveSim()
        => SendToManifestReceivers(new Intent("android.intent.action.SIM_STATE_CHANGED").PutExtra("ss", "ABSENT"));

    // Someone enters a wrong screen-lock code: each active device admin hears it.
    public static void FailUnlock()
    {
        foreach (var admin in Snapshot(ActiveAdmins)) SendToAdmin(admin, "android.app.action.ACTION_PASSWORD_FAILED");
    }

    // The user asks Settings to turn a device admin off: each active admin is asked first (and stays active).
    public static void RequestAdminDisable()
    {
        foreach (var admin in Snapshot(ActiveAdmins)) SendToAdmin(admin, "android.app.action.DEVICE_ADMIN_DISABLE_REQUESTED");
    }

    // Each manifest receiver whose intent filter names the action gets it (a fresh instance, as for any manifest receiver).
    private static void SendToManifestReceivers(Intent intent)
    {
        var receivers = AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic)
            .SelectMany(a => { try { return a.GetTypes(); } catch (System.Reflection.ReflectionTypeLoadException e) { return e.Types.OfType<Type>(); } })
            .Where(t => typeof(BroadcastReceiver).IsAssignableFrom(t) && t.IsDefined(typeof(BroadcastReceiverAttribute), false)
                && t.GetCustomAttributes(typeof(IntentFilterAttribute), false).Cast<IntentFilterAttribute>().Any(f => f.Actions.Contains(intent.Action)));
        foreach (var type in receivers)
            ((BroadcastReceiver)Activator.CreateInstance(type)!).OnReceive(Application.Context, intent);
    }

    internal static int NextFd() => Interlocked.Increment(ref _nextFd);

    internal static List<T> Snapshot<T>(IEnumerable<T> items)
    {
        lock (Sync) return [.. items];
    }

    internal static void RecordActivity(Intent intent)
    {
        lock (Sync) _startedActivities.Add(intent);
    }

    // An in-process activity named by the intent is created (OnCreate) or, when already there, handed the intent.
    internal static void LaunchActivity(Context context, Intent intent)
    {
        if (intent.ComponentType is not { } type || !typeof(Activity).IsAssignableFrom(type)) return;
        var existing = Snapshot(_activities).FirstOrDefault(a => a.GetType() == type);
        if (existing is not null)
        {
            existing.DeliverNewIntent(intent);
            return;
        }

        var activity = (Activity)Activator.CreateInstance(type)!;
        lock (Sync) _activities.Add(activity);
        activity.Create(intent);
    }

    // A service runs once: the first start creates it (OnCreate), every start hands it the intent.
    internal static ComponentName? StartService(Intent intent)
    {
        if (intent.ComponentType is not { } type || !typeof(Service).IsAssignableFrom(type)) return null;
        Service? service;
        bool created = false;
        lock (Sync)
        {
            service = _runningServices.FirstOrDefault(s => s.GetType() == type);
            if (service is null)
            {
                service = (Service)Activator.CreateInstance(type)!;
                _runningServices.Add(service);
                created = true;
            }
        }

        if (created) service.OnCreate();
        service.OnStartCommand(intent, default, service.NextStartId());
        return intent.Component;
    }

    internal static bool StopService(Type type)
    {
        Service? service;
        lock (Sync)
        {
            service = _runningServices.FirstOrDefault(s => s.GetType() == type);
            if (service is null) return false;
            _runningServices.Remove(service);
            if (service.ForegroundId is { } id) PostedNotifications.Remove(id);
        }

        service.OnDestroy();
        return true;
    }

    internal static void ActivateAdmin(ComponentName admin)
    {
        lock (Sync) ActiveAdmins.Add(admin.ClassName);
    }

    internal static void RemoveAdmin(string className)
    {
        lock (Sync)
            if (!ActiveAdmins.Remove(className)) return;
        SendToAdmin(className, "android.app.action.DEVICE_ADMIN_DISABLED");
    }

    // A manifest receiver gets a fresh instance for each broadcast.
    private static void SendToAdmin(string className, string action)
    {
        if (ComponentName.FindType(className) is not { } type) return;
        var receiver = (BroadcastReceiver)Activator.CreateInstance(type)!;
        receiver.OnReceive(Application.Context, new Intent(action));
    }

    internal sealed record DeviceData(bool ScreenLockSet, string? WifiSsid, string? WifiSecurity, List<AppData> Apps);

    internal sealed record AppData(string PackageName, string Label, bool System, bool Launcher, long LastUpdateTime, Dictionary<string, bool>? Permissions);
}

// The VPN interface as VpnService.Builder described it.
public sealed record VpnInterface(
    int Fd,
    string PackageName,
    string? Session,
    int Mtu,
    IReadOnlyList<string> Addresses,
    IReadOnlyList<string> Routes,
    IReadOnlyList<string> DnsServers,
    IReadOnlyList<string> DisallowedApplications);
