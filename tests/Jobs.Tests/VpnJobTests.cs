using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Jobs.Tests;

[Collection("jobs")]
public class VpnJobTests(Backend backend)
{
    [Fact]
    public void A5_MainScreen_ServersPlanFooter_RefreshAndSupportBadgeShowWhatTheOwnerChanged()
    {
        using var app = App.LoggedIn(backend, out var email);
        var screen = app.Until("ms\" | [");
        Assert.Matches(@"""New York 1"" \| ""Online"" \| ""Low · 0%"" \| ""Ping: (\d+ms|…)"" \| \[Locked\] \(disabled\)", screen);
        Assert.Matches(@"""Amsterdam 1"" \| ""Online · P2P-friendly"" \| ""Low · 0%"" \| ""Ping: (\d+ms|…)"" \| \[Connect\]", screen);
        Assert.Contains("PlanLabel: \"Free\"", screen);
        Assert.Contains("UpgradeButton: [Upgrade]", screen);
        Assert.Contains("VersionFooterLabel: \"NorvaDex v1.0.0 · Updated ", screen);
        Assert.DoesNotContain("SupportBadgeDot", screen);

        // The owner subscribes the user and answers the user's ticket.
        var ticket = (string)backend.Api(HttpMethod.Post, "tickets", app.Token, new { subject = "Slow", message = "Help" })["id"]!;
        var owner = (string)backend.Api(HttpMethod.Post, "auth/login", null, new { email = Backend.OwnerEmail, password = Backend.OwnerPassword })["token"]!;
        var user = backend.Api(HttpMethod.Get, "admin/users", owner).AsArray().Single(u => (string)u!["email"]! == email)!;
        backend.Api(HttpMethod.Post, $"admin/users/{user["id"]}/tier", owner, new { tier = "Subscribed" });
        backend.Api(HttpMethod.Post, $"tickets/{ticket}/reply", owner, new { message = "Try another server" });
        backend.Api(HttpMethod.Post, $"tickets/{ticket}/mark-read", owner);

        screen = app.Do("tap Refresh");
        Assert.Contains("PlanLabel: \"Subscribed\"", screen);
        Assert.Contains("RenewalInfoLabel: \"Renews ", screen);
        Assert.Matches(@"""New York 1"" \|[^\n]*\[Connect\]", screen);
        Assert.Contains("SupportBadgeDot", app.Do("tap Support", "back"));
    }

    [Fact]
    public void A6_Connect_HandsSplitTunnelExcludedAppsAndObfuscationToTheTunnel_StatsBlocks_ReconnectOnNetworkChange_Disconnect_Fastest_AutoConnect()
    {
        string state;
        using (var app = TrialUser())
        {
            state = app.StateDir;
            app.Do("tap Settings", "type SplitTunnelEntry 10.0.0.0/8", "tap Save", "toggle ObfuscatedModeSwitch on",
                "toggle AutoConnectSwitch on", "tap Choose_apps", "toggle AppsList 0 on", "back", "back");
            var screen = app.Do($"tap ServersList {Row(app.Screen, "Tokyo 1")} Connect");
            Assert.Contains("StatusLabel: \"Connected\"", screen);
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
                request.Headers.Host = "ads.doubleclick.net";
                http.Send(request);
            }
            screen = app.Until("ads.doubleclick.net  (ad)", "wait 14");
            Assert.Contains("DetailAdsBlockedLabel: \"1\"", screen);

            // Past the settling window, a new network restarts the tunnel through a new relay.
            Assert.Contains("StatusLabel: \"Connected\"", app.Until("StatusLabel: \"Connected\"", "network Cafe"));
            Assert.DoesNotContain(relay, app.Do("device"));

            screen = app.Do($"tap ServersList {Row(app.Do("show"), "Tokyo 1")} Disconnect");
            Assert.Contains("StatusLabel: \"Not connected\"", screen);
            Assert.DoesNotContain("[tunnel", app.Do("device"));
            Assert.Contains("StatusLabel: \"Connected\"", app.Do("tap FastestButton"));
        }

        // Auto-connect on launch goes back to the last server.
        using var again = new App(backend, state);
        Assert.Contains("StatusLabel: \"Connected\"", again.Until("StatusLabel: \"Connected\""));
        Assert.Contains("[tunnel norvadex]", again.Do("device"));
    }

    [Fact]
    public void A20_Boot_StartsTheUnsafeNetworkWatchdog_OnlyWhileThatSettingIsOn()
    {
        using var app = App.LoggedIn(backend, out _);
        Assert.Contains("[service] UnsafeNetworkWatchdogService", app.Do("reboot", "device"));
        app.Do("tap Settings", "toggle UnsafeNetworkAlertsSwitch off");
        Assert.DoesNotContain("UnsafeNetworkWatchdogService", app.Do("reboot", "device"));
    }

    [Fact]
    public void UnsafeNetworkWatchdog_AlertsOnOpenWepAndWpaWifi_NotOnWpa2OrATrustedOne_TheAlertConnects()
    {
        using var app = App.LoggedIn(backend, out _);
        app.Do("tap Settings", "tap Manage", "type ManualSsidEntry Office", "tap Add", "back", "back");
        app.Do("network Home wpa2", "network Office open", "network Cafe open", "network Old wep", "network Legacy wpa");
        Assert.True(SpinWait.SpinUntil(() => app.Do("device").Contains("\"Legacy\""), 60_000));
        var alerts = Regex.Matches(app.Screen, @"\[notification 2002\] [^\n]*""(\w+)""").Select(m => m.Groups[1].Value);
        Assert.Equal(["Cafe", "Legacy", "Old"], alerts.Distinct().Order());
        Assert.Contains("StatusLabel: \"Connected\"", app.Until("StatusLabel: \"Connected\"", "notification 2002"));
    }

    // A trial gives the HighSpeed servers and ad blocking.
    private App TrialUser()
    {
        var app = new App(backend);
        app.Do("tap GoToSignupButton", "type FirstNameEntry Tess", "type LastNameEntry Trial", $"type EmailEntry {backend.NewEmail()}",
            $"type PasswordEntry {App.Password}", "toggle StartFreeTrialCheckBox on", "toggle AcceptTermsCheckBox on");
        Assert.Contains("PlanLabel: \"Free Trial\"", app.Until("PlanLabel", "tap SignupButton"));
        return app;
    }

    private static string Row(string screen, string text) => Regex.Match(screen, $@"\[(\d+)\] ""{Regex.Escape(text)}""").Groups[1].Value;
}
