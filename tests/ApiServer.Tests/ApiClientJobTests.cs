using System.Net;
using System.Net.Sockets;
using System.Reflection;
using NorvaDex.App.Services;

namespace ApiServer.Tests;

/// <summary>A21 (the ApiClient calls no screen makes yet) and ApiClient's own error path, against the backend stand-in.</summary>
[Collection("stand-in")]
public class ApiClientJobTests(StandIn s)
{
    private ApiClient Api => s.Api;

    /// <summary>
    /// This leaves the owner as the current caller, so callers must switch back with UseAsync
    /// afterwards.
    /// </summary>
    private async Task<Guid> IdOfAsync(User user)
    {
        await s.Owner.UseAsync();
        return (await Api.AdminListUsersAsync()).Single(u => u.Email == user.Email).Id;
    }

    [Fact]
    public async Task A21_ApiClientCallsNoScreenMakes_FamilySubscriptionReferralsPromoLastNameDedicatedServerTheftAlert()
    {
        await s.Owner.UseAsync();
        // This creates a 500-cent code that can be redeemed once and has no expiry. The 500 comes
        // back later as the redeeming account's BalanceCents.
        await Api.AdminCreatePromoCodeAsync("WELCOME5", 500, 1, null);

        // A subscriber: family checkout, cancel and resume, referral code, theft alert.
        var owner = await s.SubscriberAsync();
        // SubscriberAsync left the subscriber as the caller, so this call and the ones after it
        // act for that account.
        Assert.Contains("/checkout/", (await Api.CreateFamilyCheckoutAsync()).CheckoutUrl);
        await Api.CancelSubscriptionAsync();
        Assert.True((await Api.GetMeAsync()).SubscriptionCancelAtPeriodEnd);
        await Api.ResumeSubscriptionAsync();
        Assert.False((await Api.GetMeAsync()).SubscriptionCancelAtPeriodEnd);
        var referral = await Api.GetReferralStatsAsync();
        Assert.EndsWith("/r/" + referral.Code, referral.Link);
        // The join code is read while the subscriber is the caller, and the referred member uses
        // it further down.
        string joinCode = (await Api.GetFamilyStatusAsync()).JoinCode!;
        await Api.SendTheftAlertAsync("failed_unlock", "Android", "3 attempts");

        // A referred account: last name, promo, family join and leave, dedicated-server order and counter-offers.
        var member = await s.SignUpAsync(referralCode: referral.Code);
        // SignUpAsync has already made the new member the caller.
        Assert.Equal("Renamed", (await Api.UpdateLastNameAsync("Renamed")).LastName);
        await Api.RedeemPromoCodeAsync("welcome5");
        Assert.Equal(500, (await Api.GetMeAsync()).BalanceCents);
        await Api.JoinFamilyPlanAsync(joinCode);
        Assert.Equal(owner.Email, (await Api.GetFamilyStatusAsync()).OwnerEmail);
        await Api.LeaveFamilyPlanAsync();
        Assert.False((await Api.GetFamilyStatusAsync()).IsMember);
        Assert.Contains("/checkout/", (await Api.OrderDedicatedServerAsync("Zurich")).CheckoutUrl);

        // IdOfAsync switches to the owner, so the counter-offer goes out as the owner and the
        // member has to be selected again.
        var memberId = await IdOfAsync(member);
        await Api.AdminSendDedicatedServerCounterOfferAsync(memberId, new("Frankfurt", "Zurich is full"));
        await member.UseAsync();
        Assert.Equal("Frankfurt", (await Api.GetDedicatedServerStatusAsync()).CounterOfferLocation);
        // Declining carries the member's own choice, and that choice replaces the preferred
        // location.
        await Api.DeclineDedicatedServerCounterOfferAsync("Vienna");
        Assert.Equal("Vienna", (await Api.GetDedicatedServerStatusAsync()).PreferredLocation);
        await s.Owner.UseAsync();
        await Api.AdminSendDedicatedServerCounterOfferAsync(memberId, new("Paris", null));
        await member.UseAsync();
        await Api.AcceptDedicatedServerCounterOfferAsync();
        Assert.Equal("Paris", (await Api.GetDedicatedServerStatusAsync()).PreferredLocation);

        await owner.UseAsync();
        // The one referral comes from the member who signed up with this account's code.
        Assert.Equal(1, (await Api.GetReferralStatsAsync()).ReferredCount);
        Assert.True(s.LogContains($"Theft alert for {owner.Email}: failed_unlock on Android 3 attempts"));
    }

    [Fact]
    public async Task A_non_json_200_is_reported_as_network_interference()
    {
        // A captive portal answering every request with a 200 HTML page.
        var portal = new TcpListener(IPAddress.Loopback, 0);
        portal.Start();
        // This serves a single connection: it reads one request and sends a fixed reply. The
        // Content-Length of 24 matches the 24 characters of the body.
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
}
