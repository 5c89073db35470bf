using System.Net;
using System.Net.Sockets;
using System.Reflection;
using NorvaDex.App.Services;
using NorvaDex.Stubs.ApiServer;

namespace ApiServer.Tests;

/// <summary>Sign-in, second factor, profile and the account screen's calls, through the app's ApiClient.</summary>
[Collection("stand-in")]
public class AccountJobTests(StandIn s)
{
    private ApiClient Api => s.Api;

    [Fact]
    public async Task Signup_then_login_then_me_reflects_the_account()
    {
        var user = await s.SignUpAsync(freeTrial: true);
        var login = await Api.LoginAsync(user.Email, user.Password);
        Assert.False(login.RequiresTwoFactor);
        user.Token = login.ToAuthResponse().Token;
        await user.UseAsync();

        var me = await Api.GetMeAsync();
        Assert.Equal((user.Email, "FreeTrial", "User", "Test"), (me.Email, me.Tier, me.Role, me.FirstName));
        Assert.True(me.FreeTrialEndsAt > DateTimeOffset.UtcNow);
        Assert.True(me.AdBlockEligible);
        Assert.False(me.NeedsTermsAcceptance);

        var renamed = await Api.UpdateLastNameAsync("Renamed");
        Assert.Equal("Renamed", renamed.LastName);
    }

    [Fact]
    public async Task Wrong_password_and_bad_token_come_back_as_ApiException_with_the_servers_message()
    {
        var user = await s.SignUpAsync();
        var wrong = await Assert.ThrowsAsync<ApiException>(() => Api.LoginAsync(user.Email, "not-the-password"));
        Assert.Equal((HttpStatusCode.Unauthorized, "Wrong e-mail or password."), (wrong.StatusCode, wrong.Message));

        await s.Store.SetTokenAsync("no-such-token");
        var expired = await Assert.ThrowsAsync<ApiException>(() => Api.GetMeAsync());
        Assert.Equal(HttpStatusCode.Unauthorized, expired.StatusCode);
    }

    [Fact]
    public async Task A_non_json_200_is_reported_as_network_interference()
    {
        // A captive portal answering every request with a 200 HTML page.
        var portal = new TcpListener(IPAddress.Loopback, 0);
        portal.Start();
        _ = Task.Run(async () =>
        {
            using var client = await portal.AcceptTcpClientAsync();
            var stream = client.GetStream();
            await stream.ReadAsync(new byte[4096]);
            await stream.WriteAsync("HTTP/1.1 200 OK\r\nContent-Type: text/html\r\nContent-Length: 24\r\nConnection: close\r\n\r\n<html>Hotel Wi-Fi</html>"u8.ToArray());
        });
        var api = new ApiClient(s.Store);
        var http = (HttpClient)typeof(ApiClient).GetField("_http", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(api)!;
        http.BaseAddress = new Uri($"http://127.0.0.1:{((IPEndPoint)portal.LocalEndpoint).Port}");

        var ex = await Assert.ThrowsAsync<ApiException>(() => api.GetWhereAmIAsync());
        Assert.Contains("something on your network", ex.Message);
        Assert.Contains("<html>Hotel Wi-Fi", ex.Message);
        portal.Stop();
    }

    [Fact]
    public async Task Email_second_factor_with_resend_and_remember_device()
    {
        var user = await s.SignUpAsync();
        await Api.SetupEmailTwoFactorAsync();
        await Api.EnableEmailTwoFactorAsync(await s.EmailCodeAsync(user.Email));
        Assert.Equal("Email", (await Api.GetTwoFactorStatusAsync()).Method);

        var login = await Api.LoginAsync(user.Email, user.Password);
        Assert.Equal((true, "Email", null), (login.RequiresTwoFactor, login.TwoFactorMethod, login.Token));
        string first = await s.EmailCodeAsync(user.Email, skip: 1);
        await Api.ResendTwoFactorCodeAsync(login.PendingToken!);
        string second = await s.EmailCodeAsync(user.Email, skip: 2);
        if (first != second)
            await Assert.ThrowsAsync<ApiException>(() => Api.VerifyTwoFactorAsync(login.PendingToken!, first));

        var auth = await Api.VerifyTwoFactorAsync(login.PendingToken!, second, rememberDevice: true);
        Assert.NotNull(auth.TrustedDeviceToken);
        var trusted = await Api.LoginAsync(user.Email, user.Password, auth.TrustedDeviceToken);
        Assert.False(trusted.RequiresTwoFactor);
        Assert.NotNull(trusted.ToAuthResponse().Token);
    }

    [Fact]
    public async Task Totp_setup_enable_login_and_disable()
    {
        var user = await s.SignUpAsync();
        var setup = await Api.SetupTotpAsync();
        Assert.Contains(setup.Secret!, setup.OtpAuthUri);
        string code = Totp.Code(setup.Secret!, DateTimeOffset.UtcNow);
        await Assert.ThrowsAsync<ApiException>(() => Api.EnableTotpAsync(((int.Parse(code) + 500_000) % 1_000_000).ToString("D6")));
        await Api.EnableTotpAsync(code);
        Assert.Equal("Totp", (await Api.GetTwoFactorStatusAsync()).Method);

        var login = await Api.LoginAsync(user.Email, user.Password);
        Assert.Equal("Totp", login.TwoFactorMethod);
        await Assert.ThrowsAsync<ApiException>(() => Api.ResendTwoFactorCodeAsync(login.PendingToken!));
        var auth = await Api.VerifyTwoFactorAsync(login.PendingToken!, Totp.Code(setup.Secret!, DateTimeOffset.UtcNow));
        Assert.Null(auth.TrustedDeviceToken);

        await Assert.ThrowsAsync<ApiException>(() => Api.DisableTwoFactorAsync("wrong-password"));
        await Api.DisableTwoFactorAsync(user.Password);
        Assert.Equal("None", (await Api.GetTwoFactorStatusAsync()).Method);
    }

    [Fact]
    public async Task Terms_and_free_trial_notice_are_acknowledged()
    {
        // The owner account comes from the stand-in's start settings and never accepted terms.
        await s.Owner.UseAsync();
        Assert.True((await Api.GetMeAsync()).NeedsTermsAcceptance);
        Assert.False((await Api.AcceptTermsAsync()).NeedsTermsAcceptance);
        await Api.AcknowledgeFreeTrialEndedAsync();
    }

    [Fact]
    public async Task Family_owner_pauses_unpauses_and_removes_members_who_join_and_leave()
    {
        var owner = await s.SubscriberAsync();
        var status = await Api.GetFamilyStatusAsync();
        Assert.True(status.IsOwner);
        Assert.Empty(status.Members);
        Assert.Contains("/checkout/", (await Api.CreateFamilyCheckoutAsync()).CheckoutUrl);

        var member = await s.SignUpAsync();
        await Assert.ThrowsAsync<ApiException>(() => Api.JoinFamilyPlanAsync("WRONGCODE"));
        await Api.JoinFamilyPlanAsync(status.JoinCode!);
        var joined = await Api.GetFamilyStatusAsync();
        Assert.Equal((true, owner.Email, false), (joined.IsMember, joined.OwnerEmail, joined.IsPaused));
        Assert.True((await Api.GetMeAsync()).AdBlockEligible);

        await owner.UseAsync();
        var memberId = (await Api.GetFamilyStatusAsync()).Members.Single().UserId;
        await Api.PauseFamilyMemberAsync(memberId);
        Assert.True((await Api.GetFamilyStatusAsync()).Members.Single().IsPaused);
        await member.UseAsync();
        Assert.False((await Api.GetMeAsync()).AdBlockEligible);
        await owner.UseAsync();
        await Api.UnpauseFamilyMemberAsync(memberId);
        await Api.RemoveFamilyMemberAsync(memberId);
        Assert.Empty((await Api.GetFamilyStatusAsync()).Members);

        await member.UseAsync();
        await Assert.ThrowsAsync<ApiException>(() => Api.LeaveFamilyPlanAsync());
        await Api.JoinFamilyPlanAsync(status.JoinCode!);
        await Api.LeaveFamilyPlanAsync();
        Assert.False((await Api.GetFamilyStatusAsync()).IsMember);
    }

    [Fact]
    public async Task Breach_check_matches_the_email_domain_and_is_rate_limited()
    {
        await s.SignUpAsync(domain: "mail.test");
        var before = await Api.GetBreachStatusAsync();
        Assert.Null(before.LastCheckedAt);
        var check = await Api.CheckBreachAsync();
        Assert.Equal(2, check.Breaches.Count);
        Assert.False(check.RateLimited);
        Assert.True((await Api.CheckBreachAsync()).RateLimited);
        Assert.Equal(2, (await Api.GetBreachStatusAsync()).Breaches.Count);
    }

    [Fact]
    public async Task Referral_stats_count_signups_with_the_code_and_conversions()
    {
        var referrer = await s.SignUpAsync();
        var code = (await Api.GetReferralStatsAsync()).Code;
        var referred = await s.SignUpAsync(referralCode: code);
        await s.Owner.UseAsync();
        var id = (await Api.AdminListUsersAsync()).Single(u => u.Email == referred.Email).Id;
        await Api.AdminSetTierAsync(id, "PayPerUse");

        await referrer.UseAsync();
        var stats = await Api.GetReferralStatsAsync();
        Assert.Equal((1, 1, 500), (stats.ReferredCount, stats.ConvertedCount, stats.TotalEarnedCents));
        Assert.EndsWith("/r/" + code, stats.Link);
    }
}
