// Stands in for Mono.Android's Android.Net.Wifi.WifiManager and WifiInfo: the Wi-Fi network the device is on
// (HostDevice.ChangeNetwork), its SSID quoted as Android reports it.
namespace Android.Net.Wifi;

public class WifiManager : Java.Lang.Object
{
    // What Android reports when the device is not on Wi-Fi.
    public const string UnknownSsid = "<unknown ssid>";

    public WifiInfo? ConnectionInfo => new(HostDevice.WifiSsid is { } ssid ? $"\"{ssid}\"" : UnknownSsid);
}

public class WifiInfo(string ssid) : Java.Lang.Object
{
    public string? SSID { get; } = ssid;
}
