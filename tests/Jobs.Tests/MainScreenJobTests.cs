using System.Text.RegularExpressions;

namespace Jobs.Tests;

[Collection("jobs")]
public class MainScreenJobTests(Backend backend)
{
    [Fact]
    public void A7_ThirdPartyProxy_PreflightsThroughTheSocks5StandIn_RunsTheProxyVpnService_Disconnects()
    {
        using var app = App.LoggedIn(backend, out _, trial: true);
        const string resiNet = "[0] \"ResiNet Residential (US)\" | \"ResiNet\" | \"SOCKS5\" | \"—\" | [Connect]";
        Assert.Contains(resiNet, app.Until(resiNet));

        var connected = app.Until("StatusLabel: \"Connected\"", "tap ThirdPartyProxyList 0");
        Assert.Contains("[0] \"ResiNet Residential (US)\" | \"ResiNet\" | \"SOCKS5\" | \"—\" | [Disconnect]", connected);
        Assert.Contains("[1] \"DataHop Datacenter (EU)\" | \"DataHop\" | \"SOCKS5\" | \"—\" | [Connect] (disabled)", connected);
        Assert.Contains("[service] ThirdPartyProxyVpnService", app.Do("device"));
        var log = Path.Combine(app.StateDir, "com.norvadex.app", "cache", "tun2socks.log");
        Assert.Contains($"proxy socks5://{backend.Host}:", File.ReadAllText(log));
        Assert.Contains("proxy session open", File.ReadAllText(log));

        var off = app.Until("StatusLabel: \"Not connected\"", "tap ThirdPartyProxyList 0");
        Assert.Contains("[1] \"DataHop Datacenter (EU)\" | \"DataHop\" | \"SOCKS5\" | \"—\" | [Connect]\n", off.ReplaceLineEndings("\n"));
        Assert.DoesNotContain("ThirdPartyProxyVpnService", app.Do("device"));
        Assert.EndsWith("stopped", File.ReadAllText(log).TrimEnd());
    }

    [Fact]
    public void A8_SpeedTest_LeakCheck_Diagnostics_OfferTheFixThatReconnects()
    {
        using var app = App.LoggedIn(backend, out _, trial: true);
        Assert.Contains("StatusLabel: \"Connected\"", app.Until("StatusLabel: \"Connected\"", "tap ServersList 0"));

        Assert.Matches(@"SpeedTestResultLabel: ""↓ [\d.]+ Mbps · ↑ [\d.]+ Mbps""", app.Until(" Mbps", "tap SpeedTestButton"));
        // No tunnel carries traffic on this machine, so the stand-in sees loopback, not the server's address.
        Assert.Contains("LeakTestResultLabel: \"⚠ Exiting via 127.0.0.1, expected 127.0.0.", app.Until("Exiting via", "tap LeakTestButton"));

        // Ad blocking is on (the stats poll shows its counters), and no DNS here answers doubleclick.net
        // with 0.0.0.0: a failure a reconnect may fix.
        app.Until("DetailAdsBlockedLabel");
        var report = app.Until("DiagnosticsResultLabel: \"Some checks failed - see report.\"", "tap DiagnosticsButton");
        Assert.Contains("✓ VPN tunnel: The tunnel is passing traffic to the server.", report);
        Assert.Contains("✗ Ad/tracker blocking:", report);
        Assert.Contains("[Try to fix / Dismiss]", report);
        // The fix reconnects: a new connection, whose clock starts again.
        var fixedUp = app.Until("StatusLabel: \"Connected\"", "answer Try to fix");
        Assert.True(Duration(fixedUp) < Duration(report), fixedUp);
    }

    private static TimeSpan Duration(string screen) => TimeSpan.Parse(Regex.Match(screen, "DetailDurationLabel: \"([^\"]+)\"").Groups[1].Value);

    [Fact]
    public void A9_UpgradeAndTopUp_OpenTheUnpaidCheckout_PlanStaysFree()
    {
        using var app = App.LoggedIn(backend, out _);
        app.Do("tap UpgradeButton");
        var checkout = app.Until("== CheckoutPage", "answer Plus");
        Assert.Contains($"CheckoutWebView: <web {backend.Url}/checkout/", checkout);
        var back = app.Do("tap DoneButton");
        Assert.Contains("PlanLabel: \"Free\"", back);
        Assert.Contains("UpgradeButton: [Upgrade]", back);

        app.Do("tap UpgradeButton", "answer Pay per use (full speed, no throttle)", "answer Custom amount");
        Assert.Contains("Enter an amount between $2 and $200.", app.Do("answer 1"));
        app.Do("answer OK", "tap UpgradeButton", "answer Pay per use (full speed, no throttle)");
        Assert.Contains($"UrlLabel: \"{backend.Url}/checkout/", app.Until("UrlLabel", "answer $25"));
        back = app.Do("back");
        Assert.Contains("PlanLabel: \"Free\"", back);
        Assert.DoesNotContain("BalanceLabel", back);
    }

    [Fact]
    public void A19_Ads_OwnerTurnsThemOn_FreeUserSeesHouseAdsAndTheConnectGate()
    {
        // A backend of its own: the ads flag would gate every other test's connect. The owner's flags
        // tab is driven by A18; here the flag is set beside the app.
        using var ads = new Backend();
        ads.Api(HttpMethod.Post, "admin/flags/ads", ads.OwnerToken, new { enabled = true });

        using var app = App.LoggedIn(ads, out _);
        // The stand-in ad network fills nothing, so each of the three slots shows the server's house ad.
        var houseAd = $"<web {ads.Url}/house-ad>";
        Assert.Equal(3, app.Until(s => s.Split(houseAd).Length - 1 == 3).Split(houseAd).Length - 1);

        var gate = app.Until("== ConnectAdGatePage", $"tap ServersList {app.Row("Frankfurt 1")} Connect");
        Assert.Contains("ContinueButton: [Continue] (disabled)", gate);
        Assert.Contains("ContinueButton: [Continue]\n", app.Until("ContinueButton: [Continue]\n").ReplaceLineEndings("\n"));
        Assert.Contains("StatusLabel: \"Connected\"", app.Until("StatusLabel: \"Connected\"", "tap ContinueButton"));
    }
}
