namespace NorvaDex.App.Services;

/// <summary>
/// The update manifest (latest-android.json): the newest Version, the APK's Url and its SHA-256
/// Hash in hex, which the download is checked against before it is installed.
/// </summary>
public record UpdateInfo(string Version, string Url, string Hash);
