// Stands in for Mono.Android's Android.Net.Wifi.WifiManager, WifiInfo and ScanResult: the Wi-Fi network the device is
// on (HostDevice.ChangeNetwork), its SSID quoted as Android reports it, and the scan result of that network with the
// capabilities string Android gives its security.
namespace Android.Net.Wifi;

public class WifiManager : Java.Lang.Object
{
    // What Android reports when the device is not on Wi-Fi.
    public const string UnknownSsid = "<unknown ssid>";

    public WifiInfo? ConnectionInfo => new(HostDevice.WifiSsid is { } ssid ? $"\"{ssid}\"" : UnknownSsid);

    public IList<ScanResult>? ScanResults => HostDevice.CurrentNetwork is { WifiSsid: { } ssid } network
        ? [new ScanResult(ssid, network.WifiSecurity switch
        {
            "open" => "[ESS]",
            "wep" => "[WEP][ESS]",
            "wpa" => "[WPA-PSK-TKIP][ESS]",
            "wpa3" => "[RSN-SAE-CCMP][ESS]",
            _ => "[WPA2-PSK-CCMP][RSN-PSK-CCMP][ESS]",
        })]
        : [];
}

public class WifiInfo(string ssid) : Java.Lang.Object
{
    public string? SSID { get; } = ssid;
}

public class ScanResult(string ssid, string capabilities) : Java.Lang.Object
{
    public string? Ssid { get; } = ssid;

    public string? Capabilities { get; } = capabilities;
}
