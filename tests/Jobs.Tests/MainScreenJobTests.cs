namespace Jobs.Tests;

[Collection("jobs")]
public class MainScreenJobTests(Backend backend)
{
    // Third-party proxies, ad blocking and the HighSpeed servers come with paid access: a trial gives it.
    private static App TrialUser(Backend backend)
    {
        var app = new App(backend);
        app.Do("tap GoToSignupButton", "type FirstNameEntry Tess", "type LastNameEntry Trial", $"type EmailEntry {backend.NewEmail()}",
            $"type PasswordEntry {App.Password}", "toggle StartFreeTrialCheckBox on", "toggle AcceptTermsCheckBox on", "tap SignupButton");
        Assert.Contains("PlanLabel: \"Free Trial\"", app.Screen);
        return app;
    }

    // Long work (a speed test) runs past the host's quiet wait: look again until the text shows.
    private static string Until(App app, string text, int seconds = 40)
    {
        for (var i = 0; i < seconds && !app.Screen.Contains(text); i++) app.Do("wait 1");
        return app.Screen;
    }

    [Fact]
    public void A7_ThirdPartyProxy_PreflightsThroughTheSocks5StandIn_RunsTheProxyVpnService_Disconnects()
    {
        using var app = TrialUser(backend);
        Assert.Contains("[0] \"ResiNet Residential (US)\" | \"ResiNet\" | \"SOCKS5\" | \"—\" | [Connect]", app.Screen);

        var connected = app.Do("tap ThirdPartyProxyList 0");
        Assert.Contains("StatusLabel: \"Connected\"", connected);
        Assert.Contains("[0] \"ResiNet Residential (US)\" | \"ResiNet\" | \"SOCKS5\" | \"—\" | [Disconnect]", connected);
        Assert.Contains("[1] \"DataHop Datacenter (EU)\" | \"DataHop\" | \"SOCKS5\" | \"—\" | [Connect] (disabled)", connected);
        Assert.Contains("[service] ThirdPartyProxyVpnService", app.Do("device"));
        var log = Path.Combine(app.StateDir, "com.norvadex.app", "cache", "tun2socks.log");
        Assert.Contains($"proxy socks5://{backend.Host}:", File.ReadAllText(log));
        Assert.Contains("proxy session open", File.ReadAllText(log));

        var off = app.Do("tap ThirdPartyProxyList 0");
        Assert.Contains("StatusLabel: \"Not connected\"", off);
        Assert.Contains("[1] \"DataHop Datacenter (EU)\" | \"DataHop\" | \"SOCKS5\" | \"—\" | [Connect]\n", off.ReplaceLineEndings("\n"));
        Assert.DoesNotContain("ThirdPartyProxyVpnService", app.Do("device"));
        Assert.EndsWith("stopped", File.ReadAllText(log).TrimEnd());
    }

    [Fact]
    public void A8_SpeedTest_LeakCheck_Diagnostics_OfferTheFixThatReconnects()
    {
        using var app = TrialUser(backend);
        Assert.Contains("StatusLabel: \"Connected\"", app.Do("tap ServersList 0"));

        app.Do("tap SpeedTestButton");
        Assert.Matches(@"SpeedTestResultLabel: ""↓ [\d.]+ Mbps · ↑ [\d.]+ Mbps""", Until(app, " Mbps"));
        // No tunnel carries traffic on this machine, so the stand-in sees loopback, not the server's address.
        Assert.Contains("LeakTestResultLabel: \"⚠ Exiting via 127.0.0.1, expected 127.0.0.", app.Do("tap LeakTestButton"));

        // Ad blocking is on, and no DNS here answers doubleclick.net with 0.0.0.0: a failure a reconnect may fix.
        Until(app, "DetailAdsBlockedLabel", 20);
        var report = app.Do("tap DiagnosticsButton");
        Assert.Contains("DiagnosticsResultLabel: \"Some checks failed - see report.\"", report);
        Assert.Contains("✓ VPN tunnel: The tunnel is passing traffic to the server.", report);
        Assert.Contains("✗ Ad/tracker blocking:", report);
        Assert.Contains("[Try to fix / Dismiss]", report);
        var fixedUp = app.Do("answer Try to fix");
        Assert.Contains("StatusLabel: \"Connected\"", fixedUp);
        Assert.Contains("DetailDurationLabel: \"00:00:0", fixedUp);
    }

    [Fact]
    public void A9_UpgradeAndTopUp_OpenTheUnpaidCheckout_PlanStaysFree()
    {
        using var app = App.LoggedIn(backend, out _);
        app.Do("tap UpgradeButton");
        var checkout = app.Do("answer Plus");
        Assert.Contains("== CheckoutPage", checkout);
        Assert.Contains($"CheckoutWebView: <web {backend.Url}/checkout/", checkout);
        var back = app.Do("tap DoneButton");
        Assert.Contains("PlanLabel: \"Free\"", back);
        Assert.Contains("UpgradeButton: [Upgrade]", back);

        app.Do("tap UpgradeButton", "answer Pay per use (full speed, no throttle)", "answer Custom amount");
        Assert.Contains("Enter an amount between $2 and $200.", app.Do("answer 1"));
        app.Do("answer OK", "tap UpgradeButton", "answer Pay per use (full speed, no throttle)");
        Assert.Contains($"UrlLabel: \"{backend.Url}/checkout/", app.Do("answer $25"));
        back = app.Do("back");
        Assert.Contains("PlanLabel: \"Free\"", back);
        Assert.DoesNotContain("BalanceLabel", back);
    }

    [Fact]
    public void A19_Ads_OwnerTurnsThemOn_FreeUserSeesHouseAdsAndTheConnectGate()
    {
        // A backend of its own: the ads flag would gate every other test's connect.
        using var ads = new Backend();
        using (var owner = new App(ads))
        {
            owner.Do($"type EmailEntry {Backend.OwnerEmail}", $"type PasswordEntry {Backend.OwnerPassword}", "tap AgreeButton",
                "tap Menu", "answer Admin", "tap SettingsTabButton");
            Assert.Contains("[2] \"Ads\"", owner.Screen);
            Assert.Contains("<switch on>", owner.Do("toggle FlagsList 2 on").Split('\n').Single(l => l.Contains("[2] \"Ads\"")));
        }

        using var app = App.LoggedIn(ads, out _);
        // The stand-in ad network fills nothing, so each of the three slots shows the server's house ad.
        Assert.Equal(3, app.Screen.Split($"<web {ads.Url}/house-ad>").Length - 1);

        var gate = app.Do("tap ServersList 0");
        Assert.Contains("== ConnectAdGatePage", gate);
        Assert.Contains("ContinueButton: [Continue] (disabled)", gate);
        Assert.Contains("ContinueButton: [Continue]\n", app.Do("wait 6").ReplaceLineEndings("\n"));
        Assert.Contains("StatusLabel: \"Connected\"", app.Do("tap ContinueButton"));
    }
}
