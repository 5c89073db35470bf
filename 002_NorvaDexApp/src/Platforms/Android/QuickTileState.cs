namespace NorvaDex.App.Services;

/// <summary>
/// Whether NorvaDex is connected, and to which server, as the quick-settings tile and the unsafe-network watchdog
/// read it. ServersPage sets it on every connect and disconnect.
/// </summary>
public static class QuickTileState
{
    public static bool IsConnected { get; private set; }

    public static string? ServerLabel { get; private set; }

    public static void SetConnected(bool isConnected, string? serverLabel)
    {
        IsConnected = isConnected;
        ServerLabel = isConnected ? serverLabel : null;
    }
}
