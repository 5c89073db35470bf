using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace Jobs.Tests;

[Collection("jobs")]
public class SettingsJobTests(Backend backend)
{
    [Fact]
    public void A12_Settings_EverySwitchPersistsAndIsObeyed()
    {
        string state;
        using (var app = App.LoggedIn(backend, out _))
        {
            state = app.StateDir;
            Assert.Contains("\"Connected\"", app.Do("tap FastestButton"));
            app.Do("tap Settings", "toggle AutoConnectSwitch on", "toggle UnsafeNetworkAlertsSwitch off", "toggle LaunchAtStartupSwitch off",
                "toggle ObfuscatedModeSwitch on", "toggle KillSwitchSwitch on", "toggle ScheduleSwitch on", "tap Mon",
                "type ScheduleConnectTimePicker 07:30", "type SplitTunnelEntry 10.0.0.0/8, 300.1.1.1/8", "tap Save");
            Assert.Contains("\"300.1.1.1/8\" isn't a CIDR range", app.Screen);
            Assert.Contains("Saved 2 CIDR(s)", app.Do("type SplitTunnelEntry 10.0.0.0/8, 192.168.1.0/24", "tap Save"));
            // Rows of the stand-in device's launcher apps, by name: Chrome, Spotify, ...
            Assert.Contains("[1] \"Spotify\"", app.Do("tap Choose_apps"));
            Assert.Contains("1 app bypass the VPN.", app.Do("toggle AppsList 1 on", "back"));
            Assert.Contains("1 trusted network", app.Do("tap Manage", "type ManualSsidEntry Office", "tap Add", "back"));
            // The main screen runs the unsafe-network watchdog while alerts are on; after a reboot
            // it starts again only with launch at startup on.
            const string watchdog = "[service] UnsafeNetworkWatchdogService";
            Assert.DoesNotContain(watchdog, app.Do("back", "device"));
            Assert.Contains(watchdog, app.Do("tap Settings", "toggle UnsafeNetworkAlertsSwitch on", "back", "device"));
            Assert.DoesNotContain(watchdog, app.Do("reboot", "device"));
        }

        // Next launch: auto-connect to the last server, the tunnel built from the stored settings.
        using var again = new App(backend, state);
        Assert.Contains("\"Connected\"", again.Do("show"));
        var device = again.Do("device");
        Assert.Contains("ExcludedApplications = com.spotify.music", device);
        Assert.Contains("192.168.0.0/24", device);
        Assert.Contains("11.0.0.0/8", device);
        Assert.DoesNotContain("10.0.0.0/8", device);
        var settings = again.Do("tap Settings");
        foreach (var shown in new[] { "AutoConnectSwitch: <switch on>", "LaunchAtStartupSwitch: <switch off>",
                     "ObfuscatedModeSwitch: <switch on>", "KillSwitchSwitch: <switch on>", "ScheduleConnectTimePicker: <time 07:30:00>" })
            Assert.Contains(shown, settings);
        // The day buttons show their choice by colour only; the main screen's schedule reads this key.
        Assert.Contains("\"scheduled_days\":\"1\"", File.ReadAllText(Path.Combine(state, "secure-storage.json")));
        // The battery row asks Android for the exemption and is gone once it is granted.
        Assert.Contains("Keep running in the background", settings);
        Assert.DoesNotContain("Keep running in the background", again.Do("tap Allow", "back", "tap Settings"));
    }

    [Fact]
    public void A13_Account_BreachCheckTwoFactorFamilyAndPartnerLink()
    {
        // A subscribed owner (tiers change only by an admin) with two members who joined by its code.
        var email = backend.NewEmail().Replace("@example.test", "@mail.test");
        var token = SignUp(email);
        var admin = (string)backend.Api(HttpMethod.Post, "auth/login", null, new { email = Backend.OwnerEmail, password = Backend.OwnerPassword })["token"]!;
        var id = backend.Api(HttpMethod.Get, "admin/users", admin).AsArray().Single(u => (string)u!["email"]! == email)!["id"];
        backend.Api(HttpMethod.Post, $"admin/users/{id}/tier", admin, new { tier = "Subscribed" });
        var code = (string)backend.Api(HttpMethod.Get, "family/status", token)["joinCode"]!;
        var members = new[] { backend.NewEmail(), backend.NewEmail() };
        foreach (var member in members) backend.Api(HttpMethod.Post, "family/join", SignUp(member), new { code });

        using var app = new App(backend);
        Assert.Contains("== ServersPage", app.Do($"type EmailEntry {email}", $"type PasswordEntry {App.Password}"));
        Assert.Contains("Never checked", app.Do("tap Account"));
        Assert.Contains("Found in 2 breaches", app.Do("tap Check_now"));
        Assert.Contains("[opened] https://pridera.org/", app.Do("tap Visit_PrideRa"));

        var secret = Regex.Match(app.Do("tap Authenticator_app"), "Secret key: ([A-Z2-7]+)").Groups[1].Value;
        Assert.Contains("On - authenticator app at login.", app.Do($"type TotpCodeEntry {Totp(secret)}", "tap Turn_on"));
        Assert.Contains("Wrong password.", app.Do("tap Turn_off_two-factor", "type DisableTwoFactorPasswordEntry wrong", "tap Turn_off"));
        Assert.Contains("Off - add a second step", app.Do($"type DisableTwoFactorPasswordEntry {App.Password}", "tap Turn_off"));

        app.Do("tap Email_code");
        var first = backend.EmailCode(email);
        Assert.Contains("[Sent!]", app.Do("tap Resend_code"));
        var resent = first;
        for (var i = 0; i < 50 && resent == first; i++, Thread.Sleep(100)) resent = backend.EmailCode(email);
        Assert.Contains("On - email code at login.", app.Do($"type EmailTwoFactorCodeEntry {resent}", "tap Turn_on"));
        Assert.Contains("Off - add a second step", app.Do("tap Turn_off_two-factor", $"type DisableTwoFactorPasswordEntry {App.Password}", "tap Turn_off"));

        Assert.Contains($"[0] \"{members[0]}\" | \"Joined", app.Screen);
        Assert.Contains("- paused\" | [Unpause]", app.Do("tap FamilyMembersList 0 Pause"));
        Assert.DoesNotContain("paused", app.Do("tap FamilyMembersList 0 Unpause"));
        app.Do("tap FamilyMembersList 1 Remove", "answer Remove");
        Assert.DoesNotContain(members[1], app.Screen);
        Assert.Contains(members[0], app.Screen);
    }

    [Fact]
    public void A14_Devices_ListAndRemove()
    {
        using var app = App.LoggedIn(backend, out _);
        app.Do("tap FastestButton", "tap Settings");
        // The second [Manage] on Settings is the devices row.
        Assert.Contains("\"Connected now\" | [Remove]", app.Do("tap Manage 1"));
        app.Do("tap DevicesList 0 Remove");
        Assert.Contains("[question] Remove device?", app.Screen);
        // The removed device is this one: its sign-in ends with it, so it is back at the login page.
        Assert.Contains("Your session has expired", app.Do("answer Remove"));
        Assert.Contains("== LoginPage", app.Until("== LoginPage", "answer OK", "back", "back"));
    }

    private string SignUp(string email) => (string)backend.Api(HttpMethod.Post, "auth/signup", null,
        new { email, password = App.Password, firstName = "Job", lastName = "User", acceptedTerms = true })["token"]!;

    // What an authenticator app shows for the secret: RFC 6238, HMAC-SHA1, 30-second steps, 6 digits.
    private static string Totp(string base32)
    {
        var bits = string.Concat(base32.Select(c => Convert.ToString("ABCDEFGHIJKLMNOPQRSTUVWXYZ234567".IndexOf(c), 2).PadLeft(5, '0')));
        var key = Enumerable.Range(0, bits.Length / 8).Select(i => Convert.ToByte(bits.Substring(i * 8, 8), 2)).ToArray();
        var counter = new byte[8];
        BinaryPrimitives.WriteInt64BigEndian(counter, DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30);
        var hash = HMACSHA1.HashData(key, counter);
        var value = (BinaryPrimitives.ReadInt32BigEndian(hash.AsSpan(hash[^1] & 15)) & 0x7fffffff) % 1_000_000;
        return value.ToString("D6");
    }
}
