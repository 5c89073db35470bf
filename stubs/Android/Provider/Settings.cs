// Stands in for Mono.Android's Android.Provider.Settings: the system settings screens apps open.
namespace Android.Provider;

public static class Settings
{
    public const string ActionRequestIgnoreBatteryOptimizations = "android.settings.REQUEST_IGNORE_BATTERY_OPTIMIZATIONS";
    public const string ActionSecuritySettings = "android.settings.SECURITY_SETTINGS";
    public const string ActionManageUnknownAppSources = "android.settings.MANAGE_UNKNOWN_APP_SOURCES";
}
