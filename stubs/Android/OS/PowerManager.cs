// Stands in for Mono.Android's Android.OS.PowerManager: which apps the user exempted from battery optimization
// (through the ACTION_REQUEST_IGNORE_BATTERY_OPTIMIZATIONS screen, see Context.StartActivity).
namespace Android.OS;

public class PowerManager : Java.Lang.Object
{
    public bool IsIgnoringBatteryOptimizations(string? packageName)
    {
        lock (HostDevice.Sync) return packageName is not null && HostDevice.BatteryExemptPackages.Contains(packageName);
    }
}
