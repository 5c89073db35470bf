using System.Diagnostics;
using System.Text.Json;
using NorvaDex.TunnelService;
using NorvaDex.TunnelService.Native;

// Elevated helper: performs the WireGuardNT tunnel work the unprivileged
// client can't. Runs as a child process elevated by UAC.
// The command arrives in a JSON file. `connect` builds the config via
// WireGuardNT, activates it, applies the kill switch, and persists state;
// it then STAYS RUNNING and keeps the interface alive, since WireGuardNT ties
// the interface lifetime to the process. `disconnect` signals a named event
// the connect helper waits on; the helper then removes the interface and
// clears the kill switch + state. State is still persisted in case the
// connect helper is killed, so a later launch can recover. `disconnect`
// also serves as the recovery path: it tears down whatever interface is up
// by name and clears the kill switch + persisted state.
//
// Usage:
//   NorvaDexTunnelService.exe connect    <request.json> <result.json>
//   NorvaDexTunnelService.exe disconnect <result.json>
//   NorvaDexTunnelService.exe run-queued
//
// A "result.json" is a HelperResult; the parent polls for it.

void RunQueued()
{
    QueuedCommand command;
    try
    {
        command = JsonSerializer.Deserialize<QueuedCommand>(
            File.ReadAllText(QueuedCommandPaths.CommandPath))
            ?? throw new InvalidOperationException("Empty queued command.");
    }
    catch (Exception ex)
    {
        Console.Error.WriteLine($"Couldn't read queued command: {ex}");
        return;
    }

    // Written before dispatch because connect blocks until disconnect; this is how the queuer
    // learns the helper's process id. If reading the command fails above, this file is never
    // written.
    File.WriteAllText(
        QueuedCommandPaths.StartedPath,
        JsonSerializer.Serialize(
            new QueuedHelperStarted(command.CorrelationId, Environment.ProcessId)));

    // List patterns need exact arity, so extra queued arguments fall to default, unlike the
    // command-line path, which tolerates them.
    switch (command.Args)
    {
        case ["connect", var requestPath, var resultPath]:
            Connect(requestPath, resultPath);
            break;
        case ["disconnect", var resultPath]:
            Disconnect(resultPath);
            break;
        default:
            Console.Error.WriteLine("Invalid queued arguments.");
            break;
    }
}

// Exit 2 for bad usage and 1 for an escaped exception. Connect and disconnect failures go to the
// result file and still exit 0.
if (args.Length < 1)
{
    Console.Error.WriteLine("Usage: NorvaDexTunnelService.exe <connect <request.json> <result.json> | disconnect <result.json> | run-queued>");
    return 2;
}

try
{
    switch (args[0])
    {
        case "connect" when args.Length >= 3:
            Connect(args[1], args[2]);
            break;
        case "disconnect" when args.Length >= 2:
            Disconnect(args[1]);
            break;
        case "run-queued":
            RunQueued();
            break;
        default:
            Console.Error.WriteLine("Invalid arguments.");
            return 2;
    }
    return 0;
}
catch (Exception ex)
{
    Console.Error.WriteLine(ex);
    return 1;
}

static void Connect(string requestPath, string resultPath)
{
    WireGuardNtInterop.TunnelHandle handle;
    try
    {
        var request = JsonSerializer.Deserialize<HelperConnectRequest>(
            File.ReadAllText(requestPath))
            ?? throw new InvalidOperationException("Empty connect request.");

        // Ensure nothing is already running: a prior helper + interface that
        // is still alive. (If state is present but the process is gone, the
        // state file is stale.)
        var existing = PersistedTunnelState.Load();
        if (existing is not null)
        {
            // != true also covers null, when no process id was recorded.
            if (ShutdownExistingTunnelProcess(existing) != true)
            {
                // No helper was shut down cleanly; tear down by name.
                WireGuardNtInterop.DisconnectByName(existing);
            }
            PersistedTunnelState.Clear();
        }

        handle = WireGuardNtInterop.Connect(
            request.Config,
            request.KillSwitchEnabled,
            request.SplitTunnelExclusions);

        // Saved before success is reported, so once the parent sees Ok the state file names this
        // process.
        PersistedTunnelState.Save(handle, Environment.ProcessId);
        WriteResult(resultPath, true, null);
    }
    catch (Exception ex)
    {
        // Failure returns without waiting on the event, so the helper exits instead of holding a
        // tunnel.
        WriteResult(resultPath, false, ex.Message);
        return;
    }

    // The interface lives only while this process runs, so keep it alive
    // until the disconnect event is signalled (or this process is killed, in
    // which case the interface drops with it).
    using var ev = new EventWaitHandle(
        false,
        EventResetMode.ManualReset,
        "Global\\NorvaDexTunnelDisconnect");

    // The name must match the one ShutdownExistingTunnelProcess opens and sets.
    ev.WaitOne();

    try
    {
        WireGuardNtInterop.Disconnect(handle);
    }
    catch
    {
        // Best effort: the interface may already be gone.
    }
    // Runs even when Disconnect threw, so stale state doesn't outlive this helper.
    PersistedTunnelState.Clear();
}

static void Disconnect(string resultPath)
{
    try
    {
        var state = PersistedTunnelState.Load();
        if (state is not null)
        {
            if (ShutdownExistingTunnelProcess(state) != true)
            {
                WireGuardNtInterop.DisconnectByName(state);
            }
            PersistedTunnelState.Clear();
        }

        WriteResult(resultPath, true, null);
    }
    catch (Exception ex)
    {
        WriteResult(resultPath, false, ex.Message);
    }
}

// true: the recorded helper exited after the disconnect event was set. false: it was gone, the
// event didn't exist, or it was killed after timing out. null: no process id was recorded.
static bool? ShutdownExistingTunnelProcess(PersistedTunnelStateData state)
{
    if (state.ProcessId <= 0)
    {
        return null;
    }

    Process? process;
    try
    {
        process = Process.GetProcessById(state.ProcessId);
    }
    catch (ArgumentException)
    {
        return false;
    }

    using (process)
    {
        if (process.HasExited)
        {
            return false;
        }

        try
        {
            using var disconnect = EventWaitHandle.OpenExisting(
                "Global\\NorvaDexTunnelDisconnect");
            disconnect.Set();
        }
        catch (WaitHandleCannotBeOpenedException)
        {
            return false;
        }

        // After 30 s the helper is killed and false is returned, so the caller still removes the
        // interface by name.
        if (!process.WaitForExit(30_000))
        {
            try
            {
                process.Kill(entireProcessTree: true);
            }
            catch
            {
                // Best effort.
            }
            return false;
        }

        return true;
    }
}

static void WriteResult(string resultPath, bool ok, string? error)
{
    File.WriteAllText(
        resultPath,
        JsonSerializer.Serialize(new HelperResult(ok, error)));
}
