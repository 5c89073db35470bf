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
            app.Until("StatusLabel: \"Connected\"", "tap FastestButton");
            // The main screen runs the unsafe-network watchdog while alerts are on.
            const string watchdog = "[service] UnsafeNetworkWatchdogService";
            app.Until(watchdog, "device");
            app.Until("[Choose apps]", "tap Settings");
            app.Do("toggle AutoConnectSwitch on", "toggle UnsafeNetworkAlertsSwitch off", "toggle LaunchAtStartupSwitch off",
                "toggle ObfuscatedModeSwitch on", "toggle KillSwitchSwitch on", "toggle ScheduleSwitch on", "tap Mon",
                "type ScheduleConnectTimePicker 07:30", "type SplitTunnelEntry 10.0.0.0/8, 300.1.1.1/8", "tap Save");
            Assert.Contains("\"300.1.1.1/8\" isn't a CIDR range", app.Screen);
            Assert.Contains("Saved 2 CIDR(s)", app.Do("type SplitTunnelEntry 10.0.0.0/8, 192.168.1.0/24", "tap Save"));
            // Rows of the stand-in device's launcher apps, by name: Chrome, Spotify, ...
            Assert.Contains("[1] \"Spotify\"", app.Until("[1] \"Spotify\"", "tap Choose_apps"));
            Assert.Contains("1 app bypass the VPN.", app.Until("1 app bypass the VPN.", "toggle AppsList 1 on", "back"));
            Assert.Contains("1 trusted network", app.Until("1 trusted network", "tap Manage", "type ManualSsidEntry Office", "tap Add", "back"));
            // Still on Settings: its switch stopped the watchdog (turned off above) and starts it again; after a
            // reboot it starts again only with launch at startup on.
            Assert.DoesNotContain(watchdog, app.Until(s => !s.Contains(watchdog), "device"));
            Assert.Contains(watchdog, app.Until(watchdog, "toggle UnsafeNetworkAlertsSwitch on", "device"));
            Assert.DoesNotContain(watchdog, app.Do("reboot", "device"));
        }

        // Next launch: auto-connect to the last server, the tunnel built from the stored settings.
        using var again = new App(backend, state);
        again.Until("StatusLabel: \"Connected\"");
        var device = again.Do("device");
        Assert.Contains("ExcludedApplications = com.spotify.music", device);
        Assert.Contains("192.168.0.0/24", device);
        Assert.Contains("11.0.0.0/8", device);
        Assert.DoesNotContain("10.0.0.0/8", device);
        var settings = again.Until("[Choose apps]", "tap Settings");
        foreach (var shown in new[] { "AutoConnectSwitch: <switch on>", "LaunchAtStartupSwitch: <switch off>",
                     "ObfuscatedModeSwitch: <switch on>", "KillSwitchSwitch: <switch on>", "ScheduleConnectTimePicker: <time 07:30:00>" })
            Assert.Contains(shown, settings);
        // The day buttons show their choice by colour only; the main screen's schedule reads this key.
        Assert.Contains("\"scheduled_days\":\"1\"", File.ReadAllText(Path.Combine(state, "secure-storage.json")));
        // The battery row asks Android for the exemption and is gone once it is granted.
        Assert.Contains("Keep running in the background", settings);
        Assert.DoesNotContain("Keep running in the background", again.Until("[Choose apps]", "tap Allow", "back", "tap Settings"));
    }

    [Fact]
    public void A13_Account_BreachCheckTwoFactorFamilyAndPartnerLink()
    {
        // A subscribed owner (tiers change only by an admin) with two members who joined by its code.
        var email = backend.NewEmail().Replace("@example.test", "@mail.test");
        var token = SignUp(email);
        backend.Subscribe(email);
        var code = (string)backend.Api(HttpMethod.Get, "family/status", token)["joinCode"]!;
        var members = new[] { backend.NewEmail(), backend.NewEmail() };
        foreach (var member in members) backend.Api(HttpMethod.Post, "family/join", SignUp(member), new { code });

        using var app = new App(backend);
        app.Until("== ServersPage", $"type EmailEntry {email}", $"type PasswordEntry {App.Password}");
        Assert.Contains("Never checked", app.Until("Never checked", "tap Account"));
        Assert.Contains("Found in 2 breaches", app.Until("Found in 2 breaches", "tap Check_now"));
        Assert.Contains("[opened] https://pridera.org/", app.Until("[opened]", "tap Visit_PrideRa"));

        var secret = Regex.Match(app.Until("Secret key: ", "tap Authenticator_app"), "Secret key: ([A-Z2-7]+)").Groups[1].Value;
        Assert.Contains("On - authenticator app at login.", app.Until("On - authenticator app", $"type TotpCodeEntry {Totp(secret)}", "tap Turn_on"));
        Assert.Contains("Wrong password.", app.Until("Wrong password.", "tap Turn_off_two-factor", "type DisableTwoFactorPasswordEntry wrong", "tap Turn_off"));
        Assert.Contains("Off - add a second step", app.Until("Off - add a second step", $"type DisableTwoFactorPasswordEntry {App.Password}", "tap Turn_off"));

        app.Until("[Resend code]", "tap Email_code");
        var first = backend.EmailCode(email);
        Assert.Contains("[Sent!]", app.Until("[Sent!]", "tap Resend_code"));
        var resent = first;
        Assert.True(Backend.Eventually(() => (resent = backend.EmailCode(email)) != first), "no new e-mail code");
        Assert.Contains("On - email code at login.", app.Until("On - email code", $"type EmailTwoFactorCodeEntry {resent}", "tap Turn_on"));
        Assert.Contains("Off - add a second step", app.Until("Off - add a second step", "tap Turn_off_two-factor", $"type DisableTwoFactorPasswordEntry {App.Password}", "tap Turn_off"));

        Assert.Contains($"[0] \"{members[0]}\" | \"Joined", app.Screen);
        Assert.Contains("- paused\" | [Unpause]", app.Until("- paused\" | [Unpause]", "tap FamilyMembersList 0 Pause"));
        Assert.DoesNotContain("paused", app.Until(s => !s.Contains("paused"), "tap FamilyMembersList 0 Unpause"));
        app.Do("tap FamilyMembersList 1 Remove");
        Assert.DoesNotContain(members[1], app.Until(s => !s.Contains(members[1]), "answer Remove"));
        Assert.Contains(members[0], app.Screen);
    }

    [Fact]
    public void A14_Devices_ListAndRemove()
    {
        using var app = App.LoggedIn(backend, out _);
        app.Until("StatusLabel: \"Connected\"", "tap FastestButton");
        // The second [Manage] on Settings is the devices row.
        Assert.Contains("\"Connected now\" | [Remove]", app.Until("\"Connected now\" | [Remove]", "tap Settings", "tap Manage 1"));
        Assert.Contains("[question] Remove device?", app.Do("tap DevicesList 0 Remove"));
        // The removed device is this one: its sign-in ends with it, so it is back at the login page.
        Assert.Contains("Your session has expired", app.Until("Your session has expired", "answer Remove"));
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
