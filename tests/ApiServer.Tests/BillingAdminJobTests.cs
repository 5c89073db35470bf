using System.Net;
using NorvaDex.App.Models;
using NorvaDex.App.Services;

namespace ApiServer.Tests;

/// <summary>Billing (unpaid), promo codes, dedicated servers and the admin calls through ApiClient.</summary>
[Collection("stand-in")]
public class BillingAdminJobTests(StandIn s)
{
    private ApiClient Api => s.Api;

    private async Task<Guid> IdOfAsync(User user)
    {
        await s.Owner.UseAsync();
        return (await Api.AdminListUsersAsync()).Single(u => u.Email == user.Email).Id;
    }

    [Fact]
    public async Task Checkout_and_top_up_stay_unpaid_and_subscriptions_cancel_and_resume()
    {
        await s.SignUpAsync();
        var checkout = await Api.CreateCheckoutAsync("Plus");
        using var http = new HttpClient();
        Assert.Contains("never completes", await http.GetStringAsync(checkout.CheckoutUrl));
        Assert.Contains("/checkout/", (await Api.CreateTopUpAsync(500)).CheckoutUrl);
        await Assert.ThrowsAsync<ApiException>(() => Api.CreateTopUpAsync(0));
        var me = await Api.GetMeAsync();
        Assert.Equal(("Free", 0), (me.Tier, me.BalanceCents));
        await Assert.ThrowsAsync<ApiException>(() => Api.CancelSubscriptionAsync());

        await s.SubscriberAsync();
        await Api.CancelSubscriptionAsync();
        Assert.True((await Api.GetMeAsync()).SubscriptionCancelAtPeriodEnd);
        await Api.ResumeSubscriptionAsync();
        var resumed = await Api.GetMeAsync();
        Assert.Equal(("monthly", false), (resumed.SubscriptionBillingInterval, resumed.SubscriptionCancelAtPeriodEnd));
    }

    [Fact]
    public async Task Promo_codes_are_created_listed_redeemed_once_deactivated_and_deleted()
    {
        await s.Owner.UseAsync();
        await Api.AdminCreatePromoCodeAsync("WELCOME5", 500, 1, null);
        await Api.AdminCreatePromoCodeAsync(null, 250, null, DateTimeOffset.UtcNow.AddDays(1));
        var promos = await Api.AdminListPromoCodesAsync();
        var welcome = promos.Single(p => p.Code == "WELCOME5");
        Assert.Contains(promos, p => p.AmountCents == 250 && p.Code.Length == 10);

        var user = await s.SignUpAsync();
        await Api.RedeemPromoCodeAsync("welcome5");
        Assert.Equal(500, (await Api.GetMeAsync()).BalanceCents);
        await Assert.ThrowsAsync<ApiException>(() => Api.RedeemPromoCodeAsync("WELCOME5"));
        await s.SignUpAsync();
        var full = await Assert.ThrowsAsync<ApiException>(() => Api.RedeemPromoCodeAsync("WELCOME5"));
        Assert.Equal("This promo code has been fully redeemed.", full.Message);

        await s.Owner.UseAsync();
        await Api.AdminDeactivatePromoCodeAsync(welcome.Id);
        Assert.Equal((false, 1), (await Api.AdminListPromoCodesAsync()).Where(p => p.Id == welcome.Id).Select(p => (p.IsActive, p.RedemptionCount)).Single());
        await Api.AdminReactivatePromoCodeAsync(welcome.Id);
        await Api.AdminDeletePromoCodeAsync(welcome.Id);
        Assert.DoesNotContain(await Api.AdminListPromoCodesAsync(), p => p.Id == welcome.Id);
    }

    [Fact]
    public async Task Dedicated_server_order_counter_offers_fulfil_edit_revoke_and_cancel()
    {
        var user = await s.SignUpAsync();
        Assert.False((await Api.GetDedicatedServerStatusAsync()).HasOrder);
        Assert.Contains("/checkout/", (await Api.OrderDedicatedServerAsync("Zurich")).CheckoutUrl);
        await Assert.ThrowsAsync<ApiException>(() => Api.OrderDedicatedServerAsync("Zurich"));
        var userId = await IdOfAsync(user);
        Assert.Equal("Zurich", (await Api.AdminListDedicatedServerOrdersAsync()).Single(o => o.UserId == userId).PreferredLocation);

        await Api.AdminSendDedicatedServerCounterOfferAsync(userId, new DedicatedServerCounterOfferRequest("Frankfurt", "Zurich is full"));
        await user.UseAsync();
        Assert.Equal(("Frankfurt", "Zurich is full"), ((await Api.GetDedicatedServerStatusAsync()).CounterOfferLocation, (await Api.GetDedicatedServerStatusAsync()).CounterOfferNote));
        await Api.DeclineDedicatedServerCounterOfferAsync("Vienna");
        Assert.Equal(("Vienna", null), ((await Api.GetDedicatedServerStatusAsync()).PreferredLocation, (await Api.GetDedicatedServerStatusAsync()).CounterOfferLocation));
        await Assert.ThrowsAsync<ApiException>(() => Api.AcceptDedicatedServerCounterOfferAsync());

        await s.Owner.UseAsync();
        await Api.AdminSendDedicatedServerCounterOfferAsync(userId, new DedicatedServerCounterOfferRequest("Paris", null));
        await user.UseAsync();
        await Api.AcceptDedicatedServerCounterOfferAsync();
        Assert.Equal("Paris", (await Api.GetDedicatedServerStatusAsync()).PreferredLocation);

        await s.Owner.UseAsync();
        string key = Convert.ToBase64String(new byte[32]);
        await Api.AdminFulfillDedicatedServerOrderAsync(userId, new FulfillDedicatedServerRequest("Paris D1", "France", "127.0.0.9:51820", key, "http://127.0.0.9:9000", "agent-key"));
        await Api.AdminEditDedicatedServerAsync(userId, new FulfillDedicatedServerRequest("Paris D2", "France", "127.0.0.9:51821", key, "http://127.0.0.9:9000", "agent-key"));
        var row = (await Api.AdminListDedicatedServerOrdersAsync()).Single(o => o.UserId == userId);
        Assert.Equal((true, "127.0.0.9:51821"), (row.IsFulfilled, row.ServerPublicEndpoint));
        await Assert.ThrowsAsync<ApiException>(() => Api.AdminCancelDedicatedServerOrderAsync(userId));

        await user.UseAsync();
        var status = await Api.GetDedicatedServerStatusAsync();
        Assert.Equal((true, "Paris D2"), (status.IsFulfilled, status.ServerName));
        var dedicated = (await Api.GetServersAsync()).Single(x => x.IsDedicated);
        Assert.Equal(("Paris D2", "127.0.0.9", true), (dedicated.Name, dedicated.Host, dedicated.Accessible));
        Assert.Equal("127.0.0.9:51821", (await Api.ConnectAsync(dedicated.Id, key)).ServerEndpoint);

        await s.Owner.UseAsync();
        Assert.Equal(user.Email, (await Api.GetServersAsync(testMode: true)).Single(x => x.Id == dedicated.Id).TestOwnerEmail);
        await Api.AdminRevokeDedicatedServerAsync(userId);
        await user.UseAsync();
        Assert.DoesNotContain(await Api.GetServersAsync(), x => x.IsDedicated);
        await Api.OrderDedicatedServerAsync("Oslo");
        await s.Owner.UseAsync();
        await Api.AdminCancelDedicatedServerOrderAsync(userId);
        await user.UseAsync();
        Assert.False((await Api.GetDedicatedServerStatusAsync()).HasOrder);
    }

    [Fact]
    public async Task Admin_calls_are_refused_for_a_plain_user()
    {
        await s.SignUpAsync();
        var refused = new List<Func<Task>>
        {
            () => Api.AdminListUsersAsync(), () => Api.AdminListDedicatedServerOrdersAsync(), () => Api.AdminListBannedIpsAsync(),
            () => Api.AdminListPromoCodesAsync(), () => Api.AdminListFlagsAsync(), () => Api.AdminBanIpAsync("203.0.113.1", null),
            () => Api.AdminCreatePromoCodeAsync("FREE", 100, null, null), () => Api.AdminSetFlagAsync("ads", true),
        };
        foreach (var call in refused)
            Assert.Equal(HttpStatusCode.Forbidden, (await Assert.ThrowsAsync<ApiException>(call)).StatusCode);
    }

    [Fact]
    public async Task Admin_manages_users_and_only_the_owner_touches_flags_and_deletes()
    {
        var target = await s.SignUpAsync();
        var admin = await s.SignUpAsync();
        var targetId = await IdOfAsync(target);
        await Api.AdminSetRoleAsync(await IdOfAsync(admin), "Admin");

        await admin.UseAsync();
        await Api.AdminSuspendAsync(targetId, "Chargeback");
        var suspended = await Assert.ThrowsAsync<ApiException>(() => Api.LoginAsync(target.Email, target.Password));
        Assert.Equal("This account is suspended: Chargeback", suspended.Message);
        await Api.AdminUnsuspendAsync(targetId);
        await Api.AdminSetTierAsync(targetId, "PayPerUse");
        await Api.AdminTopUpAsync(targetId, 1250, "Goodwill");
        await Api.AdminSetRoleAsync(targetId, "Support");
        await Assert.ThrowsAsync<ApiException>(() => Api.AdminSetRoleAsync(targetId, "Owner"));
        var row = (await Api.AdminListUsersAsync()).Single(u => u.Id == targetId);
        Assert.Equal(("PayPerUse", "Support", false, 1250), (row.Tier, row.Role, row.IsSuspended, row.BalanceCents));
        Assert.Equal("127.0.0.1", row.LastLoginIp);

        Assert.Equal(HttpStatusCode.Forbidden, (await Assert.ThrowsAsync<ApiException>(() => Api.AdminListFlagsAsync())).StatusCode);
        await Assert.ThrowsAsync<ApiException>(() => Api.AdminDeleteUserAsync(targetId));

        await s.Owner.UseAsync();
        var flag = (await Api.AdminListFlagsAsync()).Single(f => f.Key == "webproxy");
        await Api.AdminSetFlagAsync("webproxy", !flag.Enabled);
        Assert.Equal(StandIn.OwnerEmail, (await Api.AdminListFlagsAsync()).Single(f => f.Key == "webproxy").UpdatedByEmail);
        await Api.AdminDeleteUserAsync(targetId);
        await Assert.ThrowsAsync<ApiException>(() => Api.LoginAsync(target.Email, target.Password));
    }

    [Fact]
    public async Task Banned_ips_are_listed_and_unbanned()
    {
        await s.Owner.UseAsync();
        await Assert.ThrowsAsync<ApiException>(() => Api.AdminBanIpAsync("not-an-ip", null));
        await Api.AdminBanIpAsync("203.0.113.7", "Abuse");
        var ban = (await Api.AdminListBannedIpsAsync()).Single(b => b.IpAddress == "203.0.113.7");
        Assert.Equal(("Abuse", StandIn.OwnerEmail), (ban.Reason, ban.BannedByEmail));
        await Api.AdminUnbanIpAsync(ban.Id);
        Assert.DoesNotContain(await Api.AdminListBannedIpsAsync(), b => b.Id == ban.Id);
    }
}
