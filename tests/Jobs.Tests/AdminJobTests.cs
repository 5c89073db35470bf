/*
 * Drives the app's support, console proxy, device security and admin screens end to end. Each test
 * types commands into an App process and reads its screen as text. Anything no screen does here,
 * such as staff replies, feature flags, tiers and seeded orders, is set up through the Backend's
 * API. Many results arrive off the UI thread, so steps go through Until, which repeats a look
 * until the screen shows the outcome. The Row and Line helpers at the end parse that text into
 * list row numbers and a row's own line.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Jobs.Tests;

/// <summary>
/// Every test in the "jobs" collection shares one Backend process, so its users, flags and orders
/// outlive each test; each test works on a fresh e-mail to stay apart.
/// </summary>
[Collection("jobs")]
public class AdminJobTests(Backend backend)
{
    [Fact]
    public void A15_Support_NewTicketWithImage_SupportAnswers_ReadMarkClearsBadge_Reply()
    {
        // Without trial the new account is on the Free plan.
        using var app = App.LoggedIn(backend, out _);
        var shot = Path.Combine(app.StateDir, "shot.png");
        // A small file in the app's own state folder; the label below checks only its name.
        File.WriteAllBytes(shot, [0x89, (byte)'P', (byte)'N', (byte)'G', 1, 2, 3]);
        app.Do("tap Support", "tap NewTicketButton", "type SubjectEntry VPN drops", "type MessageEditor Every hour", $"file {shot}");
        Assert.Contains("AttachedFileLabel: \"shot.png\"", app.Until("AttachedFileLabel", "tap AttachButton"));
        Assert.Contains("[0] \"VPN drops\" | \"", app.Until("VPN drops\" |", "tap Submit"));

        // The support desk (staff, outside this app) answers and reads the ticket.
        var token = app.Token;
        // A new account has just this one ticket, so index 0 is the one submitted above; the token
        // comes from the app's secure storage.
        var id = (string)backend.Api(HttpMethod.Get, "tickets/mine", token)[0]!["id"]!;
        // OwnerToken logs in anew on each read, so one session is kept for both calls.
        var staff = backend.OwnerToken;
        backend.Api(HttpMethod.Post, $"tickets/{id}/reply", staff, new { message = "Try obfuscated mode" });
        // Staff reading it does not mark it read for the user, since the user has not yet opened
        // the newer reply.
        backend.Api(HttpMethod.Post, $"tickets/{id}/mark-read", staff);

        // The menu counts the unread ticket the main screen fetched when it appeared again.
        app.Until("SupportBadgeDot", "back");
        // An unread ticket shows in the menu item as its count.
        Assert.Contains("Support (1)", app.Do("tap Menu"));
        // "answer Cancel" closes the menu question the tap above opened before Support is entered.
        app.Until("VPN drops\" |", "answer Cancel", "tap Support");
        // Opening row 0 shows the whole thread: the reply, the first message and the attachment
        // note.
        var detail = app.Until("Try obfuscated mode", "tap TicketsList 0");
        Assert.Contains("\"You attached a screenshot\"", detail);
        Assert.Contains("\"Every hour\"", detail);
        // Opening the ticket marks it read; back on the main screen the badge and the count are gone.
        Assert.True(Backend.Eventually(() => backend.Api(HttpMethod.Get, "tickets/mine", token)[0] is var t
            && (DateTimeOffset)t!["userLastReadAt"]! > (DateTimeOffset)t["replies"]![0]!["createdAt"]!));
        // This runs only after the backend shows the user's read time later than the reply's; the
        // two backs leave the detail and then the list.
        app.Until(s => !s.Contains("SupportBadgeDot"), "back", "back");
        var menu = app.Do("tap Menu");
        // Without a count, the bare item sits between the menu's separators.
        Assert.Contains("/ Support /", menu);
        Assert.DoesNotContain("Support (1)", menu);

        app.Until("VPN drops\" |", "answer Cancel", "tap Support");
        app.Until("Try obfuscated mode", "tap TicketsList 0");
        // The trailing newline makes the quoted message end a line, so a longer text that only
        // starts with it does not match.
        Assert.Contains("\"Works now\"\n", app.Until("\"Works now\"\n", "type ReplyEditor Works now", "tap Send"));
        // The user's own reply leaves the ticket read on their side.
        Assert.DoesNotContain("Support (1)", app.Do("back", "back", "tap Menu"));
    }

    [Fact]
    public void A16_ConsoleProxy_OwnerTurnsFlagOn_PaidUserGeneratesSetsPasswordActivates()
    {
        using var app = App.LoggedIn(backend, out var email);
        // A free user sees only the upsell on this page.
        Assert.Contains("UpsellFrame", app.Until("UpsellFrame", "tap Account", "tap Console_proxy"));
        // The owner's flags tab and tiers are driven by A18; here they are set beside the app.
        backend.Api(HttpMethod.Post, "admin/flags/consoleproxy", backend.OwnerToken, new { enabled = true });
        backend.Subscribe(email);

        // Leaving and opening the page again makes it load with the new flag and tier; HostLabel
        // appears only then.
        app.Until("HostLabel", "back", "tap Console_proxy");
        Assert.Contains("UsernameLabel: \"np-", app.Screen);
        var generated = app.Until("PasswordWarningLabel", "tap GenerateButton");
        // A generated password is 16 upper-case letters or digits; the warning label marks that it
        // is shown.
        Assert.Matches("PasswordLabel: \"[A-Z0-9]{16}\"", generated);
        Assert.Contains("PasswordLabel: \"my-console-pass\"", app.Until("my-console-pass\"", "type CustomPasswordEntry my-console-pass", "tap Save"));
        // Activation shows the whitelisted address and an end time, which is left unchecked.
        Assert.Contains("WhitelistStatusLabel: \"Active for 127.0.0.1 until", app.Until("Active for", "tap ActivateButton"));
    }

    [Fact]
    public void A17_DeviceSecurity_ScreenLock_PrivacyLists_TheftAlerts_DeviceAdmin_Scan()
    {
        using var app = App.LoggedIn(backend, out var email);
        // The Subscribed tier unlocks the device security page.
        backend.Subscribe(email);

        var page = app.Until("ScreenLockStatusLabel", "tap Account", "tap Device_security");
        Assert.Contains("No screen lock is set", page);
        Assert.DoesNotContain("RealTimeProtectionSwitch", page);
        // The list is split by line ends, which are normalised so the match holds on any platform.
        Assert.Contains("Location access: NorvaDex\nChrome\nTelegram", app.Do("tap LocationCountButton").ReplaceLineEndings("\n"));
        app.Do("answer OK", "tap FixScreenLockButton", "toggle SimRemovedSwitch on", "tap Activate_device_protection");
        // Because "device" is the last command, Until repeats "device" rather than "show" and
        // lists the system activities the app started.
        Assert.Contains("[activity] android.app.action.ADD_DEVICE_ADMIN", app.Until("ADD_DEVICE_ADMIN", "device"));
        Assert.Contains("[activity] android.settings.SECURITY_SETTINGS", app.Screen);

        // Back from the system's screens: admin active, the switch kept.
        var reopened = app.Until("FailedUnlockSwitch", "back", "tap Device_security");
        Assert.Contains("SimRemovedSwitch: <switch on>", reopened);
        app.Do("toggle FailedUnlockSwitch on", "tap Deactivate_device_protection");
        // Deactivating asks for confirmation; once it is answered the button offers activation
        // again.
        Assert.Contains("[Activate device protection]", app.Until("[Activate device protection]", "answer Deactivate"));
        // Logged polls the backend's output for up to a minute, since alerts are sent off screen.
        Assert.True(backend.Logged($"Theft alert for {email}: device_admin_disabled"));
        app.Do("toggle DeviceShutdownSwitch on", "reboot");
        Assert.True(backend.Logged($"Theft alert for {email}: device_shutdown"));

        Assert.Matches(@"ScanSummaryLabel: ""\d+ apps scanned, 1 worth a look\.""", app.Until("apps scanned", "tap ScanNowButton"));
    }

    [Fact]
    public void A17_TheftAlerts_SimUnlockAndAdminDisableAlertOnlyWhileOn_ShutdownWatchedAgainAfterRestart()
    {
        // These are declared outside the using block so they outlive the first app process.
        string state, email;
        using (var app = App.LoggedIn(backend, out email))
        {
            // The state folder is kept so the restarted app finds the same storage.
            state = app.StateDir;
            backend.Subscribe(email);
            app.Until("ScreenLockStatusLabel", "tap Account", "tap Device_security");
            // Device admin is activated before returning to the page, so the device events below
            // reach the app.
            app.Until("FailedUnlockSwitch", "tap Activate_device_protection", "back", "tap Device_security");
            // Each device event once with its switch off, then once with it on: one alert each.
            app.Do("sim remove", "toggle SimRemovedSwitch on", "sim remove", "unlock fail", "toggle FailedUnlockSwitch on", "unlock fail",
                "admin disable", "toggle UninstallProtectionSwitch on", "admin disable", "toggle DeviceShutdownSwitch on");
            // For each reason, Logged waits until the alert appears; only after that can
            // LoggedTimes count, since it does not wait. A count of 1 shows that the event sent
            // while the switch was off raised nothing.
            foreach (var reason in new[] { "sim_removed", "failed_unlock", "uninstall_attempt" })
            {
                Assert.True(backend.Logged($"Theft alert for {email}: {reason}"));
                Assert.Equal(1, backend.LoggedTimes($"Theft alert for {email}: {reason}"));
            }
        }

        // The app started again, as after the phone was switched on: the shutdown alert is watched from its start.
        using var again = new App(backend, state);
        // The new process reuses the saved state and is already logged in; it reboots once the
        // servers page is up.
        again.Until("== ServersPage", "reboot");
        Assert.True(backend.Logged($"Theft alert for {email}: device_shutdown"));
    }

    [Fact]
    public void A18_Admin_OwnerManagesUsersOrdersBansPromosAndFlags()
    {
        var email = backend.NewEmail();
        // This account is made through the API, so the admin screens have a user who is not the
        // app's own.
        var token = (string)backend.Api(HttpMethod.Post, "auth/signup", null,
            new { email, password = App.Password, firstName = "Ad", lastName = "Min", acceptedTerms = true })["token"]!;
        // The pending order is what the Orders tab lists for this e-mail.
        backend.Api(HttpMethod.Post, "subscriptions/dedicated-server/order", token, new { preferredLocation = "Oslo" });
        using var owner = Owner(backend);
        Assert.Contains("SettingsTabButton: [Settings]", owner.Screen);

        // Each action reloads the list from the backend; the row shows the outcome once that is back.
        void User(string shows, params string[] answers) => Assert.Contains(shows, Line(owner.Until(s => Line(s, email).Contains(shows),
            [$"tap UsersList {Row(owner.Screen, email)}", .. answers.Select(a => $"answer {a}")]), email));
        // For example, this taps the user's row, answers "Suspend" and then "Abuse", and repeats
        // looking until the row's line contains "Suspended".
        User("\"Suspended\"", "Suspend", "Abuse");
        User("\"Active\"", "Unsuspend");
        // The row shows role and tier together; the tier is still Free.
        User("\"Support · Free", "Change role", "Support");
        User("Support · Subscribed · $0.00", "Change tier", "Subscribed");
        // An amount of 12.5 is shown as $12.50.
        User("$12.50", "Adjust balance", "12.5", "Goodwill");

        owner.Do("tap OrdersTabButton");
        string Order(Func<string, bool> shows, params string[] commands) =>
            Line(owner.Until(s => shows(Line(s, email)), [$"tap OrdersList {Row(owner.Screen, email)}", .. commands]), email);
        // The counter-offer takes a location and a note, and the row shows the location offered.
        Assert.Contains("Counter-offer sent: Stockholm", Order(l => l.Contains("Counter-offer sent"), "answer Counter-offer", "answer Stockholm", "answer Lower ping"));
        // Fulfilling opens a form for the server's details, which is submitted below.
        owner.Do($"tap OrdersList {Row(owner.Screen, email)}", "answer Fulfill", "type NameEntry Oslo-1", "type RegionEntry Oslo",
            "type EndpointEntry 127.0.0.1:51820", "type PublicKeyEntry AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA=",
            "type AgentUrlEntry http://127.0.0.1:8787", "type AgentKeyEntry k1");
        Assert.Contains("Fulfilled · Oslo-1", owner.Until("Fulfilled", "tap SubmitButton"));
        // Edit refills the form from what the backend stored.
        owner.Do($"tap OrdersList {Row(owner.Screen, email)}", "answer Edit");
        Assert.Contains("EndpointEntry: <entry \"127.0.0.1:51820\"", owner.Screen);
        Assert.Contains("Fulfilled · Oslo-2", owner.Until("Fulfilled · Oslo-2", "type NameEntry Oslo-2", "tap SubmitButton"));
        // Revoke is asked twice, once as the choice and once to confirm; Line is empty once the
        // row is gone.
        Assert.Equal("", Order(l => l == "", "answer Revoke", "answer Revoke"));
        backend.Api(HttpMethod.Post, "subscriptions/dedicated-server/order", token, new { preferredLocation = "Oslo" });
        owner.Do("back");
        // Opening the admin page again makes the Orders tab load the order placed above.
        owner.Until("SettingsTabButton", "tap Menu", "answer Admin");
        owner.Do("tap OrdersTabButton");
        Assert.Equal("", Order(l => l == "", "answer Cancel & refund", "answer Cancel order"));

        owner.Do("tap BansTabButton", "tap Ban_an_IP", "answer 203.0.113.9");
        Assert.Contains("Spam", owner.Until("Spam", "answer Spam"));
        // Row finds the ban by the address anywhere on its line.
        Assert.DoesNotContain("203.0.113.9", owner.Until(s => !s.Contains("203.0.113.9"), $"tap BansList {Row(owner.Screen, "203.0.113.9")}", "answer Unban"));

        // The random part keeps the code unique on the shared backend, for example "JOB" and six
        // upper-case hex characters.
        var code = "JOB" + Guid.NewGuid().ToString("N")[..6].ToUpperInvariant();
        var canceled = "CXL" + Guid.NewGuid().ToString("N")[..6].ToUpperInvariant();
        // Cancelling at the last question leaves no code; the check below confirms this.
        owner.Do("tap PromoTabButton", "tap Create_promo_code", $"answer {canceled}", "answer 5", "answer Cancel");
        owner.Do("tap Create_promo_code", $"answer {code}", "answer 5");
        // The answer 10 is the redemption limit, which shows as 0/10.
        Assert.Contains("$5.00 · redeemed 0/10", Line(owner.Until(s => Line(s, code) != "", "answer 10"), code));
        Assert.Equal("", Line(owner.Screen, canceled));
        void Promo(Func<string, bool> shows, params string[] answers) => Assert.True(shows(Line(owner.Until(s => shows(Line(s, code)),
            [$"tap PromoList {Row(owner.Screen, code)}", .. answers.Select(a => $"answer {a}")]), code)));
        Promo(l => l.Contains("\"Deactivated\""), "Deactivate");
        Promo(l => l.Contains("\"Active\""), "Reactivate");
        // Deleting also asks for confirmation, so the answer is given twice.
        Promo(l => l == "", "Delete", "Delete");

        // The switch shows a toggle at once; the backend holds it once the call is through, and the
        // tab shows it again when the page is opened anew.
        var flag = Row(owner.Until("Facebook auto-post", "tap SettingsTabButton"), "\"Facebook auto-post\"");
        owner.Do($"toggle FlagsList {flag} on");
        // The admin token here is the owner's session from the app's own storage.
        Assert.True(Backend.Eventually(() => backend.Api(HttpMethod.Get, "admin/flags", owner.Token).AsArray()
            .Any(f => (string)f!["key"]! == "fbautopost" && (bool)f["enabled"]!)));
        owner.Do("back");
        owner.Until("SettingsTabButton", "tap Menu", "answer Admin");
        // Once reloaded, the row names the account that set the flag and shows the switch on.
        Assert.Contains($"by {Backend.OwnerEmail}\" | <switch on>", Line(owner.Until("Facebook auto-post", "tap SettingsTabButton"), "Facebook auto-post"));
        // This leaves the flag off again on the shared backend before the user is deleted.
        owner.Do($"toggle FlagsList {flag} off", "tap UsersTabButton");
        owner.Do($"tap UsersList {Row(owner.Screen, email)}", "answer Delete");
        Assert.DoesNotContain(email, owner.Until(s => !s.Contains(email), "answer Delete"));
    }

    // A21: the ApiClient calls no screen makes yet are each run against the stand-in in tests/ApiServer.Tests.

    /// <summary>The owner from the stand-in's start settings, past the terms gate, on the admin page.</summary>
    private static App Owner(Backend b)
    {
        // A fresh app with a temporary state folder, so it starts at login.
        var owner = new App(b);
        // Logged in, the main screen loads the account and either opens the terms gate or lists the servers.
        owner.Until(s => s.Contains("== TermsGatePage") || s.Contains("Ping: "), $"type EmailEntry {Backend.OwnerEmail}", $"type PasswordEntry {Backend.OwnerPassword}");
        // The terms gate appears only when the owner has not yet agreed, for example on the first
        // test that logs in as owner.
        if (owner.Screen.Contains("== TermsGatePage")) owner.Until("== ServersPage", "tap AgreeButton");
        Assert.Contains("== AdminPage", owner.Until("SettingsTabButton", "tap Menu", "answer Admin"));
        return owner;
    }

    /// <summary>
    /// This returns the first row number whose line contains the text, for example "2" from a line
    /// "[2] \"a@x\" | \"Active\"" given "a@x". It returns an empty string when nothing matches.
    /// </summary>
    private static string Row(string screen, string text) => Regex.Match(screen, $@"\[(\d+)\][^\n]*{Regex.Escape(text)}").Groups[1].Value;

    // A list row's line (the text quoted there, not in an open question); empty once the row is gone.
    private static string Line(string screen, string text) => screen.Split('\n').SingleOrDefault(l => l.Contains($"\"{text}\"")) ?? "";
}
