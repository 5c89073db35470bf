/*
 * Records the active tunnel as one JSON file in common application data, so a later helper launch
 * can find the tunnel and tear it down. Connect calls Save after bringing the interface up, Load
 * runs before a new connect or a disconnect, and Clear deletes the file after teardown.
 */
using System.Collections.Generic;
using NorvaDex.TunnelService.Native;

namespace NorvaDex.TunnelService
{
    public record PersistedTunnelStateData(
        string ServerIp,
        List<string> Ipv6DisabledAdapters,
        List<string> SplitTunnelExclusions,
        bool KillSwitchEnabled,
        int ProcessId);

    public static class PersistedTunnelState
    {
        private static readonly string FilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "NorvaDex",
            "active-tunnel.json");

        internal static void Save(
            WireGuardNtInterop.TunnelHandle handle,
            int processId)
        {
            // Creates the NorvaDex folder on the first save, since WriteAllText fails if the
            // directory is missing.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            var data = new PersistedTunnelStateData(
                handle.ServerIp,
                [.. handle.Ipv6DisabledAdapters],
                [.. handle.SplitTunnelExclusions],
                handle.KillSwitchEnabled,
                processId);
            File.WriteAllText(
                FilePath,
                System.Text.Json.JsonSerializer.Serialize(data));
        }

        public static PersistedTunnelStateData? Load()
        {
            if (!File.Exists(FilePath))
            {
                return null;
            }

            // A missing, unreadable or malformed file all yield null, which callers treat as no
            // tunnel to clean up.
            try
            {
                var text = File.ReadAllText(FilePath);
                return System.Text.Json.JsonSerializer.Deserialize<PersistedTunnelStateData>(text);
            }
            catch
            {
                return null;
            }
        }

        public static void Clear()
        {
            try
            {
                File.Delete(FilePath);
            }
            catch
            {
                // Ignore cleanup failures; stale state is handled as best-effort.
            }
        }
    }
}
