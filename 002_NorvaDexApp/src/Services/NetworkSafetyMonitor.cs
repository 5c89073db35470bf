namespace NorvaDex.App.Services;

/// <summary>
/// ServersPage's handle on the unsafe-network alerts. The alerting itself is the Android
/// foreground watchdog's (MainActivity.StartUnsafeNetworkWatchdog / StopUnsafeNetworkWatchdog),
/// which ServersPage.RefreshUnsafeNetworkWatchdogAsync, SettingsPage and BootCompletedReceiver
/// start and stop by the "unsafe network alerts" setting; its "connect" request comes back
/// through MainActivity.OnUnsafeNetworkConnectRequested. No code calls a member of this
/// class, so it carries none.
/// </summary>
public class NetworkSafetyMonitor
{
}
