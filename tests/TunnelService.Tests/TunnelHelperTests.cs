/*
 * Runs the built tunnel helper once per test through TunnelHost and checks three things: the
 * command log it writes, the host.json state (adapters, routes, firewall rules), and the JSON
 * files it leaves under its data directory and at the result path. Connect, disconnect and
 * run-queued are covered, including teardown from persisted state, failure partway through, and
 * bad arguments. On this host connect exits with code 1 after its work, so tests judge success by
 * the Ok flag in the result file, not by the exit code.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace TunnelService.Tests;

public class TunnelHelperTests
{
    /// <summary>
    /// Both keys go into every connect request; the log shows them as hex, so assertions compare
    /// against Hex of these values.
    /// </summary>
    internal const string ClientKey = "od62zYlYmOnC4js1D+5HK5oNy7YaYsKsM5Ak/GEqNc8=";
    internal const string ServerKey = "v3jKhsyDUy0q3doLC9AyC2dwgBtRw2oHf2G9eO15Otw=";
    /// <summary>
    /// This is the exact line logged whenever the kill-switch rule group is removed; disconnect and
    /// a failed connect both emit it.
    /// </summary>
    private const string RemoveKillSwitch = "powershell.exe: Remove-NetFirewallRule -Group 'NorvaDex-KillSwitch' -ErrorAction SilentlyContinue";

    /// <summary>
    /// Decodes the base64 key and prints its bytes as lowercase hex, the form in which the log
    /// prints keys.
    /// </summary>
    private static string Hex(string base64) => Convert.ToHexStringLower(Convert.FromBase64String(base64));

    private static void AssertResult(JsonNode? result, bool ok)
    {
        Assert.NotNull(result);
        Assert.Equal(ok, (bool)result["Ok"]!);
    }

    private static string[] Strings(JsonNode? array) => array!.AsArray().Select(n => (string)n!).ToArray();

    /// <summary>
    /// Names of the adapters whose Ipv6Enabled flag is currently true in host.json.
    /// </summary>
    private static string[] Ipv6Enabled(TunnelHost host) =>
        host.Host()["Adapters"]!.AsArray().Where(a => (bool)a!["Ipv6Enabled"]!).Select(a => (string)a!["Name"]!).ToArray();

    [Fact]
    public void T1_Connect_ConfiguresTunnelRoutesDnsKillSwitchAndPersistsState()
    {
        using var host = new TunnelHost();
        // One split-tunnel exclusion with the kill switch on exercises routes, firewall rules and
        // the IPv6 changes in a single run.
        var run = host.Run("connect", host.Request(killSwitch: true, "192.168.50.0/24"), host.ResultPath);

        // Host limit (README): the named disconnect event is Windows-only, so connect ends after its work.
        Assert.Equal(1, run.Code);
        // The result file is written before the helper reaches the wait it can't perform here, so
        // it still reports Ok.
        Assert.Contains("PlatformNotSupportedException", run.Error);
        AssertResult(host.Result(), ok: true);

        var log = host.Log();
        Assert.Contains(log, l => l.StartsWith("wireguard.dll: WireGuardSetConfiguration NorvaDex 240 bytes: "));
        // The endpoint and the keepalive of 25 in the peer line come from the request's
        // ServerEndpoint and the helper itself.
        Assert.Contains($"wireguard.dll:   interface flags 0xa listen-port 0 private-key {Hex(ClientKey)} peers 1", log);
        Assert.Contains($"wireguard.dll:   peer flags 0x2d public-key {Hex(ServerKey)} keepalive 25 endpoint family 2 203.0.113.10:51820 allowed-ips 1", log);
        Assert.Contains("wireguard.dll:   allowed-ip family 2 0.0.0.0/0", log);
        Assert.Contains("wireguard.dll: WireGuardSetAdapterState NorvaDex Up", log);
        Assert.Contains("netsh: interface ip set address name=NorvaDex static 10.66.0.2 255.255.255.255", log);
        Assert.Contains("netsh: interface ip set dns name=NorvaDex static 10.66.0.1", log);
        // The tunnel's interface index is only known after the LUID conversion at run time, so it
        // is read back from the log and put into the expected routes.
        var tunnelIndex = log.Select(l => Regex.Match(l, @"^iphlpapi\.dll: ConvertInterfaceLuidToIndex 0x\w+ -> (\d+)$"))
            .Single(m => m.Success).Groups[1].Value;
        Assert.Equal(
            [
                "route: add 203.0.113.10 mask 255.255.255.255 192.168.1.1 metric 5 if 12",
                $"route: add 0.0.0.0 mask 128.0.0.0 0.0.0.0 metric 1 if {tunnelIndex}",
                $"route: add 128.0.0.0 mask 128.0.0.0 0.0.0.0 metric 1 if {tunnelIndex}",
                "route: add 192.168.50.0 mask 255.255.255.0 192.168.1.1 metric 5 if 12",
            ],
            log.Where(l => l.StartsWith("route:")));

        var rules = host.Host()["FirewallRules"]!.AsArray();
        // The Allow rule must precede the Block rule, and the first rule applies to the tunnel
        // adapter.
        Assert.Equal(["Allow", "Block"], rules.Select(r => (string)r!["Action"]!));
        Assert.Equal("NorvaDex", (string)rules[0]!["InterfaceAlias"]!);
        // Block rules win over allow rules, so the Block rule leaves out the tunnel and its server.
        Assert.Equal(["Ethernet", "Bob's Wi-Fi", "Bluetooth"], Strings(rules[1]!["InterfaceAlias"]));
        Assert.Equal("0.0.0.0-203.0.113.9,203.0.113.11-255.255.255.255", (string)rules[1]!["RemoteAddress"]!);
        // IPv6 is off on every adapter while connected.
        Assert.Equal([], Ipv6Enabled(host));

        var state = host.Data("active-tunnel.json")!;
        Assert.Equal("203.0.113.10", (string)state["ServerIp"]!);
        // Only the adapters that had IPv6 on are recorded, so disconnect re-enables those and
        // leaves the third adapter as it was.
        Assert.Equal(["Ethernet", "Bob's Wi-Fi"], Strings(state["Ipv6DisabledAdapters"]));
        Assert.Equal(["192.168.50.0/24"], Strings(state["SplitTunnelExclusions"]));
        Assert.True((bool)state["KillSwitchEnabled"]!);
    }

    [Fact]
    public void T2_Disconnect_TearsDownByPersistedStateAndClearsIt()
    {
        using var host = new TunnelHost();
        // The route table is snapshotted before connect so that disconnect can be checked to
        // restore it exactly.
        var routesBefore = host.Host()["Routes"]!.ToJsonString();
        host.Run("connect", host.Request(killSwitch: true, "192.168.50.0/24"), host.ResultPath);
        // Counting the connect lines lets the assertion below compare only what disconnect logged.
        var connectLines = host.Log().Length;

        var run = host.Run("disconnect", host.ResultPath);

        Assert.Equal(0, run.Code);
        AssertResult(host.Result(), ok: true);
        // Teardown runs in this order: open the adapter, remove the kill switch, delete the
        // exclusion route, then the server route, close the adapter, and re-enable IPv6. The quote
        // in an adapter name is doubled inside PowerShell's single quotes.
        Assert.Equal(
            [
                "wireguard.dll: WireGuardOpenAdapter NorvaDex -> ifIndex 50",
                RemoveKillSwitch,
                "route: delete 192.168.50.0 mask 255.255.255.0",
                "route: delete 203.0.113.10",
                "wireguard.dll: WireGuardCloseAdapter NorvaDex -> removed",
                "powershell.exe: Enable-NetAdapterBinding -Name 'Ethernet' -ComponentID ms_tcpip6",
                "powershell.exe: Enable-NetAdapterBinding -Name 'Bob''s Wi-Fi' -ComponentID ms_tcpip6",
            ],
            host.Log()[connectLines..]);
        // A cleared state file means that a second disconnect has nothing left to undo.
        Assert.Null(host.Data("active-tunnel.json"));
        Assert.Empty(host.Host()["FirewallRules"]!.AsArray());
        Assert.Equal(routesBefore, host.Host()["Routes"]!.ToJsonString());
        Assert.Equal(["Ethernet", "Bob's Wi-Fi"], Ipv6Enabled(host));
    }

    [Fact]
    public void Disconnect_OfAnOlderStateOrAGoneAdapter_StillTearsDown()
    {
        // Each case gets a fresh host, so the two cases share no state.
        foreach (var olderState in new[] { true, false })
        {
            using var host = new TunnelHost();
            var routesBefore = host.Host()["Routes"]!.ToJsonString();
            host.Run("connect", host.Request(killSwitch: true, "192.168.50.0/24"), host.ResultPath);
            if (olderState)
            {
                // A state file from before the process id was kept.
                var state = host.Data("active-tunnel.json")!.AsObject();
                state.Remove("ProcessId");
                // The state is written back without ProcessId, the form read by disconnect in this
                // case.
                File.WriteAllText(Path.Combine(host.DataDir, "active-tunnel.json"), state.ToJsonString());
            }
            else
            {
                // The adapter is gone, as after a service restart.
                File.Delete(Path.Combine(host.HostDir, "wireguard-adapters"));
            }

            host.Run("disconnect", host.ResultPath);

            AssertResult(host.Result(), ok: true);
            Assert.Empty(host.Host()["FirewallRules"]!.AsArray());
            // In both cases the routes, firewall rules and IPv6 settings must return to how they
            // were before connect.
            Assert.Equal(routesBefore, host.Host()["Routes"]!.ToJsonString());
            Assert.Equal(["Ethernet", "Bob's Wi-Fi"], Ipv6Enabled(host));
        }
    }

    [Fact]
    public void T3_RunQueued_RunsTheQueuedConnectAndWritesStarted()
    {
        using var host = new TunnelHost();
        // The queued command holds the same argument list that a direct connect would take, plus
        // an id that must be echoed back.
        var command = new JsonObject
        {
            ["CorrelationId"] = "job-7",
            ["Args"] = new JsonArray("connect", host.Request(killSwitch: false), host.ResultPath),
        };
        File.WriteAllText(Path.Combine(host.DataDir, "queued-command.json"), command.ToJsonString());

        // With no further arguments, run-queued reads queued-command.json from the data directory.
        var run = host.Run("run-queued");

        Assert.Equal(1, run.Code); // connect's host limit, as in T1
        AssertResult(host.Result(), ok: true);
        var started = host.Data("queued-started.json")!;
        Assert.Equal("job-7", (string)started["CorrelationId"]!);
        // The started file must name the same process that active-tunnel.json records.
        Assert.Equal((int)host.Data("active-tunnel.json")!["ProcessId"]!, (int)started["ProcessId"]!);
        Assert.Contains("wireguard.dll: WireGuardSetAdapterState NorvaDex Up", host.Log());
    }

    [Fact]
    public void T4_WrongArguments_PrintUsageAndExit2()
    {
        using var host = new TunnelHost();

        var none = host.Run();
        // connect without its result path counts as an invalid argument list.
        var missingResult = host.Run("connect", "request.json");

        Assert.Equal((2, true), (none.Code, none.Error.Contains("Usage: NorvaDexTunnelService.exe")));
        Assert.Equal((2, true), (missingResult.Code, missingResult.Error.Contains("Invalid arguments.")));
        // Neither bad call may run any host command.
        Assert.Empty(host.Log());
    }

    [Fact]
    public void SplitTunnelCidrs_BecomeNetworkAndMask_MalformedSkippedAndNeverRemoved()
    {
        using var host = new TunnelHost();
        host.Run("connect", host.Request(false, "0.0.0.0/0", "172.16.0.0/20", "203.0.113.7/32", "10.0.0.0/33", "not-a-cidr"), host.ResultPath);
        Assert.Equal(["0.0.0.0/0", "172.16.0.0/20", "203.0.113.7/32"], Strings(host.Data("active-tunnel.json")!["SplitTunnelExclusions"]));

        host.Run("disconnect", host.ResultPath);

        var log = host.Log();
        Assert.Contains("route: add 0.0.0.0 mask 0.0.0.0 192.168.1.1 metric 5 if 12", log);
        Assert.Contains("route: add 172.16.0.0 mask 255.255.240.0 192.168.1.1 metric 5 if 12", log);
        Assert.Contains("route: add 203.0.113.7 mask 255.255.255.255 192.168.1.1 metric 5 if 12", log);
        // Filtering on " mask " leaves out the server route, which is deleted without a mask, so
        // only the three kept exclusions remain.
        Assert.Equal(
            ["route: delete 0.0.0.0 mask 0.0.0.0", "route: delete 172.16.0.0 mask 255.255.240.0", "route: delete 203.0.113.7 mask 255.255.255.255"],
            log.Where(l => l.StartsWith("route: delete") && l.Contains(" mask ")));
        Assert.DoesNotContain(log, l => l.Contains("10.0.0.0") || l.Contains("not-a-cidr"));
    }

    [Fact]
    public void Connect_FailingMidway_UnwindsAndReportsTheError()
    {
        using var host = new TunnelHost();
        // The null entry fails after the first split route is in place.
        var run = host.Run("connect", host.Request(true, "192.168.50.0/24", null), host.ResultPath);

        // A failed connect still exits with 0; the failure is reported in the result's Ok flag and
        // Error.
        Assert.Equal(0, run.Code);
        var result = host.Result();
        AssertResult(result, ok: false);
        Assert.Contains("Object reference not set", (string)result!["Error"]!);
        var log = host.Log();
        Assert.Contains("route: delete 192.168.50.0 mask 255.255.255.0", log);
        // The kill-switch removal runs even though no rule was created, as the next assertion
        // shows.
        Assert.Contains(RemoveKillSwitch, log);
        Assert.DoesNotContain(log, l => l.Contains("New-NetFirewallRule"));
        Assert.Contains("wireguard.dll: WireGuardCloseAdapter NorvaDex -> removed", log);
        Assert.DoesNotContain(host.Host()["Routes"]!.AsArray(), r => (string)r!["Destination"]! == "192.168.50.0");
        Assert.Equal(["Ethernet", "Bob's Wi-Fi"], Ipv6Enabled(host));
        // After unwinding, no state file is left for a later disconnect to act on.
        Assert.Null(host.Data("active-tunnel.json"));
    }

    [Fact]
    public void Disconnect_WithoutPersistedState_StillAnswersOk()
    {
        using var host = new TunnelHost();

        var run = host.Run("disconnect", host.ResultPath);

        Assert.Equal(0, run.Code);
        AssertResult(host.Result(), ok: true);
        // With no state file, disconnect reports Ok without running any host command.
        Assert.Empty(host.Log());
    }

    [Fact]
    public void RunQueued_BadCommandFile_WritesNoStartedAndRunsNothing()
    {
        using var host = new TunnelHost();
        var commandPath = Path.Combine(host.DataDir, "queued-command.json");

        File.WriteAllText(commandPath, "{ not json");
        var unreadable = host.Run("run-queued");
        Assert.Equal(0, unreadable.Code);
        Assert.Contains("Couldn't read queued command", unreadable.Error);
        // Unparsable JSON yields no id to report, so no started file is written.
        Assert.Null(host.Data("queued-started.json"));

        File.WriteAllText(commandPath, """{"CorrelationId": "job-8", "Args": ["reboot"]}""");
        var invalid = host.Run("run-queued");
        Assert.Equal(0, invalid.Code);
        Assert.Contains("Invalid queued arguments.", invalid.Error);
        // The started file echoes the id even though the arguments are rejected, and nothing is
        // run afterwards.
        Assert.Equal("job-8", (string)host.Data("queued-started.json")!["CorrelationId"]!);
        Assert.Empty(host.Log());
    }
}
