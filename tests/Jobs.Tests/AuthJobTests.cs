using System.Text.Json.Nodes;

namespace Jobs.Tests;

[Collection("jobs")]
public class AuthJobTests(Backend backend)
{
    [Fact]
    public void A1_Start_ShowsLogin_StoredSessionGoesStraightToMainScreen_401ClearsIt()
    {
        using (var fresh = new App(backend)) Assert.Contains("== LoginPage", fresh.Screen);
        string state;
        using (var first = App.LoggedIn(backend, out _)) state = first.StateDir;
        using (var again = new App(backend, state)) Assert.Contains("== ServersPage", again.Until("== ServersPage"));

        // A token the backend no longer knows answers 401: the session is dropped and the form shown.
        var file = Path.Combine(state, "secure-storage.json");
        var stored = JsonNode.Parse(File.ReadAllText(file))!;
        stored["auth_token"] = "expired";
        File.WriteAllText(file, stored.ToJsonString());
        using var expired = new App(backend, state);
        Assert.True(Backend.Eventually(() => !File.ReadAllText(file).Contains("auth_token")));
        Assert.Contains("== LoginPage", expired.Do("show"));
    }

    [Fact]
    public void A2_SignUp_ShowsErrors_ThenWithReferralCodeAndTrialOpensMainScreen()
    {
        using var referrer = App.LoggedIn(backend, out _);
        var code = (string)backend.Api(HttpMethod.Get, "referrals/me", referrer.Token)["code"]!;
        using var app = new App(backend);
        app.Do("tap GoToSignupButton", "type FirstNameEntry Ann", "type LastNameEntry Lee", $"type EmailEntry {backend.NewEmail()}",
            $"type PasswordEntry {App.Password}", "type ReferralCodeEntry NOSUCH1", "toggle StartFreeTrialCheckBox on");
        Assert.Contains("You must agree to the Terms", app.Do("tap SignupButton"));
        Assert.Contains("That referral code doesn't exist.", app.Until("referral code", "toggle AcceptTermsCheckBox on", "tap SignupButton"));

        var main = app.Until("Tokyo 1", $"type ReferralCodeEntry {code}", "tap SignupButton");
        // The trial opens the HighSpeed servers that a Free account sees locked.
        Assert.Contains("PlanLabel: \"Free Trial\"", main);
        Assert.Matches(@"""Tokyo 1"".*\[Connect\]", main);
        Assert.Equal(1, (int)backend.Api(HttpMethod.Get, "referrals/me", referrer.Token)["referredCount"]!);
    }

    [Fact]
    public void A3_LogIn_WrongPassword_EmailCodeResent_RememberedDeviceSkipsTheCode()
    {
        string email, setupCode;
        using (var setup = App.LoggedIn(backend, out email))
        {
            var token = setup.Token;
            backend.Api(HttpMethod.Post, "auth/2fa/email/setup", token);
            backend.Api(HttpMethod.Post, "auth/2fa/email/enable", token, new { code = setupCode = backend.EmailCode(email) });
        }
        using var app = new App(backend);
        Assert.Contains("Wrong e-mail or password.", app.Until("ErrorLabel", $"type EmailEntry {email}", "type PasswordEntry wrong-pass"));
        Assert.Contains("Enter the code we just emailed you", app.Until("TwoFactorLabel", $"type PasswordEntry {App.Password}"));
        var sent = NextCode(email, setupCode);
        Assert.Contains("[Sent!]", app.Until("[Sent!]", "tap ResendButton"));
        var resent = NextCode(email, sent);
        Assert.Contains("That code is not correct.", app.Until("TwoFactorErrorLabel", $"type TwoFactorCodeEntry {sent}"));
        Assert.Contains("== ServersPage", app.Until("== ServersPage", "toggle RememberDeviceCheckBox on", $"type TwoFactorCodeEntry {resent}"));

        Assert.Contains("== LoginPage", app.Do("tap Log_out"));
        Assert.Contains("== ServersPage", app.Until("== ServersPage", $"type EmailEntry {email}", $"type PasswordEntry {App.Password}"));
    }

    [Fact]
    public void A4_OwnerFirstLogin_MeetsTermsGate_BackDoesNotEscape_AgreeOpensMainScreen()
    {
        // A backend of its own: the owner accepts the terms once per backend.
        using var fresh = new Backend("1.0.0");
        using var app = new App(fresh);
        Assert.Contains("== TermsGatePage", app.Until("== TermsGatePage", $"type EmailEntry {Backend.OwnerEmail}", $"type PasswordEntry {Backend.OwnerPassword}"));
        Assert.Contains("== TermsGatePage", app.Do("back"));
        Assert.Contains("== ServersPage", app.Until("== ServersPage", "tap AgreeButton"));
        Assert.False((bool)fresh.Api(HttpMethod.Get, "auth/me", app.Token)["needsTermsAcceptance"]!);
    }

    [Fact]
    public void A10_LogOut_ShowsLogin_StoredSessionGone()
    {
        using var app = App.LoggedIn(backend, out var email);
        // Connected, then past the 12 s the main screen lets a network change settle after a connect.
        app.Until("StatusLabel: \"Connected\"", $"tap ServersList {app.Row("Amsterdam 1")} Connect");
        Assert.Contains("== LoginPage", app.Do("wait 13", "tap Log_out"));
        Assert.DoesNotContain("auth_token", File.ReadAllText(Path.Combine(app.StateDir, "secure-storage.json")));

        // Logged in again, a new network leaves the tunnel down: the dropped screen no longer reconnects.
        app.Until("== ServersPage", $"type EmailEntry {email}", $"type PasswordEntry {App.Password}");
        Assert.DoesNotContain("[tunnel", app.Do("network Cafe", "wait 10", "device"));
    }

    [Fact]
    public void A11_UpdateAtStart_ResumesPartialDownload_ChecksHash_HandsApkToInstaller()
    {
        using var offering = new Backend("99.0.0");
        var state = Directory.CreateTempSubdirectory("norvadex-app-").FullName;
        // An interrupted attempt at this version left bytes that are not the file's: resumed rather than
        // fetched again, the whole fails the hash check and is thrown away.
        var cache = Directory.CreateDirectory(Path.Combine(state, "com.norvadex.app", "cache")).FullName;
        var apk = Path.Combine(cache, "NorvaDex-Update.apk");
        File.WriteAllBytes(apk, new byte[50]);
        File.WriteAllText(apk + ".resumeinfo", "99.0.0");
        using (var app = new App(offering, state))
        {
            Assert.Contains("NorvaDex 99.0.0 is available (you have 1.0.0)", app.Until("[question]"));
            var failed = app.Until("Update failed", "answer Update");
            Assert.Contains("/ 0.0 MB", failed);
            Assert.Contains("Update failed: Update download failed integrity check", failed);
        }
        using (var app = new App(offering, state))
        {
            app.Until("[question]");
            app.Until("Opening installer", "answer Update");
            Assert.Contains("[activity] android.intent.action.VIEW content://com.norvadex.app.fileprovider/cache/NorvaDex-Update.apk application/vnd.android.package-archive", app.Until("[activity]", "device"));
        }
        Assert.Equal(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "data", "NorvaDex-update.apk")), File.ReadAllBytes(apk));
    }

    // The stand-in logs each e-mailed code; the newest one that differs from the last one seen.
    private string NextCode(string email, string previous)
    {
        var code = previous;
        Assert.True(Backend.Eventually(() => (code = backend.EmailCode(email)) != previous), "no new e-mail code");
        return code;
    }
}
