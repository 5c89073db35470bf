/*
 * Defines the JSON messages exchanged with the helper: a connect request, the result it writes
 * back, and a queued command, which the helper acknowledges by writing its correlation id and
 * process id.
 */
using System.Collections.Generic;

namespace NorvaDex.TunnelService
{
    public record HelperConnectRequest(
        TunnelConfig Config,
        bool KillSwitchEnabled,
        List<string> SplitTunnelExclusions);

    public record HelperResult(bool Ok, string? Error);

    public record QueuedCommand(string CorrelationId, string[] Args);

    public record QueuedHelperStarted(string CorrelationId, int ProcessId);

    public static class QueuedCommandPaths
    {
        /// <summary>
        /// The command file and the acknowledgement file both live in a NorvaDex folder under
        /// common application data.
        /// </summary>
        private static readonly string Dir = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "NorvaDex");

        public static readonly string CommandPath = System.IO.Path.Combine(
            Dir,
            "queued-command.json");

        public static readonly string StartedPath = System.IO.Path.Combine(
            Dir,
            "queued-started.json");
    }
}
