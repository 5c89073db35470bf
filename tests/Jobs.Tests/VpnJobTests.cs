/*
 * Each test logs in through App, sends UI and device commands as plain strings, and asserts on the
 * screen or device text that Until and Do return. Until is given either a text or a predicate to
 * wait for and returns the matching dump, while Do returns what follows its commands. Between
 * steps, backend.Api calls and Subscribe change the account on the server so the app can be seen
 * picking those changes up.
 */
using System.Text.RegularExpressions;

namespace Jobs.Tests;

/// <summary>
/// Sharing the "jobs" collection keeps xUnit from running these tests in parallel with the others
/// in it, and they all receive the same Backend instance.
/// </summary>
[Collection("jobs")]
public class VpnJobTests(Backend backend)
{
    [Fact]
    public void A5_MainScreen_ServersPlanFooter_RefreshAndSupportBadgeShowWhatTheOwnerChanged()
    {
        using var app = App.LoggedIn(backend, out var email);
        // Waiting for a ping cell followed by a button means the server rows have rendered before
        // any of them is matched.
        var screen = app.Until("ms\" | [");
        // Ping may still read as the ellipsis, so both forms are accepted; on the free plan this
        // row is locked while Amsterdam 1 below can be connected.
        Assert.Matches(@"""New York 1"" \| ""Online"" \| ""Low · 0%"" \| ""Ping: (\d+ms|…)"" \| \[Locked\] \(disabled\)", screen);
        Assert.Matches(@"""Amsterdam 1"" \| ""Online · P2P-friendly"" \| ""Low · 0%"" \| ""Ping: (\d+ms|…)"" \| \[Connect\]", screen);
        Assert.Contains("PlanLabel: \"Free\"", screen);
        Assert.Contains("UpgradeButton: [Upgrade]", screen);
        Assert.Contains("VersionFooterLabel: \"NorvaDex v1.0.0 · Updated ", screen);
        // No reply exists yet, so the support badge must be absent before the owner acts.
        Assert.DoesNotContain("SupportBadgeDot", screen);

        // The owner subscribes the user and answers the user's ticket.
        var ticket = (string)backend.Api(HttpMethod.Post, "tickets", app.Token, new { subject = "Slow", message = "Help" })["id"]!;
        // The ticket is opened with the user's own token before the subscription, so both changes
        // are made to the same account.
        backend.Subscribe(email);
        var owner = backend.OwnerToken;
        backend.Api(HttpMethod.Post, $"tickets/{ticket}/reply", owner, new { message = "Try another server" });
        backend.Api(HttpMethod.Post, $"tickets/{ticket}/mark-read", owner);

        // Only the Refresh tap makes the app reload the account, so the plan label turning to
        // Subscribed proves that it fetched again.
        screen = app.Until("PlanLabel: \"Subscribed\"", "tap Refresh");
        Assert.Contains("RenewalInfoLabel: \"Renews ", screen);
        // Once subscribed, the row that was locked offers Connect.
        Assert.Matches(@"""New York 1"" \|[^\n]*\[Connect\]", screen);
        // The badge is looked for on the screen reached after opening Support and going back.
        Assert.Contains("SupportBadgeDot", app.Until("SupportBadgeDot", "tap Support", "back"));
    }

    [Fact]
    public void A6_Connect_HandsSplitTunnelExcludedAppsAndObfuscationToTheTunnel_StatsBlocks_ReconnectOnNetworkChange_Disconnect_Fastest()
    {
        // Auto-connect on launch is driven by A12, which relaunches with the settings it stored.
        using var app = App.LoggedIn(backend, out _, trial: true);
        // Settings are changed before the first connection so that the tunnel is built with them.
        app.Until("[Choose apps]", "tap Settings");
        app.Do("type SplitTunnelEntry 10.0.0.0/8", "tap Save", "toggle ObfuscatedModeSwitch on");
        app.Until("[0] \"Chrome\"", "tap Choose_apps");
        app.Do("toggle AppsList 0 on", "back", "back");
        // Row resolves the list index of the named server, so the tap does not depend on the order
        // of the list.
        var screen = app.Until("StatusLabel: \"Connected\"", $"tap ServersList {app.Row("Tokyo 1")} Connect");
        Assert.Contains("DetailServerLabel: \"Tokyo 1\"", screen);
        Assert.Contains("DetailIpLabel: \"10.8.0.", screen);
        Assert.Contains("DetailTierLabel: \"High Speed\"", screen);
        var tunnel = app.Do("device");
        Assert.Contains("ExcludedApplications = com.android.chrome", tunnel);
        Assert.Contains("AllowedIPs = 128.0.0.0/1, 64.0.0.0/2, 32.0.0.0/3, 16.0.0.0/4, 0.0.0.0/5, 12.0.0.0/6, 8.0.0.0/7, 11.0.0.0/8\n", tunnel.ReplaceLineEndings("\n"));
        // Obfuscated: the tunnel's endpoint is the local relay to the stand-in's TLS endpoint.
        var relay = Regex.Match(tunnel, @"Endpoint = 127\.0\.0\.1:\d+").Value;
        Assert.NotEmpty(relay);

        // A blocklisted name the phone looks up reaches the gateway, which records the block.
        using (var http = new HttpClient())
        using (var request = new HttpRequestMessage(HttpMethod.Get, $"http://{backend.Host}:8790/"))
        {
            // The request goes to port 8790 on the backend host with the blocklisted name as its
            // Host header; only the resulting log entry matters, not the response.
            request.Headers.Host = "ads.doubleclick.net";
            http.Send(request);
        }
        screen = app.Until("ads.doubleclick.net  (ad)");
        Assert.Contains("DetailAdsBlockedLabel: \"1\"", screen);

        // The stats poll that showed it runs 15 s into the connection, past the settling window: a new
        // network restarts the tunnel through a new relay.
        Assert.Contains("[tunnel norvadex]", app.Until(s => s.Contains("[tunnel") && !s.Contains(relay), "network Cafe", "device"));
        // The previous wait ended on a tunnel line without the old relay endpoint; this one waits
        // for the status to settle back at Connected.
        Assert.Contains("StatusLabel: \"Connected\"", app.Until("StatusLabel: \"Connected\""));

        Assert.Contains("StatusLabel: \"Not connected\"", app.Until("StatusLabel: \"Not connected\"", $"tap ServersList {app.Row("Tokyo 1")} Disconnect"));
        // After disconnecting, the device must list no tunnel at all.
        Assert.DoesNotContain("[tunnel", app.Do("device"));
        Assert.Contains("StatusLabel: \"Connected\"", app.Until("StatusLabel: \"Connected\"", "tap FastestButton"));
    }

    [Fact]
    public void A20_Boot_StartsTheUnsafeNetworkWatchdog_OnlyWhileThatSettingIsOn()
    {
        using var app = App.LoggedIn(backend, out _);
        // Alerts are on by default, so a reboot starts the watchdog service.
        Assert.Contains("[service] UnsafeNetworkWatchdogService", app.Do("reboot", "device"));
        app.Until("[Choose apps]", "tap Settings");
        app.Do("toggle UnsafeNetworkAlertsSwitch off");
        // With the alerts switched off, the same reboot leaves the service stopped.
        Assert.DoesNotContain("UnsafeNetworkWatchdogService", app.Do("reboot", "device"));
    }

    [Fact]
    public void UnsafeNetworkWatchdog_AlertsOnOpenWepAndWpaWifi_NotOnWpa2OrATrustedOne_TheAlertConnects()
    {
        using var app = App.LoggedIn(backend, out _);
        // Office is added as a trusted network first, then the wait for the service ensures that
        // the watchdog is running before any network changes.
        app.Until("[service] UnsafeNetworkWatchdogService", "tap Settings", "tap Manage", "type ManualSsidEntry Office", "tap Add", "back", "back", "device");
        // Waiting for Legacy, the last network joined, gives all five joins time to show up.
        var device = app.Until("\"Legacy\"", "network Home wpa2", "network Office open", "network Cafe open", "network Old wep", "network Legacy wpa", "device");
        // Each alert line carries notification id 2002 and the network name in quotes, which is
        // captured here.
        var alerts = Regex.Matches(device, @"\[notification 2002\] [^\n]*""(\w+)""").Select(m => m.Groups[1].Value);
        // Distinct and Order allow a network to alert more than once and in any order; Home is
        // WPA2 and Office is trusted, so neither one appears.
        Assert.Equal(["Cafe", "Legacy", "Old"], alerts.Distinct().Order());
        // Tapping the alert notification starts a connection.
        Assert.Contains("StatusLabel: \"Connected\"", app.Until("StatusLabel: \"Connected\"", "notification 2002"));
    }
}
