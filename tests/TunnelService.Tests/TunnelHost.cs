using System.Diagnostics;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TunnelService.Tests;

/// <summary>
/// One run of the built helper against the WireGuardNT stand-ins (stubs/WireGuardNT first on
/// PATH, their host in a folder of this test). The helper keeps its state under
/// CommonApplicationData, which .NET fixes to /usr/share on Linux with no setting to move it, so
/// each run gets a private overlay of /usr/share (unshare -m, root) whose writes land in this
/// test's folder: tests don't share state and the machine's /usr/share is never written.
/// </summary>
internal sealed class TunnelHost : IDisposable
{
    private static readonly string Helper = Path.ChangeExtension(Metadata("TunnelHelper"), null);
    private static readonly string StandIns = Metadata("WireGuardNTStandIns");

    private readonly string _root = Directory.CreateTempSubdirectory("norvadex-tunnel-").FullName;

    public TunnelHost()
    {
        // The helper runs "route"; only the stand-in may answer, never this machine's own.
        Assert.True(File.Exists(Path.Combine(StandIns, "route")));
        Directory.CreateDirectory(HostDir);
        // A Windows host with two adapters carrying IPv6 (one named with a quote) and one
        // without, and two default routes of which Ethernet's has the lower metric.
        File.WriteAllText(Path.Combine(HostDir, "host.json"), """
            {"Adapters": [{"Name": "Ethernet", "ifIndex": 12, "Ipv6Enabled": true},
                          {"Name": "Bob's Wi-Fi", "ifIndex": 7, "Ipv6Enabled": true},
                          {"Name": "Bluetooth", "ifIndex": 9, "Ipv6Enabled": false}],
             "Routes": [{"Destination": "0.0.0.0", "Mask": "0.0.0.0", "Gateway": "10.0.0.1", "Metric": 50, "ifIndex": 7},
                        {"Destination": "0.0.0.0", "Mask": "0.0.0.0", "Gateway": "192.168.1.1", "Metric": 25, "ifIndex": 12}],
             "FirewallRules": [], "Addresses": {}, "Dns": {}}
            """);
        Directory.CreateDirectory(DataDir);
    }

    public string HostDir => Path.Combine(_root, "host");
    private string Upper => Path.Combine(_root, "share");
    /// <summary>What the helper sees as /usr/share/NorvaDex.</summary>
    public string DataDir => Path.Combine(Upper, "NorvaDex");
    public string ResultPath => Path.Combine(_root, "result.json");

    public (int Code, string Error) Run(params string[] args)
    {
        var psi = new ProcessStartInfo("unshare") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in new[] { "-m", "sh", "-c",
            "mount -t overlay overlay -o \"lowerdir=/usr/share,upperdir=$1,workdir=$2\" /usr/share && shift 2 && exec \"$@\"",
            "sh", Upper, Path.Combine(_root, "work"), Helper })
            psi.ArgumentList.Add(arg);
        foreach (var arg in args)
            psi.ArgumentList.Add(arg);
        Directory.CreateDirectory(Path.Combine(_root, "work"));
        psi.Environment["PATH"] = StandIns + ":" + Environment.GetEnvironmentVariable("PATH");
        psi.Environment["NORVADEX_HOST_DIR"] = HostDir;
        using var process = Process.Start(psi)!;
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        Assert.True(process.WaitForExit(60_000), "helper still running");
        return (process.ExitCode, output.Result + error.Result);
    }

    public string Request(bool killSwitch, params string?[] splitTunnelExclusions)
    {
        var path = Path.Combine(_root, "request.json");
        File.WriteAllText(path, JsonSerializer.Serialize(new
        {
            Config = new
            {
                ClientPrivateKey = TunnelHelperTests.ClientKey,
                AssignedIp = "10.66.0.2/32",
                Dns = "10.66.0.1",
                ServerPublicKey = TunnelHelperTests.ServerKey,
                ServerEndpoint = "203.0.113.10:51820",
            },
            KillSwitchEnabled = killSwitch,
            SplitTunnelExclusions = splitTunnelExclusions,
        }));
        return path;
    }

    public string[] Log() =>
        File.Exists(Path.Combine(HostDir, "host.log")) ? File.ReadAllLines(Path.Combine(HostDir, "host.log")) : [];

    public JsonNode Host() => Read(Path.Combine(HostDir, "host.json"))!;

    public JsonNode? Result() => Read(ResultPath);

    /// <summary>A file of the helper's under /usr/share/NorvaDex; null when absent.</summary>
    public JsonNode? Data(string name) => Read(Path.Combine(DataDir, name));

    private static JsonNode? Read(string path) => File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path)) : null;

    private static string Metadata(string key) => typeof(TunnelHost).Assembly
        .GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == key).Value!;

    public void Dispose() => Directory.Delete(_root, recursive: true);
}
