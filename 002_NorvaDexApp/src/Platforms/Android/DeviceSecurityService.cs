using Android.App;
using Android.Content;
using Android.Content.PM;

namespace NorvaDex.App.Platforms.Android;

/// <summary>
/// What DeviceSecurityPage shows about this phone: the screen lock, which apps hold location, camera and microphone
/// access, and a scan of the installed apps for risk indicators, all read from the package manager. System apps are
/// left out: they hold these permissions by design.
/// </summary>
public static class DeviceSecurityService
{
    // Permissions that let an app do far more than most apps need: a risk indicator, not proof of malware.
    private static readonly (string Permission, string Reason)[] RiskyPermissions =
    [
        ("android.permission.READ_SMS", "can read your text messages"),
        ("android.permission.RECEIVE_SMS", "can read incoming text messages"),
        ("android.permission.READ_CALL_LOG", "can read your call history"),
        ("android.permission.SYSTEM_ALERT_WINDOW", "can draw over other apps"),
        ("android.permission.REQUEST_INSTALL_PACKAGES", "can install other apps"),
        ("android.permission.BIND_ACCESSIBILITY_SERVICE", "can read and control your screen"),
    ];

    public static bool IsScreenLockSet()
        => (global::Android.App.Application.Context.GetSystemService(Context.KeyguardService) as KeyguardManager)?.IsDeviceSecure ?? false;

    public static PrivacyAdvisorResult GetPrivacyAdvisor()
    {
        var result = new PrivacyAdvisorResult([], [], []);
        foreach (var app in UserApps())
        {
            var entry = new PrivacyAdvisorEntry(app.Label);
            if (app.Granted.Contains("android.permission.ACCESS_FINE_LOCATION") || app.Granted.Contains("android.permission.ACCESS_COARSE_LOCATION"))
                result.LocationApps.Add(entry);
            if (app.Granted.Contains("android.permission.CAMERA")) result.CameraApps.Add(entry);
            if (app.Granted.Contains("android.permission.RECORD_AUDIO")) result.MicrophoneApps.Add(entry);
        }
        return result;
    }

    /// <summary>
    /// Looks at what each app asks for (granted or not); NorvaDex itself is not scanned.
    /// </summary>
    public static AppScanResult ScanApps()
    {
        var ownPackage = global::Android.App.Application.Context.PackageName;
        var apps = UserApps().Where(a => a.PackageName != ownPackage).ToList();
        var findings = apps
            .Select(a => (a.Label, Reasons: RiskyPermissions.Where(r => a.Requested.Contains(r.Permission)).Select(r => r.Reason).ToList()))
            .Where(a => a.Reasons.Count > 0)
            .Select(a => new AppScanFinding(a.Label, string.Join(", ", a.Reasons)))
            .ToList();
        return new AppScanResult(apps.Count, findings);
    }

    private static List<InstalledApp> UserApps()
    {
        var pm = global::Android.App.Application.Context.PackageManager!;
        return pm.GetInstalledPackages(PackageInfoFlags.Permissions)
            .Where(p => p.ApplicationInfo is { } info && !info.Flags.HasFlag(ApplicationInfoFlags.System))
            .Select(p =>
            {
                var requested = p.RequestedPermissions ?? [];
                var flags = p.RequestedPermissionsFlags ?? [];
                var granted = requested.Where((_, i) => (flags[i] & PackageInfo.RequestedPermissionGranted) != 0);
                return new InstalledApp(p.PackageName!, p.ApplicationInfo!.LoadLabel(pm)?.ToString() ?? p.PackageName!, [.. requested], [.. granted]);
            })
            .ToList();
    }

    private sealed record InstalledApp(string PackageName, string Label, HashSet<string> Requested, HashSet<string> Granted);
}

public record PrivacyAdvisorEntry(string AppLabel);

public record PrivacyAdvisorResult(List<PrivacyAdvisorEntry> LocationApps, List<PrivacyAdvisorEntry> CameraApps, List<PrivacyAdvisorEntry> MicrophoneApps);

public record AppScanFinding(string AppLabel, string Reason);

public record AppScanResult(int AppsScanned, List<AppScanFinding> Findings);
