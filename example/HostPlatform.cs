// The host's part: what a MAUI platform (Android) would give the app, on plain net10.0.
// A UI thread with its dispatcher, handlers that let pages show alerts and navigate, and the device
// services that net10.0 leaves unimplemented. It holds no app logic.
using System.Collections.Concurrent;
using System.Reflection;
using System.Text.Json;
using HarmonyLib;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Handlers;
using Microsoft.Maui.Networking;

namespace NorvaDex.Example;

/// <summary>The one UI thread: everything the app does runs here, as on a device.</summary>
public sealed class UiThread : SynchronizationContext, IDispatcher, IDispatcherProvider
{
    /// <summary>
    /// Work waiting for the UI thread; Post, Send, Invoke, Dispatch and DispatchDelayed all add
    /// here and only Run takes items out, in order.
    /// </summary>
    private readonly BlockingCollection<Action> _queue = new();
    private readonly Thread _thread;
    /// <summary>
    /// 1 while an action is running, 0 otherwise; it is written with Interlocked on the UI thread
    /// and read by Idle from other threads.
    /// </summary>
    private int _busy;

    public UiThread()
    {
        // A background thread, so it does not keep the process alive once Program's command loop
        // ends.
        _thread = new Thread(Run) { IsBackground = true, Name = "ui" };
        _thread.Start();
    }

    /// <summary>Last time work ran on the UI thread; the command loop waits for the app to go quiet.</summary>
    public DateTime LastActivity { get; private set; } = DateTime.UtcNow;
    /// <summary>
    /// The queue count alone is not enough: GetConsumingEnumerable removes an action before it
    /// runs, so a running action shows only in _busy.
    /// </summary>
    public bool Idle => _queue.Count == 0 && Volatile.Read(ref _busy) == 0;

    private void Run()
    {
        // Installed on its own thread, so code that awaits on this thread resumes through Post and
        // lands back here.
        SetSynchronizationContext(this);
        foreach (var action in _queue.GetConsumingEnumerable())
        {
            // A failing action is printed and swallowed, so one bad callback does not end the
            // loop; LastActivity moves forward after every action, failing or not.
            Interlocked.Exchange(ref _busy, 1);
            try { action(); }
            catch (Exception ex) { Console.WriteLine($"[app error] {ex.GetType().Name}: {ex.Message}"); }
            finally { LastActivity = DateTime.UtcNow; Interlocked.Exchange(ref _busy, 0); }
        }
    }

    public override void Post(SendOrPostCallback d, object? state) => _queue.Add(() => d(state));
    /// <summary>
    /// Send blocks until the callback has run, unlike Post, which queues and returns at once.
    /// </summary>
    public override void Send(SendOrPostCallback d, object? state) => Invoke(() => d(state));
    /// <summary>
    /// Copies are this same instance, so every captured context feeds the one queue.
    /// </summary>
    public override SynchronizationContext CreateCopy() => this;

    public void Invoke(Action action)
    {
        // Already on the UI thread the action runs inline; queueing it and then waiting would
        // block the only thread that could run it.
        if (Thread.CurrentThread == _thread) { action(); return; }
        var done = new TaskCompletionSource();
        _queue.Add(() => { try { action(); done.SetResult(); } catch (Exception ex) { done.SetException(ex); } });
        // Blocks the caller until the UI thread has run the action, and rethrows its exception
        // here.
        done.Task.GetAwaiter().GetResult();
    }

    /// <summary>
    /// The value is carried out through the closure; it stays default until the action has run.
    /// </summary>
    public T Invoke<T>(Func<T> func) { T result = default!; Invoke(() => { result = func(); }); return result; }

    public bool IsDispatchRequired => Thread.CurrentThread != _thread;
    public bool Dispatch(Action action) { _queue.Add(action); return true; }
    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        // The delay is counted on a pool timer and only then is the action queued, so it runs
        // after the delay plus whatever is already queued.
        _ = Task.Delay(delay).ContinueWith(_ => _queue.Add(action));
        return true;
    }
    public IDispatcherTimer CreateTimer() => new UiTimer(this);
    public IDispatcher? GetForCurrentThread() => this;

    /// <summary>
    /// Tick is raised on the UI thread, as a dispatcher timer's is.
    /// </summary>
    private sealed class UiTimer(UiThread ui) : IDispatcherTimer
    {
        private Timer? _timer;
        public TimeSpan Interval { get; set; }
        public bool IsRepeating { get; set; } = true;
        public bool IsRunning => _timer != null;
        public event EventHandler? Tick;
        public void Start()
        {
            // Starting again replaces any running timer, so the interval restarts.
            Stop();
            // The Timer fires on a pool thread; each tick is handed to the UI thread rather than
            // raised there.
            _timer = new Timer(_ => ui.Dispatch(() =>
            {
                // Skips a tick that was already queued when Stop ran.
                if (_timer == null) return;
                // A one-shot timer stops itself before raising Tick, so IsRunning is already false
                // inside the handler.
                if (!IsRepeating) Stop();
                Tick?.Invoke(this, EventArgs.Empty);
            }), null, Interval, IsRepeating ? Interval : Timeout.InfiniteTimeSpan);
        }
        /// <summary>
        /// Safe to call when not running.
        /// </summary>
        public void Stop() { _timer?.Dispose(); _timer = null; }
    }
}

/// <summary>A page, window or navigation handler with no platform view: enough for MAUI to show alerts and finish navigation.</summary>
public sealed class HostViewHandler() : ViewHandler<IView, object>(ViewHandler.ViewMapper, CommandMapper)
{
    /// <summary>
    /// With no platform view to animate, a navigation request is finished immediately by reporting
    /// the requested stack as the new one.
    /// </summary>
    private static readonly CommandMapper<IView, HostViewHandler> CommandMapper = new(ViewHandler.ViewCommandMapper)
    {
        ["RequestNavigation"] = (h, v, arg) =>
        {
            if (v is IStackNavigationView nav && arg is NavigationRequest request)
                nav.NavigationFinished(request.NavigationStack);
        },
    };

    /// <summary>
    /// A bare object is enough as the platform view; nothing is drawn.
    /// </summary>
    protected override object CreatePlatformView() => new();
}

public sealed class HostWindowHandler() : ElementHandler<IWindow, object>(ElementHandler.ElementMapper)
{
    protected override object CreatePlatformElement() => new();
}

/// <summary>An open alert, action sheet or prompt, waiting for the user's answer.</summary>
public sealed record Question(string Text, string[] Buttons, Action<string> Answer, bool FreeText);

/// <summary>Services the platform adds to the app's container: alerts, action sheets and prompts land here.</summary>
public sealed class HostServices(IServiceProvider app, Action<Question> ask) : IServiceProvider, IKeyedServiceProvider
{
    /// <summary>
    /// Plain lookups go straight to the app's container.
    /// </summary>
    public object? GetService(Type serviceType) => app.GetService(serviceType);

    /// <summary>
    /// The three alert keys get delegates that turn the request into a Question and return a task
    /// completed when the Question is answered.
    /// </summary>
    public object? GetKeyedService(Type serviceType, object? serviceKey) => serviceKey switch
    {
        "Microsoft.Maui.Controls.DisplayAlert" => new Func<Page, AlertArguments, Task<bool>>((_, a) =>
        {
            var tcs = new TaskCompletionSource<bool>();
            // With no Accept, only Cancel is offered. The answer is true only when Accept exists
            // and matches ignoring case: Accept "Yes", Cancel "No", answer "yes" gives true; "No"
            // or any other text gives false.
            var buttons = a.Accept == null ? new[] { a.Cancel } : new[] { a.Accept, a.Cancel };
            ask(new Question($"{a.Title}: {a.Message}", buttons, b => tcs.TrySetResult(a.Accept != null && b.Equals(a.Accept, StringComparison.OrdinalIgnoreCase)), false));
            return tcs.Task;
        }),
        "Microsoft.Maui.Controls.DisplayActionSheet" => new Func<Page, ActionSheetArguments, Task<string>>((_, a) =>
        {
            var tcs = new TaskCompletionSource<string>();
            // Destruction and Cancel go last and null entries are dropped: Buttons ["A","B"],
            // Destruction null, Cancel "Close" gives ["A","B","Close"].
            var buttons = a.Buttons.Append(a.Destruction).Append(a.Cancel).Where(b => b != null).ToArray();
            // The answer comes back in the button's own spelling ("close" gives "Close"); text
            // matching no button is returned as typed.
            ask(new Question(a.Title ?? "Choose", buttons!, b => tcs.TrySetResult(buttons.FirstOrDefault(x => x.Equals(b, StringComparison.OrdinalIgnoreCase)) ?? b), false));
            return tcs.Task;
        }),
        "Microsoft.Maui.Controls.DisplayPrompt" => new Func<Page, PromptArguments, Task<string>>((_, a) =>
        {
            var tcs = new TaskCompletionSource<string>();
            // Any answer but the Cancel text is returned as the entered text, even the Accept text
            // itself; the Cancel text gives null.
            ask(new Question($"{a.Title}: {a.Message} (answer with the text, or {a.Cancel})", [a.Accept, a.Cancel], b => tcs.TrySetResult(b.Equals(a.Cancel, StringComparison.OrdinalIgnoreCase) ? null! : b), true));
            return tcs.Task;
        }),
        _ => (app as IKeyedServiceProvider)?.GetKeyedService(serviceType, serviceKey),
    };

    public object GetRequiredKeyedService(Type serviceType, object? serviceKey)
        => GetKeyedService(serviceType, serviceKey) ?? throw new InvalidOperationException($"No service {serviceType} '{serviceKey}'.");
}

/// <summary>The device services an Android phone gives the app, set the way the platform sets them.</summary>
public static class Device
{
    /// <summary>
    /// Every URI or path the app asked to open, in order; Record adds under a lock on the list.
    /// </summary>
    public static readonly List<string> Opened = new();
    /// <summary>
    /// Replaceable by the host; by default a pick gives null, as when the user backs out.
    /// </summary>
    public static Func<PickOptions?, Task<FileResult?>> PickFile = _ => Task.FromResult<FileResult?>(null);

    /// <summary>
    /// Sets the device service defaults through their setters, then patches with Harmony the MAUI
    /// internals that do not work on net10.0.
    /// </summary>
    public static void Install(string stateDir, string appVersion)
    {
        Directory.CreateDirectory(stateDir);
        // Secure storage is a JSON file in stateDir, so values last across runs that share the
        // directory.
        Set(typeof(SecureStorage), "SetDefault", new FileSecureStorage(Path.Combine(stateDir, "secure-storage.json")));
        Set(typeof(Launcher), "SetDefault", new HostLauncher());
        Set(typeof(Browser), "SetDefault", new HostBrowser());
        Set(typeof(Connectivity), "SetCurrent", new HostConnectivity());
        Set(typeof(AppInfo), "SetCurrent", new HostAppInfo(appVersion));
        Set(typeof(FilePicker), "SetDefault", new HostFilePicker());
        Set(typeof(DeviceInfo), "SetCurrent", new HostDeviceInfo());
        // Each prefix below returns false, which makes Harmony skip the original method and use
        // the __result it set.
        var harmony = new Harmony("norvadex.example.permissions");
        var granted = typeof(Device).GetMethod(nameof(Granted), BindingFlags.Static | BindingFlags.NonPublic);
        // Both permission calls report Granted for every permission.
        foreach (var name in new[] { "RequestAsync", "CheckStatusAsync" })
            harmony.Patch(typeof(Permissions.BasePlatformPermission).GetMethod(name), prefix: new HarmonyMethod(granted));
        var fileTypes = typeof(Device).GetMethod(nameof(AndroidFileType), BindingFlags.Static | BindingFlags.NonPublic);
        // One patch per dictionary key, on the method named Platform{key}FileType.
        foreach (var kind in AndroidMimeTypes.Keys)
            harmony.Patch(typeof(FilePickerFileType).GetMethod($"Platform{kind}FileType", BindingFlags.Static | BindingFlags.NonPublic), prefix: new HarmonyMethod(fileTypes));
        harmony.Patch(typeof(FileBase).GetMethod("PlatformOpenReadAsync", BindingFlags.Instance | BindingFlags.NonPublic),
            prefix: new HarmonyMethod(typeof(Device).GetMethod(nameof(OpenFile), BindingFlags.Static | BindingFlags.NonPublic)));
        harmony.Patch(typeof(FileBase).GetMethod("PlatformGetContentType", BindingFlags.Static | BindingFlags.NonPublic),
            prefix: new HarmonyMethod(typeof(Device).GetMethod(nameof(FileContentType), BindingFlags.Static | BindingFlags.NonPublic)));
    }

    // A picked file is read from its path, its type told by its extension, as Android's content resolver does.
    private static bool OpenFile(FileBase __instance, ref Task<Stream> __result)
    {
        // The stream is not closed here; it belongs to whoever awaited it.
        __result = Task.FromResult<Stream>(File.OpenRead(__instance.FullPath));
        return false;
    }

    private static bool FileContentType(string extension, ref string __result)
    {
        // ".JPG" becomes "jpg" and so image/jpeg; an unknown or empty extension gives
        // application/octet-stream.
        __result = extension.TrimStart('.').ToLowerInvariant() switch
        {
            "png" => "image/png", "jpg" or "jpeg" => "image/jpeg", "gif" => "image/gif", "webp" => "image/webp",
            _ => "application/octet-stream",
        };
        return false;
    }

    // FilePickerFileType.Images and the rest, with the MIME types Android's picker filters by.
    private static readonly Dictionary<string, string[]> AndroidMimeTypes = new()
    {
        ["Image"] = ["image/png", "image/jpeg"], ["Png"] = ["image/png"], ["Jpeg"] = ["image/jpeg"],
        ["Video"] = ["video/*"], ["Pdf"] = ["application/pdf"],
    };

    private static bool AndroidFileType(MethodBase __originalMethod, ref FilePickerFileType __result)
    {
        // The method name loses its first and last 8 characters: "PlatformImageFileType" gives
        // "Image", which keys the MIME list.
        __result = new FilePickerFileType(new Dictionary<DevicePlatform, IEnumerable<string>>
            { [DevicePlatform.Android] = AndroidMimeTypes[__originalMethod.Name[8..^8]] });
        return false;
    }

    // The device's permission dialog: the user allows what the app asks.
    private static bool Granted(ref Task<PermissionStatus> __result)
    {
        __result = Task.FromResult(PermissionStatus.Granted);
        return false;
    }

    /// <summary>
    /// Finds the static method by name, public or not, and calls it with value; a missing method
    /// throws a NullReferenceException.
    /// </summary>
    private static void Set(Type type, string method, object value)
        => type.GetMethod(method, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)!.Invoke(null, [value]);

    /// <summary>
    /// Each call reads the whole file and each change rewrites it, under one lock, so values
    /// survive restarts; they are stored as plain JSON.
    /// </summary>
    private sealed class FileSecureStorage(string path) : ISecureStorage
    {
        private readonly object _gate = new();
        /// <summary>
        /// A missing file, or one holding JSON null, reads as empty.
        /// </summary>
        private Dictionary<string, string> Load() => File.Exists(path) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? new() : new();
        private void Save(Dictionary<string, string> d) => File.WriteAllText(path, JsonSerializer.Serialize(d));
        public Task<string?> GetAsync(string key) { lock (_gate) return Task.FromResult(Load().GetValueOrDefault(key)); }
        public Task SetAsync(string key, string value) { lock (_gate) { var d = Load(); d[key] = value; Save(d); } return Task.CompletedTask; }
        /// <summary>
        /// The file is rewritten even when the key was absent.
        /// </summary>
        public bool Remove(string key) { lock (_gate) { var d = Load(); var removed = d.Remove(key); Save(d); return removed; } }
        public void RemoveAll() { lock (_gate) Save(new()); }
    }

    private sealed class HostLauncher : ILauncher
    {
        /// <summary>
        /// Every URI is reported as openable.
        /// </summary>
        public Task<bool> CanOpenAsync(Uri uri) => Task.FromResult(true);
        public Task<bool> OpenAsync(Uri uri) { Record(uri.ToString()); return Task.FromResult(true); }
        /// <summary>
        /// A request without a file is recorded as an empty string.
        /// </summary>
        public Task<bool> OpenAsync(OpenFileRequest request) { Record(request.File?.FullPath ?? ""); return Task.FromResult(true); }
        public Task<bool> TryOpenAsync(Uri uri) => OpenAsync(uri);
    }

    private sealed class HostBrowser : IBrowser
    {
        public Task<bool> OpenAsync(Uri uri, BrowserLaunchOptions options) { Record(uri.ToString()); return Task.FromResult(true); }
    }

    private static void Record(string what)
    {
        lock (Opened) Opened.Add(what);
        Console.WriteLine($"[opened] {what}");
    }

    private sealed class HostConnectivity : IConnectivity
    {
        /// <summary>
        /// Always online over Wi-Fi; the change event keeps no handlers and is never raised.
        /// </summary>
        public IEnumerable<ConnectionProfile> ConnectionProfiles => [ConnectionProfile.WiFi];
        public NetworkAccess NetworkAccess => NetworkAccess.Internet;
        public event EventHandler<ConnectivityChangedEventArgs>? ConnectivityChanged { add { } remove { } }
    }

    private sealed class HostAppInfo(string version) : IAppInfo
    {
        public string PackageName => "com.norvadex.app";
        public string Name => "NorvaDex";
        public string VersionString => version;
        /// <summary>
        /// Throws if the version string Program passes in does not parse, for example "1.2.3"
        /// parses.
        /// </summary>
        public Version Version => Version.Parse(version);
        public string BuildString => "1";
        public void ShowSettingsUI() => Record("app settings");
        public AppTheme RequestedTheme => AppTheme.Dark;
        public AppPackagingModel PackagingModel => AppPackagingModel.Packaged;
        public LayoutDirection RequestedLayoutDirection => LayoutDirection.LeftToRight;
    }

    private sealed class HostFilePicker : IFilePicker
    {
        public Task<FileResult?> PickAsync(PickOptions? options = null) => PickFile(options);
        /// <summary>
        /// Always one entry, which may be null when the pick gives nothing.
        /// </summary>
        public async Task<IEnumerable<FileResult?>> PickMultipleAsync(PickOptions? options = null) => [await PickFile(options)];
    }

    private sealed class HostDeviceInfo : IDeviceInfo
    {
        public string Model => "Host";
        public string Manufacturer => "NorvaDex example";
        public string Name => "host";
        public string VersionString => "14";
        public Version Version => new(14, 0);
        /// <summary>
        /// The app sees an Android 14 phone.
        /// </summary>
        public DevicePlatform Platform => DevicePlatform.Android;
        public DeviceIdiom Idiom => DeviceIdiom.Phone;
        public DeviceType DeviceType => DeviceType.Virtual;
    }
}
