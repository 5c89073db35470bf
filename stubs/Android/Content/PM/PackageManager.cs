// Stands in for Mono.Android's Android.Content.PM.PackageManager: the apps installed on the device, read from the
// device file (HostDevice.DeviceFile), with their labels, launchers and permissions.
namespace Android.Content.PM;

public class PackageManager : Java.Lang.Object
{
    public IList<ApplicationInfo> GetInstalledApplications(PackageInfoFlags flags)
        => [.. HostDevice.Data.Apps.Select(a => new ApplicationInfo(a))];

    public IList<PackageInfo> GetInstalledPackages(PackageInfoFlags flags)
        => [.. HostDevice.Data.Apps.Select(a => new PackageInfo(a, flags))];

    public PackageInfo GetPackageInfo(string packageName, PackageInfoFlags flags)
        => new(Find(packageName) ?? throw new NameNotFoundException(packageName), flags);

    // Only an app with a launcher activity can be launched.
    public Intent? GetLaunchIntentForPackage(string packageName)
        => Find(packageName) is { Launcher: true } app ? new Intent(Intent.ActionMain) { Package = app.PackageName } : null;

    // The "install unknown apps" switch of this app, turned on in ACTION_MANAGE_UNKNOWN_APP_SOURCES.
    public bool CanRequestPackageInstalls()
    {
        lock (HostDevice.Sync) return HostDevice.InstallAllowedPackages.Contains(HostDevice.PackageName);
    }

    private static HostDevice.AppData? Find(string packageName) => HostDevice.Data.Apps.FirstOrDefault(a => a.PackageName == packageName);

    public class NameNotFoundException(string name) : Exception(name);
}

public class ApplicationInfo : Java.Lang.Object
{
    private readonly string _label;

    internal ApplicationInfo(HostDevice.AppData app)
    {
        PackageName = app.PackageName;
        Flags = app.System ? ApplicationInfoFlags.System : 0;
        _label = app.Label;
    }

    public string? PackageName { get; }

    public ApplicationInfoFlags Flags { get; }

    public string? LoadLabel(PackageManager pm) => _label;
}

public class PackageInfo : Java.Lang.Object
{
    public const int RequestedPermissionGranted = 2;

    internal PackageInfo(HostDevice.AppData app, PackageInfoFlags flags)
    {
        PackageName = app.PackageName;
        LastUpdateTime = app.LastUpdateTime;
        ApplicationInfo = new ApplicationInfo(app);
        // Permissions are only filled in when asked for, as on Android.
        if (flags.HasFlag(PackageInfoFlags.Permissions) && app.Permissions is { Count: > 0 } permissions)
        {
            RequestedPermissions = [.. permissions.Keys];
            RequestedPermissionsFlags = [.. permissions.Values.Select(granted => granted ? RequestedPermissionGranted : 0)];
        }
    }

    public string? PackageName { get; }

    public long LastUpdateTime { get; }

    public ApplicationInfo? ApplicationInfo { get; }

    public IList<string>? RequestedPermissions { get; }

    public IList<int>? RequestedPermissionsFlags { get; }
}

[Flags]
public enum PackageInfoFlags
{
    Permissions = 0x00001000,
}

[Flags]
public enum ApplicationInfoFlags
{
    System = 0x00000001,
}
