namespace NorvaDex.App.Services;

/// <summary>
/// Whether NorvaDex is connected, as the unsafe-network watchdog reads it. ServersPage sets it on every connect and
/// disconnect; the server label it passes is for the quick-settings tile, which isn't part of this project, so it
/// isn't kept.
/// </summary>
public static class QuickTileState
{
    public static bool IsConnected { get; private set; }

    public static void SetConnected(bool isConnected, string? serverLabel) => IsConnected = isConnected;
}
