using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Jobs.Tests;

[Collection("jobs")]
public class AdminJobTests(Backend backend)
{
    [Fact]
    public void A15_Support_NewTicketWithImage_SupportAnswers_ReadMarkClearsBadge_Reply()
    {
        using var app = App.LoggedIn(backend, out _);
        var shot = Path.Combine(app.StateDir, "shot.png");
        File.WriteAllBytes(shot, [0x89, (byte)'P', (byte)'N', (byte)'G', 1, 2, 3]);
        app.Do("tap Support", "tap NewTicketButton", "type SubjectEntry VPN drops", "type MessageEditor Every hour", $"file {shot}", "tap AttachButton");
        Assert.Contains("AttachedFileLabel: \"shot.png\"", app.Screen);
        Assert.Contains("[0] \"VPN drops\" | \"", app.Until("VPN drops\" |", "tap Submit"));

        // The support desk (staff, outside this app) answers and reads the ticket.
        var id = (string)backend.Api(HttpMethod.Get, "tickets/mine", app.Token)[0]!["id"]!;
        var staff = (string)backend.Api(HttpMethod.Post, "auth/login", null, new { email = Backend.OwnerEmail, password = Backend.OwnerPassword })["token"]!;
        backend.Api(HttpMethod.Post, $"tickets/{id}/reply", staff, new { message = "Try obfuscated mode" });
        backend.Api(HttpMethod.Post, $"tickets/{id}/mark-read", staff);

        Assert.Contains("Support (1)", app.Until("Support (1)", "back", "tap Menu"));
        var detail = app.Until("Try obfuscated mode", "answer Cancel", "tap Support", "tap TicketsList 0");
        Assert.Contains("\"You attached a screenshot\"", detail);
        Assert.Contains("\"Every hour\"", detail);
        var menu = app.Do("back", "back", "tap Menu");
        Assert.Contains("/ Support /", menu);
        Assert.DoesNotContain("Support (1)", menu);

        Assert.Contains("\"Works now\"\n", app.Until("\"Works now\"\n", "answer Cancel", "tap Support", "tap TicketsList 0", "type ReplyEditor Works now", "tap Send"));
        // The user's own reply leaves the ticket read on their side.
        Assert.DoesNotContain("Support (1)", app.Do("back", "back", "tap Menu"));
    }

    [Fact]
    public void A16_ConsoleProxy_OwnerTurnsFlagOn_PaidUserGeneratesSetsPasswordActivates()
    {
        using var app = App.LoggedIn(backend, out var email);
        Assert.Contains("UpsellFrame", app.Until("UpsellFrame", "tap Account", "tap Console_proxy"));
        using (var owner = Owner(backend))
        {
            owner.Until("Console proxy", "tap SettingsTabButton");
            owner.Do($"toggle FlagsList {Row(owner.Screen, "\"Console proxy\"")} on");
            Subscribe(owner, email);
        }

        app.Until("HostLabel", "back", "tap Console_proxy");
        Assert.Contains("UsernameLabel: \"np-", app.Screen);
        var generated = app.Until("PasswordWarningLabel", "tap GenerateButton");
        Assert.Matches("PasswordLabel: \"[A-Z0-9]{16}\"", generated);
        Assert.Contains("PasswordLabel: \"my-console-pass\"", app.Until("my-console-pass\"", "type CustomPasswordEntry my-console-pass", "tap Save"));
        Assert.Contains("WhitelistStatusLabel: \"Active for 127.0.0.1 until", app.Until("Active for", "tap ActivateButton"));
    }

    [Fact]
    public void A17_DeviceSecurity_ScreenLock_PrivacyLists_TheftAlerts_DeviceAdmin_Scan()
    {
        using var app = App.LoggedIn(backend, out var email);
        using (var owner = Owner(backend)) Subscribe(owner, email);

        var page = app.Until("ScreenLockStatusLabel", "tap Account", "tap Device_security");
        Assert.Contains("No screen lock is set", page);
        Assert.DoesNotContain("RealTimeProtectionSwitch", page);
        Assert.Contains("Location access: NorvaDex\nChrome\nTelegram", app.Do("tap LocationCountButton").ReplaceLineEndings("\n"));
        app.Do("answer OK", "tap FixScreenLockButton", "toggle SimRemovedSwitch on", "tap Activate_device_protection");
        Assert.Contains("[activity] android.app.action.ADD_DEVICE_ADMIN", app.Do("device"));
        Assert.Contains("[activity] android.settings.SECURITY_SETTINGS", app.Screen);

        // Back from the system's screens: admin active, the switch kept.
        var reopened = app.Until("FailedUnlockSwitch", "back", "tap Device_security");
        Assert.Contains("SimRemovedSwitch: <switch on>", reopened);
        app.Do("toggle FailedUnlockSwitch on", "tap Deactivate_device_protection", "answer Deactivate");
        Assert.Contains("[Activate device protection]", app.Screen);
        Assert.True(backend.Logged($"Theft alert for {email}: device_admin_disabled"));
        app.Do("toggle DeviceShutdownSwitch on", "reboot");
        Assert.True(backend.Logged($"Theft alert for {email}: device_shutdown"));

        Assert.Matches(@"ScanSummaryLabel: ""\d+ apps scanned, 1 worth a look\.""", app.Until("apps scanned", "tap ScanNowButton"));
    }

    [Fact]
    public void A17_TheftAlerts_SimUnlockAndAdminDisableAlertOnlyWhileOn_ShutdownWatchedAgainAfterRestart()
    {
        string state, email;
        using (var app = App.LoggedIn(backend, out email))
        {
            state = app.StateDir;
            using (var owner = Owner(backend)) Subscribe(owner, email);
            app.Until("ScreenLockStatusLabel", "tap Account", "tap Device_security", "tap Activate_device_protection");
            app.Until("FailedUnlockSwitch", "back", "tap Device_security");
            // Each device event once with its switch off, then once with it on: one alert each.
            app.Do("sim remove", "toggle SimRemovedSwitch on", "sim remove", "unlock fail", "toggle FailedUnlockSwitch on", "unlock fail",
                "admin disable", "toggle UninstallProtectionSwitch on", "admin disable", "toggle DeviceShutdownSwitch on");
            foreach (var reason in new[] { "sim_removed", "failed_unlock", "uninstall_attempt" })
            {
                Assert.True(backend.Logged($"Theft alert for {email}: {reason}"));
                Assert.Equal(1, backend.LoggedTimes($"Theft alert for {email}: {reason}"));
            }
        }

        // The app started again, as after the phone was switched on: the shutdown alert is watched from its start.
        using var again = new App(backend, state);
        again.Until("== ServersPage", "reboot");
        Assert.True(backend.Logged($"Theft alert for {email}: device_shutdown"));
    }

    [Fact]
    public void A18_Admin_OwnerManagesUsersOrdersBansPromosAndFlags()
    {
        var email = backend.NewEmail();
        var token = (string)backend.Api(HttpMethod.Post, "auth/signup", null,
            new { email, password = App.Password, firstName = "Ad", lastName = "Min", acceptedTerms = true })["token"]!;
        backend.Api(HttpMethod.Post, "subscriptions/dedicated-server/order", token, new { preferredLocation = "Oslo" });
        using var owner = Owner(backend);
        Assert.Contains("SettingsTabButton: [Settings]", owner.Screen);

        string User(params string[] answers) => Line(owner.Do([$"tap UsersList {Row(owner.Screen, email)}", .. answers.Select(a => $"answer {a}")]), email);
        Assert.Contains("\"Suspended\"", User("Suspend", "Abuse"));
        Assert.Contains("\"Active\"", User("Unsuspend"));
        Assert.Contains("\"Support · Free", User("Change role", "Support"));
        Assert.Contains("Support · Subscribed · $0.00", User("Change tier", "Subscribed"));
        Assert.Contains("$12.50", User("Adjust balance", "12.5", "Goodwill"));

        owner.Do("tap OrdersTabButton");
        string Order(params string[] commands) => Line(owner.Do([$"tap OrdersList {Row(owner.Screen, email)}", .. commands]), email);
        Assert.Contains("Counter-offer sent: Stockholm", Order("answer Counter-offer", "answer Stockholm", "answer Lower ping"));
        Order("answer Fulfill", "type NameEntry Oslo-1", "type RegionEntry Oslo", "type EndpointEntry 127.0.0.1:51820",
            "type PublicKeyEntry AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA=", "type AgentUrlEntry http://127.0.0.1:8787", "type AgentKeyEntry k1");
        Assert.Contains("Fulfilled · Oslo-1", owner.Until("Fulfilled", "tap SubmitButton"));
        Order("answer Edit");
        Assert.Contains("EndpointEntry: <entry \"127.0.0.1:51820\"", owner.Screen);
        Assert.Contains("Fulfilled · Oslo-2", owner.Until("Fulfilled · Oslo-2", "type NameEntry Oslo-2", "tap SubmitButton"));
        Assert.Equal("", Order("answer Revoke", "answer Revoke"));
        backend.Api(HttpMethod.Post, "subscriptions/dedicated-server/order", token, new { preferredLocation = "Oslo" });
        owner.Do("back");
        owner.Until("SettingsTabButton", "tap Menu", "answer Admin");
        owner.Do("tap OrdersTabButton");
        Assert.Equal("", Order("answer Cancel & refund", "answer Cancel order"));

        owner.Do("tap BansTabButton", "tap Ban_an_IP", "answer 203.0.113.9", "answer Spam");
        Assert.Contains("Spam", owner.Screen);
        Assert.DoesNotContain("203.0.113.9", owner.Do($"tap BansList {Row(owner.Screen, "203.0.113.9")}", "answer Unban"));

        var code = "JOB" + Guid.NewGuid().ToString("N")[..6].ToUpperInvariant();
        owner.Do("tap PromoTabButton", "tap Create_promo_code", $"answer {code}", "answer 5", "answer 10");
        string Promo(params string[] answers) => Line(owner.Do([$"tap PromoList {Row(owner.Screen, code)}", .. answers.Select(a => $"answer {a}")]), code);
        Assert.Contains("$5.00 · redeemed 0/10", Line(owner.Screen, code));
        Assert.Contains("\"Deactivated\"", Promo("Deactivate"));
        Assert.Contains("\"Active\"", Promo("Reactivate"));
        Assert.Equal("", Promo("Delete", "Delete"));

        var flag = Row(owner.Until("Facebook auto-post", "tap SettingsTabButton"), "\"Facebook auto-post\"");
        owner.Do($"toggle FlagsList {flag} on", "back");
        owner.Until("SettingsTabButton", "tap Menu", "answer Admin");
        Assert.Contains($"by {Backend.OwnerEmail}\" | <switch on>", Line(owner.Until("Facebook auto-post", "tap SettingsTabButton"), "Facebook auto-post"));
        owner.Do($"toggle FlagsList {flag} off", "tap UsersTabButton");

        owner.Do($"tap UsersList {Row(owner.Screen, email)}", "answer Delete");
        Assert.DoesNotContain(email, owner.Do("answer Delete"));
    }

    // A21: the ApiClient calls no screen makes yet are each run against the stand-in in tests/ApiServer.Tests.

    /// <summary>The owner from the stand-in's start settings, past the terms gate, on the admin page.</summary>
    private static App Owner(Backend b)
    {
        var owner = new App(b);
        owner.Until("Page", $"type EmailEntry {Backend.OwnerEmail}", $"type PasswordEntry {Backend.OwnerPassword}");
        if (owner.Screen.Contains("== TermsGatePage")) owner.Do("tap AgreeButton");
        Assert.Contains("== AdminPage", owner.Until("SettingsTabButton", "tap Menu", "answer Admin"));
        return owner;
    }

    private static void Subscribe(App owner, string email)
    {
        owner.Do("tap UsersTabButton");
        Assert.Contains("Subscribed", Line(owner.Do($"tap UsersList {Row(owner.Screen, email)}", "answer Change tier", "answer Subscribed"), email));
    }

    private static string Row(string screen, string text) => Regex.Match(screen, $@"\[(\d+)\][^\n]*{Regex.Escape(text)}").Groups[1].Value;

    // A list row's line (the text quoted there, not in an open question); empty once the row is gone.
    private static string Line(string screen, string text) => screen.Split('\n').SingleOrDefault(l => l.Contains($"\"{text}\"")) ?? "";
}
