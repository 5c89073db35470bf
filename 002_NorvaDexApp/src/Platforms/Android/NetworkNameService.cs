using Android.Net.Wifi;

namespace NorvaDex.App.Services;

/// <summary>
/// The name of the Wi-Fi network the device is on, for the trusted-network checks. Null off Wi-Fi, and also
/// without location permission, as Android then hides the name.
/// </summary>
public static class NetworkNameService
{
    public static Task<string?> GetCurrentWifiSsidAsync() => Task.Run(() =>
    {
        var wifi = global::Android.App.Application.Context.GetSystemService(global::Android.Content.Context.WifiService) as WifiManager;
        var ssid = wifi?.ConnectionInfo?.SSID;
        // Android quotes a readable SSID and reports "<unknown ssid>" when it has none to give.
        return ssid is null || ssid == WifiManager.UnknownSsid ? null : ssid.Trim('"');
    });
}
