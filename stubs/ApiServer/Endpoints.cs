// Stand-in for the NorvaDex backend's REST API: one endpoint per path and verb the app's ApiClient
// calls, answering the JSON shapes of the app's Models (web defaults; snake_case where they say so),
// computed from what was sent and what the Store holds. Errors come back as plain text, which
// ApiClient shows as the message.
using System.Net;
using System.Text.Json.Serialization;

namespace NorvaDex.Stubs.ApiServer;

public record SignupBody(string? Email, string? Password, string? FirstName, string? LastName, bool AcceptedTerms, string? ReferralCode, bool StartFreeTrial);
public record LoginBody(string? Email, string? Password, string? TrustedDeviceToken);
public record VerifyBody(string? PendingToken, string? Code, bool RememberDevice);
public record PendingBody(string? PendingToken);
public record CodeBody(string? Code);
public record PasswordBody(string? Password);
public record LastNameBody(string? LastName);
public record ConnectBody(Guid ServerId, string? ClientPublicKey, bool AdBlockEnabled, bool ObfuscationRequested);
public record SessionBody(Guid SessionId);
public record CheckoutBody(string? Tier, string? Interval);
public record AmountBody(int AmountCents, string? Reason);
public record LocationBody(string? PreferredLocation);
public record AlternateBody(string? AlternateLocation);
public record TicketBody(string? Subject, string? Message);
public record MessageBody(string? Message);
public record ReasonBody(string? Reason);
public record RoleBody(string? Role);
public record TierBody(string? Tier);
public record BanBody(string? IpAddress, string? Reason);
public record PromoBody(string? Code, int AmountCents, int? MaxRedemptions, DateTimeOffset? ExpiresAt);
public record EnabledBody(bool Enabled);
public record TheftBody(string? Reason, string? Platform, string? Detail);
public record FulfillBody(
    [property: JsonPropertyName("name")] string? Name,
    [property: JsonPropertyName("region")] string? Region,
    [property: JsonPropertyName("public_endpoint")] string? PublicEndpoint,
    [property: JsonPropertyName("server_public_key")] string? ServerPublicKey,
    [property: JsonPropertyName("peer_agent_base_url")] string? PeerAgentBaseUrl,
    [property: JsonPropertyName("peer_agent_api_key")] string? PeerAgentApiKey);
public record CounterOfferBody(
    [property: JsonPropertyName("counter_offer_location")] string? Location,
    [property: JsonPropertyName("counter_offer_note")] string? Note);

public static class Endpoints
{
    private static readonly string[] StaffRoles = ["Support", "Admin", "Owner"];
    private static readonly string[] AdminRoles = ["Admin", "Owner"];

    private static IResult Err(int status, string message) => Results.Text(message, "text/plain", statusCode: status);

    private static string Ip(HttpContext ctx) => ctx.Connection.RemoteIpAddress?.ToString() ?? "";

    private static string BaseUrl(HttpContext ctx) => $"{ctx.Request.Scheme}://{ctx.Request.Host}";

    private static Account? Caller(HttpContext ctx, Store store)
    {
        string header = ctx.Request.Headers.Authorization.ToString();
        if (!header.StartsWith("Bearer ", StringComparison.Ordinal)) return null;
        return store.Tokens.TryGetValue(header["Bearer ".Length..], out var id) ? store.Accounts.FirstOrDefault(a => a.Id == id) : null;
    }

    /// <summary>Runs the handler for a signed-in, unsuspended caller holding one of the roles.</summary>
    private static IResult As(HttpContext ctx, Env env, Func<Account, IResult> handler, string[]? roles = null)
    {
        var user = Caller(ctx, env.Store);
        if (user is null) return Err(401, "Your session has expired. Please log in again.");
        if (user.IsSuspended) return Err(403, $"This account is suspended: {user.SuspendedReason}");
        if (roles is not null && !roles.Contains(user.Role)) return Err(403, "You don't have permission to do that.");
        return handler(user);
    }

    private static object Auth(Account a, string token, string? trustedDeviceToken = null) =>
        new { token, email = a.Email, trustedDeviceToken, requiresTwoFactor = false, pendingToken = (string?)null, twoFactorMethod = (string?)null };

    private static string IssueToken(Store store, Account a, HttpContext ctx)
    {
        string token = Store.NewToken();
        store.Tokens[token] = a.Id;
        a.LastLoginAt = DateTimeOffset.UtcNow;
        a.LastLoginIp = Ip(ctx);
        return token;
    }

    private static object Me(Store store, Account a)
    {
        var now = DateTimeOffset.UtcNow;
        var ended = store.Sessions.Where(s => s.UserId == a.Id && s.EndedAt is not null).ToList();
        return new
        {
            email = a.Email, tier = a.Tier == "Free" && a.FreeTrialEndsAt > now ? "FreeTrial" : a.Tier, role = a.Role, firstName = a.FirstName, lastName = a.LastName,
            balanceCents = a.BalanceCents, payPerUseRateCentsPerMinute = store.Rate("payPerUseCentsPerMinute"), createdAt = a.CreatedAt,
            adBlockEligible = store.HasPaidAccess(a),
            totalBytesDownloaded = ended.Sum(s => s.BytesDownloaded),
            totalBytesUploaded = ended.Sum(s => s.BytesUploaded),
            needsTermsAcceptance = a.AcceptedTermsVersion < store.TermsVersion,
            subscriptionBillingInterval = a.SubscriptionInterval,
            subscriptionRenewsAt = a.SubscriptionRenewsAt,
            subscriptionCancelAtPeriodEnd = a.SubscriptionCancelAtPeriodEnd,
            needsFreeTrialEndedNotice = a.FreeTrialEndsAt <= now && !a.FreeTrialEndAcknowledged,
            freeTrialEndsAt = a.FreeTrialEndsAt > now ? a.FreeTrialEndsAt : null,
        };
    }

    private static void SendEmailCode(Env env, Account a, string code) =>
        // No mail leaves this machine: the code goes to the stand-in's log instead.
        env.Log.LogWarning("E-mail code for {Email}: {Code}", a.Email, code);

    public static void MapAuth(RouteGroupBuilder api, Env env)
    {
        var store = env.Store;

        api.MapPost("/auth/signup", (HttpContext ctx, SignupBody b) =>
        {
            if (store.BannedIps.Any(x => x.IpAddress == Ip(ctx))) return Err(403, "Sign-ups from your network are blocked.");
            string email = b.Email?.Trim() ?? "";
            if (!email.Contains('@')) return Err(400, "Enter a valid e-mail address.");
            if ((b.Password ?? "").Length < 8) return Err(400, "The password must be at least 8 characters.");
            if (string.IsNullOrWhiteSpace(b.FirstName)) return Err(400, "Enter your first name.");
            if (!b.AcceptedTerms) return Err(400, "You must accept the Terms of Service to create an account.");
            if (store.FindAccount(email) is not null) return Err(409, "An account with this e-mail already exists.");
            Account? referrer = null;
            PromoCode? promo = null;
            if (!string.IsNullOrWhiteSpace(b.ReferralCode))
            {
                // The app's field takes a referral code or a promo code ("REFERRAL OR PROMO CODE").
                referrer = store.Accounts.FirstOrDefault(a => string.Equals(a.ReferralCode, b.ReferralCode.Trim(), StringComparison.OrdinalIgnoreCase));
                promo = referrer is null ? store.PromoCodes.FirstOrDefault(p => string.Equals(p.Code, b.ReferralCode.Trim(), StringComparison.OrdinalIgnoreCase)
                    && p.IsActive && !(p.ExpiresAt < DateTimeOffset.UtcNow) && !(p.RedemptionCount >= p.MaxRedemptions)) : null;
                if (referrer is null && promo is null) return Err(400, "That referral code doesn't exist.");
            }
            var account = store.AddAccount(email, b.Password!, b.FirstName.Trim(), b.LastName?.Trim() ?? "", referrer?.Id);
            if (promo is not null && account.RedeemedPromoCodes.Add(promo.Id))
            {
                promo.RedemptionCount++;
                account.BalanceCents += promo.AmountCents;
            }
            account.AcceptedTermsVersion = store.TermsVersion;
            if (b.StartFreeTrial) account.FreeTrialEndsAt = DateTimeOffset.UtcNow.AddDays(store.Rate("freeTrialDays"));
            return Results.Ok(Auth(account, IssueToken(store, account, ctx)));
        });

        api.MapPost("/auth/login", (HttpContext ctx, LoginBody b) =>
        {
            if (store.BannedIps.Any(x => x.IpAddress == Ip(ctx))) return Err(403, "Sign-ins from your network are blocked.");
            var account = store.FindAccount(b.Email?.Trim() ?? "");
            if (account is null || !Store.CheckPassword(account, b.Password ?? "")) return Err(401, "Wrong e-mail or password.");
            if (account.IsSuspended) return Err(403, $"This account is suspended: {account.SuspendedReason}");
            bool trusted = b.TrustedDeviceToken is { } t && store.TrustedDevices.TryGetValue(t, out var owner) && owner == account.Id;
            if (account.TwoFactorMethod == "None" || trusted) return Results.Ok(Auth(account, IssueToken(store, account, ctx)));

            string pendingToken = Store.NewToken();
            var pending = new PendingLogin(account.Id, DateTimeOffset.UtcNow.AddMinutes(10));
            if (account.TwoFactorMethod == "Email")
            {
                pending.EmailCode = Store.NewDigits();
                SendEmailCode(env, account, pending.EmailCode);
            }
            store.PendingLogins[pendingToken] = pending;
            return Results.Ok(new { token = (string?)null, email = account.Email, trustedDeviceToken = (string?)null, requiresTwoFactor = true, pendingToken, twoFactorMethod = account.TwoFactorMethod });
        });

        api.MapPost("/auth/login/verify-2fa", (HttpContext ctx, VerifyBody b) =>
        {
            if (b.PendingToken is null || !store.PendingLogins.TryGetValue(b.PendingToken, out var pending) || pending.ExpiresAt < DateTimeOffset.UtcNow)
                return Err(401, "This sign-in attempt has expired. Please log in again.");
            var account = store.Accounts.First(a => a.Id == pending.UserId);
            string code = b.Code?.Trim() ?? "";
            bool ok = account.TwoFactorMethod == "Email" ? code == pending.EmailCode : account.TotpSecret is { } secret && Totp.Verify(secret, code);
            if (!ok) return Err(400, "That code is not correct.");
            store.PendingLogins.Remove(b.PendingToken);
            string? trustedDeviceToken = null;
            if (b.RememberDevice)
            {
                trustedDeviceToken = Store.NewToken();
                store.TrustedDevices[trustedDeviceToken] = account.Id;
            }
            return Results.Ok(Auth(account, IssueToken(store, account, ctx), trustedDeviceToken));
        });

        api.MapPost("/auth/login/resend-2fa-code", (PendingBody b) =>
        {
            if (b.PendingToken is null || !store.PendingLogins.TryGetValue(b.PendingToken, out var pending) || pending.ExpiresAt < DateTimeOffset.UtcNow)
                return Err(401, "This sign-in attempt has expired. Please log in again.");
            if (pending.EmailCode is null) return Err(400, "Authenticator codes can't be resent.");
            pending.EmailCode = Store.NewDigits();
            SendEmailCode(env, store.Accounts.First(a => a.Id == pending.UserId), pending.EmailCode);
            return Results.Ok();
        });

        api.MapGet("/auth/me", (HttpContext ctx) => As(ctx, env, u => Results.Ok(Me(store, u))));

        api.MapPost("/auth/accept-terms", (HttpContext ctx) => As(ctx, env, u =>
        {
            u.AcceptedTermsVersion = store.TermsVersion;
            return Results.Ok(Me(store, u));
        }));

        api.MapPost("/auth/acknowledge-free-trial-ended", (HttpContext ctx) => As(ctx, env, u =>
        {
            u.FreeTrialEndAcknowledged = true;
            return Results.Ok();
        }));

        api.MapPost("/auth/update-last-name", (HttpContext ctx, LastNameBody b) => As(ctx, env, u =>
        {
            if (string.IsNullOrWhiteSpace(b.LastName)) return Err(400, "Enter a last name.");
            u.LastName = b.LastName.Trim();
            return Results.Ok(Me(store, u));
        }));

        api.MapGet("/auth/2fa/status", (HttpContext ctx) => As(ctx, env, u => Results.Ok(new { method = u.TwoFactorMethod })));

        api.MapPost("/auth/2fa/totp/setup", (HttpContext ctx) => As(ctx, env, u =>
        {
            u.PendingTotpSecret = Totp.NewSecret();
            return Results.Ok(new
            {
                secret = u.PendingTotpSecret,
                otpAuthUri = $"otpauth://totp/NorvaDex:{Uri.EscapeDataString(u.Email)}?secret={u.PendingTotpSecret}&issuer=NorvaDex",
            });
        }));

        api.MapPost("/auth/2fa/totp/enable", (HttpContext ctx, CodeBody b) => As(ctx, env, u =>
        {
            if (u.PendingTotpSecret is null) return Err(400, "Start the authenticator setup first.");
            if (!Totp.Verify(u.PendingTotpSecret, b.Code ?? "")) return Err(400, "That code is not correct.");
            (u.TotpSecret, u.PendingTotpSecret, u.TwoFactorMethod) = (u.PendingTotpSecret, null, "Totp");
            return Results.Ok();
        }));

        api.MapPost("/auth/2fa/email/setup", (HttpContext ctx) => As(ctx, env, u =>
        {
            u.PendingEmailCode = Store.NewDigits();
            SendEmailCode(env, u, u.PendingEmailCode);
            return Results.Ok();
        }));

        api.MapPost("/auth/2fa/email/enable", (HttpContext ctx, CodeBody b) => As(ctx, env, u =>
        {
            if (u.PendingEmailCode is null) return Err(400, "Ask for an e-mail code first.");
            if (b.Code?.Trim() != u.PendingEmailCode) return Err(400, "That code is not correct.");
            (u.PendingEmailCode, u.TotpSecret, u.TwoFactorMethod) = (null, null, "Email");
            return Results.Ok();
        }));

        api.MapPost("/auth/2fa/disable", (HttpContext ctx, PasswordBody b) => As(ctx, env, u =>
        {
            if (!Store.CheckPassword(u, b.Password ?? "")) return Err(400, "Wrong password.");
            (u.TwoFactorMethod, u.TotpSecret) = ("None", null);
            return Results.Ok();
        }));
    }

    private static bool IsAdmin(Account u) => AdminRoles.Contains(u.Role);

    private static bool CanSee(Store store, Account u, Server s, bool testMode) =>
        s.DedicatedOwnerId is not { } owner || owner == u.Id || (owner == u.FamilyOwnerId && !u.FamilyPaused) || (testMode && IsAdmin(u));

    private static object ServerRow(Store store, Account u, Server s)
    {
        int load = store.Sessions.Count(x => x.ServerId == s.Id && x.EndedAt is null) * 100 / Math.Max(1, s.Capacity);
        string? ownerEmail = s.DedicatedOwnerId is { } o && o != u.Id ? store.Accounts.FirstOrDefault(a => a.Id == o)?.Email : null;
        return new
        {
            id = s.Id, name = s.Name, region = s.Region, state = "Online", tier = s.Tier,
            accessible = s.DedicatedOwnerId is not null || s.Tier == "Standard" || store.HasPaidAccess(u),
            host = s.Host,
            is_dedicated = s.DedicatedOwnerId is not null,
            is_p2p_friendly = s.IsP2PFriendly,
            load_percent = load,
            load_label = load < 40 ? "Low" : load < 75 ? "Medium" : "High",
            shared_by_family_owner_email = s.DedicatedOwnerId == u.FamilyOwnerId ? ownerEmail : null,
            test_owner_email = s.DedicatedOwnerId != u.FamilyOwnerId ? ownerEmail : null,
        };
    }

    private static IResult EndSession(Store store, Session session)
    {
        session.EndedAt = DateTimeOffset.UtcNow;
        var account = store.Accounts.FirstOrDefault(a => a.Id == session.UserId);
        if (account?.Tier == "PayPerUse")
        {
            // Pay per use is charged per started minute, out of the balance.
            int minutes = (int)Math.Ceiling((session.EndedAt.Value - session.StartedAt).TotalMinutes);
            account.BalanceCents -= Math.Min(account.BalanceCents, minutes * store.Rate("payPerUseCentsPerMinute"));
        }
        return Results.Ok();
    }

    public static void MapVpn(RouteGroupBuilder api, Env env)
    {
        var store = env.Store;

        api.MapGet("/servers", (HttpContext ctx, bool? testMode) => As(ctx, env, u =>
            Results.Ok(store.Servers.Where(s => CanSee(store, u, s, testMode == true)).Select(s => ServerRow(store, u, s)))));

        api.MapGet("/connections/whereami", (HttpContext ctx) => Results.Ok(new { ip = Ip(ctx) }));

        api.MapPost("/connections/connect", (HttpContext ctx, ConnectBody b) => As(ctx, env, u =>
        {
            var server = store.Servers.FirstOrDefault(s => s.Id == b.ServerId && CanSee(store, u, s, testMode: true));
            if (server is null) return Err(404, "That server doesn't exist.");
            if (server.DedicatedOwnerId is null && server.Tier != "Standard" && !store.HasPaidAccess(u))
                return Err(403, "Your plan doesn't include this server. Upgrade to use it.");
            if (u.Tier == "PayPerUse" && u.BalanceCents <= 0) return Err(402, "Your balance is empty. Top up to connect.");
            byte[]? key = null;
            try { key = Convert.FromBase64String(b.ClientPublicKey ?? ""); } catch (FormatException) { }
            if (key?.Length != 32) return Err(400, "The device key is not a valid WireGuard public key.");

            var device = store.Devices.FirstOrDefault(d => d.UserId == u.Id && d.PublicKey == b.ClientPublicKey);
            if (device is null)
            {
                device = new Device { UserId = u.Id, PublicKey = b.ClientPublicKey!, AssignedIp = store.NextDeviceIp() };
                store.Devices.Add(device);
            }
            (device.LastConnectedAt, device.LastServerId) = (DateTimeOffset.UtcNow, server.Id);
            // The sign-in this device connects with, which removing the device ends.
            device.Token = ctx.Request.Headers.Authorization.ToString()["Bearer ".Length..];
            var session = new Session { UserId = u.Id, DeviceId = device.Id, ServerId = server.Id, AdBlock = b.AdBlockEnabled && store.HasPaidAccess(u) };
            store.Sessions.Add(session);
            return Results.Ok(new
            {
                sessionId = session.Id,
                serverPublicKey = server.PublicKey,
                serverEndpoint = $"{server.Host}:{server.Port}",
                assignedIp = $"{device.AssignedIp}/32",
                subnet = "10.8.0.0/16",
                dns = "10.8.0.1",
                // The gateway (speed test, diagnostics) is this stand-in, on this machine.
                gatewayIp = Relays.Address.ToString(),
                obfuscation = b.ObfuscationRequested ? new { obfsHost = Relays.Address.ToString(), obfsPort = env.ObfsPort(), fingerprintSha256 = env.Fingerprint } : null,
            });
        }));

        api.MapPost("/connections/disconnect", (HttpContext ctx, SessionBody b) => As(ctx, env, u =>
        {
            var session = store.Sessions.FirstOrDefault(s => s.Id == b.SessionId && s.UserId == u.Id);
            if (session is null) return Err(404, "No such session.");
            return session.EndedAt is null ? EndSession(store, session) : Results.Ok();
        }));

        api.MapGet("/connections/{id:guid}/stats", (HttpContext ctx, Guid id) => As(ctx, env, u =>
        {
            var s = store.Sessions.FirstOrDefault(x => x.Id == id && x.UserId == u.Id);
            if (s is null) return Err(404, "No such session.");
            return Results.Ok(new
            {
                blockingEnabled = s.AdBlock,
                adsBlocked = s.Blocks.Count(x => x.Domain.Category == "Ads"),
                trackersBlocked = s.Blocks.Count(x => x.Domain.Category == "Trackers"),
                estimatedBytesSaved = (long)s.Blocks.Count * store.Rate("bytesSavedPerBlock"),
                bytesDownloaded = s.BytesDownloaded,
                bytesUploaded = s.BytesUploaded,
            });
        }));

        api.MapGet("/connections/{id:guid}/recent-blocks", (HttpContext ctx, Guid id) => As(ctx, env, u =>
        {
            var s = store.Sessions.FirstOrDefault(x => x.Id == id && x.UserId == u.Id);
            if (s is null) return Err(404, "No such session.");
            return Results.Ok(s.Blocks.AsEnumerable().Reverse().Take(50).Select(x => new { domain = x.Domain.Domain, category = x.Domain.Category == "Trackers" ? "tracker" : "ad", blockedAt = x.At }));
        }));

        api.MapGet("/devices", (HttpContext ctx) => As(ctx, env, u => Results.Ok(store.Devices.Where(d => d.UserId == u.Id).Select(d => new
        {
            id = d.Id,
            serverName = store.Servers.FirstOrDefault(s => s.Id == d.LastServerId)?.Name,
            assignedIp = d.AssignedIp,
            createdAt = d.CreatedAt,
            lastConnectedAt = d.LastConnectedAt,
            currentlyConnected = store.Sessions.Any(s => s.DeviceId == d.Id && s.EndedAt is null),
        }))));

        api.MapDelete("/devices/{id:guid}", (HttpContext ctx, Guid id) => As(ctx, env, u =>
        {
            var device = store.Devices.FirstOrDefault(d => d.Id == id && d.UserId == u.Id);
            if (device is null) return Err(404, "No such device.");
            foreach (var s in store.Sessions.Where(s => s.DeviceId == id && s.EndedAt is null)) EndSession(store, s);
            store.Devices.Remove(device);
            store.Tokens.Remove(device.Token);
            return Results.Ok();
        }));
    }

    private static IResult NewCheckout(Store store, HttpContext ctx, Account u, string kind, string detail, int? amountCents = null)
    {
        var checkout = new Checkout(Guid.NewGuid(), u.Id, kind, detail, amountCents, DateTimeOffset.UtcNow);
        store.Checkouts.Add(checkout);
        return Results.Ok(new { checkoutUrl = $"{BaseUrl(ctx)}/checkout/{checkout.Id}" });
    }

    private static object OrderStatus(DedicatedOrder? o) => new
    {
        hasOrder = o is not null, preferredLocation = o?.PreferredLocation, requestedAt = o?.RequestedAt,
        isFulfilled = o?.Server is not null, serverName = o?.Server?.Name, serverRegion = o?.Server?.Region,
        counterOfferLocation = o?.CounterOfferLocation, counterOfferNote = o?.CounterOfferNote,
    };

    public static void MapBilling(RouteGroupBuilder api, Env env)
    {
        var store = env.Store;

        api.MapPost("/subscriptions/checkout", (HttpContext ctx, CheckoutBody b) => As(ctx, env, u =>
        {
            if (b.Tier is not ("Basic" or "Plus" or "Pro")) return Err(400, "Unknown plan.");
            if (b.Interval is not ("Monthly" or "Annual")) return Err(400, "Unknown billing interval.");
            return NewCheckout(store, ctx, u, "subscription", $"{b.Tier} ({b.Interval})");
        }));

        api.MapPost("/subscriptions/cancel", (HttpContext ctx) => As(ctx, env, u =>
        {
            if (u.SubscriptionRenewsAt is null) return Err(400, "You have no active subscription.");
            u.SubscriptionCancelAtPeriodEnd = true;
            return Results.Ok();
        }));

        api.MapPost("/subscriptions/resume", (HttpContext ctx) => As(ctx, env, u =>
        {
            if (u.SubscriptionRenewsAt is null) return Err(400, "You have no active subscription.");
            if (!u.SubscriptionCancelAtPeriodEnd) return Err(400, "Your subscription is not cancelled.");
            u.SubscriptionCancelAtPeriodEnd = false;
            return Results.Ok();
        }));

        api.MapPost("/subscriptions/topup", (HttpContext ctx, AmountBody b) => As(ctx, env, u =>
            b.AmountCents <= 0 ? Err(400, "Enter an amount above zero.") : NewCheckout(store, ctx, u, "topup", $"Top-up of {b.AmountCents / 100.0:0.00}", b.AmountCents)));

        api.MapPost("/subscriptions/family/checkout", (HttpContext ctx) => As(ctx, env, u => NewCheckout(store, ctx, u, "family", "Family plan")));

        api.MapPost("/subscriptions/dedicated-server/order", (HttpContext ctx, LocationBody b) => As(ctx, env, u =>
        {
            if (string.IsNullOrWhiteSpace(b.PreferredLocation)) return Err(400, "Enter a preferred location.");
            if (store.Orders.Any(o => o.UserId == u.Id)) return Err(409, "You already have a dedicated-server order.");
            store.Orders.Add(new DedicatedOrder { UserId = u.Id, PreferredLocation = b.PreferredLocation.Trim() });
            return NewCheckout(store, ctx, u, "dedicated", $"Dedicated server in {b.PreferredLocation.Trim()}");
        }));

        api.MapGet("/subscriptions/dedicated-server/status", (HttpContext ctx) => As(ctx, env, u =>
            Results.Ok(OrderStatus(store.Orders.FirstOrDefault(o => o.UserId == u.Id)))));

        api.MapPost("/subscriptions/dedicated-server/counter-offer/accept", (HttpContext ctx) => As(ctx, env, u =>
        {
            var order = store.Orders.FirstOrDefault(o => o.UserId == u.Id);
            if (order?.CounterOfferLocation is null) return Err(400, "There is no counter-offer to accept.");
            (order.PreferredLocation, order.CounterOfferLocation, order.CounterOfferNote, order.CounterOfferAt) = (order.CounterOfferLocation, null, null, null);
            order.RequestedAt = DateTimeOffset.UtcNow;
            return Results.Ok();
        }));

        api.MapPost("/subscriptions/dedicated-server/counter-offer/decline", (HttpContext ctx, AlternateBody b) => As(ctx, env, u =>
        {
            var order = store.Orders.FirstOrDefault(o => o.UserId == u.Id);
            if (order?.CounterOfferLocation is null) return Err(400, "There is no counter-offer to decline.");
            if (!string.IsNullOrWhiteSpace(b.AlternateLocation)) order.PreferredLocation = b.AlternateLocation.Trim();
            (order.CounterOfferLocation, order.CounterOfferNote, order.CounterOfferAt) = (null, null, null);
            order.RequestedAt = DateTimeOffset.UtcNow;
            return Results.Ok();
        }));

        api.MapPost("/promo-codes/redeem", (HttpContext ctx, CodeBody b) => As(ctx, env, u =>
        {
            var promo = store.PromoCodes.FirstOrDefault(p => string.Equals(p.Code, b.Code?.Trim(), StringComparison.OrdinalIgnoreCase));
            if (promo is null) return Err(404, "That promo code doesn't exist.");
            if (!promo.IsActive) return Err(400, "This promo code is no longer active.");
            if (promo.ExpiresAt < DateTimeOffset.UtcNow) return Err(400, "This promo code has expired.");
            if (promo.RedemptionCount >= promo.MaxRedemptions) return Err(400, "This promo code has been fully redeemed.");
            if (!u.RedeemedPromoCodes.Add(promo.Id)) return Err(409, "You already redeemed this promo code.");
            promo.RedemptionCount++;
            u.BalanceCents += promo.AmountCents;
            return Results.Ok();
        }));

        api.MapGet("/referrals/me", (HttpContext ctx) => As(ctx, env, u =>
        {
            var referred = store.Accounts.Where(a => a.ReferredBy == u.Id).ToList();
            int converted = referred.Count(a => a.Tier != "Free");
            return Results.Ok(new
            {
                code = u.ReferralCode, link = $"{BaseUrl(ctx)}/r/{u.ReferralCode}", clickCount = u.ReferralClicks,
                referredCount = referred.Count, convertedCount = converted, totalEarnedCents = converted * store.Rate("referralRewardCents"),
            });
        }));

        api.MapGet("/ads/config", (HttpContext ctx) =>
        {
            var ads = store.Seed.Ads;
            return Results.Ok(new
            {
                enabled = store.FlagOn("ads"), adTestMode = store.FlagOn("adtestmode"),
                adSensePublisherId = ads["adSensePublisherId"], adSenseSlotId = ads["adSenseSlotId"],
                adMobBannerUnitId = ads["adMobBannerUnitId"],
                adMobServersBannerUnitId = ads["adMobServersBannerUnitId"], adMobServersBannerUnitId2 = ads["adMobServersBannerUnitId2"], adMobServersBannerUnitId3 = ads["adMobServersBannerUnitId3"],
                adMobAccountBannerUnitId = ads["adMobAccountBannerUnitId"], adMobAccountBannerUnitId2 = ads["adMobAccountBannerUnitId2"], adMobAccountBannerUnitId3 = ads["adMobAccountBannerUnitId3"],
                adMobSupportBannerUnitId = ads["adMobSupportBannerUnitId"], adMobSupportBannerUnitId2 = ads["adMobSupportBannerUnitId2"],
                adMobConnectGateUnitId = ads["adMobConnectGateUnitId"], adMobConnectGateUnitId2 = ads["adMobConnectGateUnitId2"], adMobConnectGateUnitId3 = ads["adMobConnectGateUnitId3"],
                adMobLoginBannerUnitId = ads["adMobLoginBannerUnitId"], adMobLoginBannerUnitId2 = ads["adMobLoginBannerUnitId2"],
                houseAdUrl = $"{BaseUrl(ctx)}/house-ad",
            });
        });
    }

    private static object Member(Account a) => new { userId = a.Id, email = a.Email, joinedAt = a.FamilyJoinedAt, isPaused = a.FamilyPaused };

    private static object TicketDto(Store store, Ticket t)
    {
        string? EmailOf(Guid id) => store.Accounts.FirstOrDefault(a => a.Id == id)?.Email;
        return new
        {
            id = t.Id, userEmail = EmailOf(t.UserId), subject = t.Subject, message = t.Message, status = t.Status, createdAt = t.CreatedAt,
            userLastReadAt = t.UserLastReadAt, supportLastReadAt = t.SupportLastReadAt,
            replies = t.Replies.Select(r => new { id = r.Id, authorEmail = EmailOf(r.AuthorId), isFromSupport = r.FromSupport, message = r.Message, createdAt = r.At }),
            attachments = t.Attachments.Select(AttachmentDto(store)),
        };
    }

    private static Func<Attachment, object> AttachmentDto(Store store) => a => new
    {
        id = a.Id, fileName = a.FileName, contentType = a.ContentType, sizeBytes = (long)a.Bytes.Length,
        uploadedByEmail = store.Accounts.FirstOrDefault(x => x.Id == a.UploadedBy)?.Email, createdAt = a.CreatedAt,
    };

    public static void MapAccount(RouteGroupBuilder api, Env env)
    {
        var store = env.Store;

        Account? FamilyMember(Account owner, Guid memberId) =>
            store.Accounts.FirstOrDefault(a => a.Id == memberId && a.FamilyOwnerId == owner.Id);

        api.MapGet("/family/status", (HttpContext ctx) => As(ctx, env, u =>
        {
            // A subscribed account owns a family plan; its members share its access.
            bool isOwner = u.Tier == "Subscribed";
            if (isOwner) u.FamilyJoinCode ??= Store.NewCode(8);
            var owner = store.Accounts.FirstOrDefault(a => a.Id == u.FamilyOwnerId);
            return Results.Ok(new
            {
                isOwner, joinCode = isOwner ? u.FamilyJoinCode : null, maxMembers = store.Rate("familyMaxMembers"),
                members = isOwner ? store.Accounts.Where(a => a.FamilyOwnerId == u.Id).Select(Member).ToList() : [],
                isMember = owner is not null, ownerEmail = owner?.Email, isPaused = owner is not null && u.FamilyPaused,
            });
        }));

        api.MapPost("/family/join", (HttpContext ctx, CodeBody b) => As(ctx, env, u =>
        {
            var owner = store.Accounts.FirstOrDefault(a => a.FamilyJoinCode is not null && a.Tier == "Subscribed" && string.Equals(a.FamilyJoinCode, b.Code?.Trim(), StringComparison.OrdinalIgnoreCase));
            if (owner is null) return Err(404, "That family code doesn't exist.");
            if (owner.Id == u.Id) return Err(400, "You own this family plan.");
            if (u.FamilyOwnerId is not null) return Err(409, "You are already in a family plan.");
            if (store.Accounts.Count(a => a.FamilyOwnerId == owner.Id) >= store.Rate("familyMaxMembers")) return Err(400, "This family plan is full.");
            (u.FamilyOwnerId, u.FamilyJoinedAt, u.FamilyPaused) = (owner.Id, DateTimeOffset.UtcNow, false);
            return Results.Ok();
        }));

        api.MapPost("/family/remove/{id:guid}", (HttpContext ctx, Guid id) => As(ctx, env, u =>
        {
            if (FamilyMember(u, id) is not { } m) return Err(404, "That account is not in your family plan.");
            (m.FamilyOwnerId, m.FamilyJoinedAt, m.FamilyPaused) = (null, null, false);
            return Results.Ok();
        }));

        api.MapPost("/family/pause/{id:guid}", (HttpContext ctx, Guid id) => As(ctx, env, u =>
        {
            if (FamilyMember(u, id) is not { } m) return Err(404, "That account is not in your family plan.");
            m.FamilyPaused = true;
            return Results.Ok();
        }));

        api.MapPost("/family/unpause/{id:guid}", (HttpContext ctx, Guid id) => As(ctx, env, u =>
        {
            if (FamilyMember(u, id) is not { } m) return Err(404, "That account is not in your family plan.");
            m.FamilyPaused = false;
            return Results.Ok();
        }));

        api.MapPost("/family/leave", (HttpContext ctx) => As(ctx, env, u =>
        {
            if (u.FamilyOwnerId is null) return Err(400, "You are not in a family plan.");
            (u.FamilyOwnerId, u.FamilyJoinedAt, u.FamilyPaused) = (null, null, false);
            return Results.Ok();
        }));

        api.MapGet("/tickets/mine", (HttpContext ctx) => As(ctx, env, u =>
            Results.Ok(store.Tickets.Where(t => t.UserId == u.Id).OrderByDescending(t => t.CreatedAt).Select(t => TicketDto(store, t)))));

        api.MapPost("/tickets", (HttpContext ctx, TicketBody b) => As(ctx, env, u =>
        {
            if (string.IsNullOrWhiteSpace(b.Subject) || string.IsNullOrWhiteSpace(b.Message)) return Err(400, "Enter a subject and a message.");
            var ticket = new Ticket { UserId = u.Id, Subject = b.Subject.Trim(), Message = b.Message.Trim(), UserLastReadAt = DateTimeOffset.UtcNow };
            store.Tickets.Add(ticket);
            return Results.Ok(TicketDto(store, ticket));
        }));

        Ticket? VisibleTicket(Account u, Guid id) =>
            store.Tickets.FirstOrDefault(t => t.Id == id && (t.UserId == u.Id || StaffRoles.Contains(u.Role)));

        api.MapPost("/tickets/{id:guid}/reply", (HttpContext ctx, Guid id, MessageBody b) => As(ctx, env, u =>
        {
            if (VisibleTicket(u, id) is not { } t) return Err(404, "No such ticket.");
            if (string.IsNullOrWhiteSpace(b.Message)) return Err(400, "Enter a message.");
            bool fromSupport = t.UserId != u.Id;
            var now = DateTimeOffset.UtcNow;
            t.Replies.Add((Guid.NewGuid(), u.Id, fromSupport, b.Message.Trim(), now));
            // The side that wrote the reply has read the ticket up to it.
            if (fromSupport) t.SupportLastReadAt = now;
            else t.UserLastReadAt = now;
            return Results.Ok();
        }));

        api.MapPost("/tickets/{id:guid}/mark-read", (HttpContext ctx, Guid id) => As(ctx, env, u =>
        {
            if (VisibleTicket(u, id) is not { } t) return Err(404, "No such ticket.");
            if (t.UserId == u.Id) t.UserLastReadAt = DateTimeOffset.UtcNow;
            else t.SupportLastReadAt = DateTimeOffset.UtcNow;
            return Results.Ok();
        }));

        api.MapPost("/tickets/{id:guid}/attachments", async (HttpContext ctx, Guid id) =>
        {
            var form = ctx.Request.HasFormContentType ? await ctx.Request.ReadFormAsync() : null;
            var file = form?.Files.GetFile("file");
            byte[] bytes = [];
            if (file is not null)
            {
                using var ms = new MemoryStream();
                await file.CopyToAsync(ms);
                bytes = ms.ToArray();
            }
            return As(ctx, env, u =>
            {
                if (VisibleTicket(u, id) is not { } t) return Err(404, "No such ticket.");
                if (file is null) return Err(400, "Attach a file in the form field \"file\".");
                var attachment = new Attachment(Guid.NewGuid(), file.FileName, file.ContentType ?? "application/octet-stream", bytes, u.Id, DateTimeOffset.UtcNow);
                t.Attachments.Add(attachment);
                return Results.Ok(AttachmentDto(store)(attachment));
            });
        }).DisableAntiforgery();

        api.MapGet("/tickets/{id:guid}/attachments/{attachmentId:guid}", (HttpContext ctx, Guid id, Guid attachmentId) => As(ctx, env, u =>
        {
            var attachment = VisibleTicket(u, id)?.Attachments.FirstOrDefault(a => a.Id == attachmentId);
            return attachment is null ? Err(404, "No such attachment.") : Results.File(attachment.Bytes, attachment.ContentType, attachment.FileName);
        }));

        object ConsoleStatus(Account u) => new
        {
            eligible = ConsoleEligible(u), host = Relays.Address.ToString(), port = store.Rate("consoleProxyPort"), username = ConsoleUser(u),
            activeWhitelist = u.ProxyWhitelist.Where(w => w.ExpiresAt > DateTimeOffset.UtcNow).Select(w => new { ipAddress = w.Ip, expiresAt = w.ExpiresAt }),
        };
        bool ConsoleEligible(Account u) => store.FlagOn("consoleproxy") && store.HasPaidAccess(u);
        string ConsoleUser(Account u) => "np-" + u.Id.ToString("N")[..12];
        object Credential(Account u) => new { username = ConsoleUser(u), password = u.ConsoleProxyPassword, host = Relays.Address.ToString(), port = store.Rate("consoleProxyPort") };

        api.MapGet("/console-proxy/status", (HttpContext ctx) => As(ctx, env, u => Results.Ok(ConsoleStatus(u))));

        api.MapPost("/console-proxy/credential/generate", (HttpContext ctx) => As(ctx, env, u =>
        {
            if (!ConsoleEligible(u)) return Err(402, "The console proxy is not available on your plan.");
            u.ConsoleProxyPassword = Store.NewCode(16);
            return Results.Ok(Credential(u));
        }));

        api.MapPost("/console-proxy/credential/password", (HttpContext ctx, PasswordBody b) => As(ctx, env, u =>
        {
            if (!ConsoleEligible(u)) return Err(402, "The console proxy is not available on your plan.");
            if ((b.Password ?? "").Length < 8) return Err(400, "The password must be at least 8 characters.");
            u.ConsoleProxyPassword = b.Password;
            return Results.Ok(Credential(u));
        }));

        api.MapPost("/console-proxy/whitelist/activate", (HttpContext ctx) => As(ctx, env, u =>
        {
            if (!ConsoleEligible(u)) return Err(402, "The console proxy is not available on your plan.");
            string ip = Ip(ctx);
            var expiresAt = DateTimeOffset.UtcNow.AddHours(store.Rate("proxyWhitelistHours"));
            u.ProxyWhitelist.RemoveAll(w => w.Ip == ip);
            u.ProxyWhitelist.Add((ip, expiresAt));
            return Results.Ok(new { ipAddress = ip, expiresAt });
        }));

        api.MapGet("/console-proxy/third-party", (HttpContext ctx) => As(ctx, env, u =>
            !store.HasPaidAccess(u)
                ? Err(402, "Third-party proxies need a paid plan.")
                : Results.Ok(store.Seed.ThirdPartyProxies.Select(p => new { id = p.Id, provider = p.Provider, label = p.Label, protocol = p.Protocol, lastCheckLatencyMs = (int?)null }))));

        api.MapPost("/console-proxy/third-party/{id:guid}/token", (HttpContext ctx, Guid id) => As(ctx, env, u =>
        {
            if (!store.HasPaidAccess(u)) return Err(402, "Third-party proxies need a paid plan.");
            if (!store.Seed.ThirdPartyProxies.Any(p => p.Id == id)) return Err(404, "No such proxy.");
            string token = Store.NewToken();
            store.ProxyTokens[token] = new ProxyToken(u.Id, id, DateTimeOffset.UtcNow.AddHours(1));
            return Results.Ok(new { token, relayHost = Relays.Address.ToString(), relayPort = env.SocksPort(), relayUsername = u.Id.ToString("N") });
        }));

        api.MapGet("/device-security/status", (HttpContext ctx) => As(ctx, env, u => Results.Ok(new { eligible = store.HasPaidAccess(u) })));

        api.MapPost("/device-security/theft-alert", (HttpContext ctx, TheftBody b) => As(ctx, env, u =>
        {
            if (!store.HasPaidAccess(u)) return Err(402, "Theft alerts need a paid plan.");
            if (string.IsNullOrWhiteSpace(b.Reason)) return Err(400, "Missing reason.");
            // Stands in for the alert e-mail to the account holder.
            string alert = $"Theft alert for {u.Email}: {b.Reason} on {b.Platform} {b.Detail}".TrimEnd();
            env.Log.LogWarning("{Alert}", alert);
            return Results.Ok();
        }));

        object BreachList(Account u) => u.Breaches.Select(x => new { name = x.Name, domain = x.Domain, breachDate = x.BreachDate, pwnCount = x.PwnCount, dataClasses = x.DataClasses }).ToList();

        api.MapGet("/breach-monitoring/status", (HttpContext ctx) => As(ctx, env, u =>
            Results.Ok(new { configured = true, lastCheckedAt = u.BreachCheckedAt, breaches = BreachList(u) })));

        api.MapPost("/breach-monitoring/check", (HttpContext ctx) => As(ctx, env, u =>
        {
            // One check a minute per account, as the breach service's rate limit.
            if (u.BreachCheckedAt > DateTimeOffset.UtcNow.AddMinutes(-1))
                return Results.Ok(new { configured = true, rateLimited = true, errorMessage = "You checked less than a minute ago. Try again shortly.", lastCheckedAt = u.BreachCheckedAt, breaches = BreachList(u) });
            string domain = u.Email[(u.Email.IndexOf('@') + 1)..];
            u.Breaches = store.Seed.Breaches.Where(x => x.EmailDomains.Contains(domain, StringComparer.OrdinalIgnoreCase)).ToList();
            u.BreachCheckedAt = DateTimeOffset.UtcNow;
            return Results.Ok(new { configured = true, rateLimited = false, errorMessage = (string?)null, lastCheckedAt = u.BreachCheckedAt, breaches = BreachList(u) });
        }));
    }

    public static void MapAdmin(RouteGroupBuilder api, Env env)
    {
        var store = env.Store;
        var admin = api.MapGroup("/admin");

        // An admin manages users and support staff; only an owner touches admins and owners.
        IResult OnUser(HttpContext ctx, Guid id, Func<Account, Account, IResult> handler) => As(ctx, env, u =>
        {
            var target = store.Accounts.FirstOrDefault(a => a.Id == id);
            if (target is null) return Err(404, "No such user.");
            if (u.Role != "Owner" && IsAdmin(target)) return Err(403, "Only an owner can change an admin or owner account.");
            return handler(u, target);
        }, AdminRoles);

        admin.MapGet("/users", (HttpContext ctx) => As(ctx, env, u => Results.Ok(store.Accounts.Select(a => new
        {
            id = a.Id, email = a.Email, firstName = a.FirstName, lastName = a.LastName, tier = a.Tier, role = a.Role,
            isSuspended = a.IsSuspended, suspendedReason = a.SuspendedReason ?? "", stripeCustomerId = "", createdAt = a.CreatedAt,
            balanceCents = a.BalanceCents, lastLoginAt = a.LastLoginAt, lastLoginIp = a.LastLoginIp ?? "",
        })), AdminRoles));

        admin.MapPost("/users/{id:guid}/suspend", (HttpContext ctx, Guid id, ReasonBody b) => OnUser(ctx, id, (u, t) =>
        {
            if (t.Id == u.Id) return Err(400, "You can't suspend yourself.");
            (t.IsSuspended, t.SuspendedReason) = (true, string.IsNullOrWhiteSpace(b.Reason) ? "No reason given" : b.Reason.Trim());
            return Results.Ok();
        }));

        admin.MapPost("/users/{id:guid}/unsuspend", (HttpContext ctx, Guid id) => OnUser(ctx, id, (u, t) =>
        {
            (t.IsSuspended, t.SuspendedReason) = (false, null);
            return Results.Ok();
        }));

        admin.MapPost("/users/{id:guid}/role", (HttpContext ctx, Guid id, RoleBody b) => OnUser(ctx, id, (u, t) =>
        {
            string[] allowed = u.Role == "Owner" ? ["User", "Support", "Admin", "Owner"] : ["User", "Support"];
            if (!allowed.Contains(b.Role)) return Err(403, $"You can't give the role {b.Role}.");
            t.Role = b.Role!;
            return Results.Ok();
        }));

        admin.MapPost("/users/{id:guid}/tier", (HttpContext ctx, Guid id, TierBody b) => OnUser(ctx, id, (u, t) =>
        {
            if (b.Tier is not ("Free" or "Subscribed" or "PayPerUse")) return Err(400, $"Unknown tier {b.Tier}.");
            t.Tier = b.Tier;
            bool subscribed = b.Tier == "Subscribed";
            t.SubscriptionInterval = subscribed ? "monthly" : null;
            t.SubscriptionRenewsAt = subscribed ? DateTimeOffset.UtcNow.AddMonths(1) : null;
            t.SubscriptionCancelAtPeriodEnd = false;
            return Results.Ok();
        }));

        admin.MapPost("/users/{id:guid}/topup", (HttpContext ctx, Guid id, AmountBody b) => OnUser(ctx, id, (u, t) =>
        {
            if (b.AmountCents == 0) return Err(400, "Enter an amount.");
            t.BalanceCents += b.AmountCents;
            env.Log.LogInformation("{Admin} credited {Amount} cents to {User}: {Reason}", u.Email, b.AmountCents, t.Email, b.Reason);
            return Results.Ok();
        }));

        admin.MapDelete("/users/{id:guid}", (HttpContext ctx, Guid id) => As(ctx, env, u =>
        {
            var t = store.Accounts.FirstOrDefault(a => a.Id == id);
            if (t is null) return Err(404, "No such user.");
            if (t.Id == u.Id) return Err(400, "You can't delete yourself.");
            store.Accounts.Remove(t);
            foreach (var key in store.Tokens.Where(p => p.Value == id).Select(p => p.Key).ToList()) store.Tokens.Remove(key);
            foreach (var s in store.Sessions.Where(s => s.UserId == id && s.EndedAt is null)) s.EndedAt = DateTimeOffset.UtcNow;
            store.Devices.RemoveAll(d => d.UserId == id);
            store.Orders.RemoveAll(o => o.UserId == id);
            store.Servers.RemoveAll(s => s.DedicatedOwnerId == id);
            foreach (var m in store.Accounts.Where(a => a.FamilyOwnerId == id)) (m.FamilyOwnerId, m.FamilyJoinedAt) = (null, null);
            return Results.Ok();
        }, ["Owner"]));

        admin.MapGet("/dedicated-server-orders", (HttpContext ctx) => As(ctx, env, u => Results.Ok(store.Orders.Select(o => new
        {
            user_id = o.UserId, email = store.Accounts.FirstOrDefault(a => a.Id == o.UserId)?.Email, preferred_location = o.PreferredLocation,
            requested_at = o.RequestedAt, is_fulfilled = o.Server is not null, server_id = o.Server?.Id, server_name = o.Server?.Name,
            server_region = o.Server?.Region, server_public_endpoint = o.Server is { } s ? $"{s.Host}:{s.Port}" : null,
            server_public_key = o.Server?.PublicKey, peer_agent_base_url = o.PeerAgentBaseUrl, peer_agent_api_key = o.PeerAgentApiKey,
            counter_offer_location = o.CounterOfferLocation, counter_offer_note = o.CounterOfferNote, counter_offer_at = o.CounterOfferAt,
        })), AdminRoles));

        IResult OnOrder(HttpContext ctx, Guid userId, Func<DedicatedOrder, IResult> handler) => As(ctx, env, u =>
            store.Orders.FirstOrDefault(o => o.UserId == userId) is { } order ? handler(order) : Err(404, "No order for that user."), AdminRoles);

        IResult ApplyServer(DedicatedOrder order, FulfillBody b)
        {
            if (string.IsNullOrWhiteSpace(b.Name) || string.IsNullOrWhiteSpace(b.PublicEndpoint) || string.IsNullOrWhiteSpace(b.ServerPublicKey))
                return Err(400, "Name, public endpoint and server public key are required.");
            string[] hostPort = b.PublicEndpoint.Trim().Split(':');
            if (hostPort.Length != 2 || !int.TryParse(hostPort[1], out int port)) return Err(400, "The public endpoint must be host:port.");
            var server = order.Server ?? new Server { Id = Guid.NewGuid(), Tier = "HighSpeed", DedicatedOwnerId = order.UserId, Capacity = 5 };
            (server.Name, server.Region, server.Host, server.Port, server.PublicKey) = (b.Name.Trim(), b.Region?.Trim() ?? "", hostPort[0], port, b.ServerPublicKey.Trim());
            if (order.Server is null) store.Servers.Add(server);
            (order.Server, order.PeerAgentBaseUrl, order.PeerAgentApiKey) = (server, b.PeerAgentBaseUrl, b.PeerAgentApiKey);
            (order.CounterOfferLocation, order.CounterOfferNote, order.CounterOfferAt) = (null, null, null);
            return Results.Ok();
        }

        admin.MapPost("/dedicated-server-orders/{userId:guid}/fulfill", (HttpContext ctx, Guid userId, FulfillBody b) => OnOrder(ctx, userId, o =>
            o.Server is not null ? Err(409, "This order is already fulfilled.") : ApplyServer(o, b)));

        admin.MapPost("/dedicated-server-orders/{userId:guid}/edit", (HttpContext ctx, Guid userId, FulfillBody b) => OnOrder(ctx, userId, o =>
            o.Server is null ? Err(400, "Fulfill the order first.") : ApplyServer(o, b)));

        admin.MapPost("/dedicated-server-orders/{userId:guid}/cancel", (HttpContext ctx, Guid userId) => OnOrder(ctx, userId, o =>
        {
            if (o.Server is not null) return Err(400, "This order is fulfilled; revoke the server instead.");
            store.Orders.Remove(o);
            return Results.Ok();
        }));

        admin.MapPost("/dedicated-server-orders/{userId:guid}/revoke", (HttpContext ctx, Guid userId) => OnOrder(ctx, userId, o =>
        {
            if (o.Server is not { } server) return Err(400, "This order has no server to revoke.");
            foreach (var s in store.Sessions.Where(s => s.ServerId == server.Id && s.EndedAt is null)) EndSession(store, s);
            store.Servers.Remove(server);
            store.Orders.Remove(o);
            return Results.Ok();
        }));

        admin.MapPost("/dedicated-server-orders/{userId:guid}/counter-offer", (HttpContext ctx, Guid userId, CounterOfferBody b) => OnOrder(ctx, userId, o =>
        {
            if (o.Server is not null) return Err(400, "This order is already fulfilled.");
            if (string.IsNullOrWhiteSpace(b.Location)) return Err(400, "Enter the location to offer.");
            (o.CounterOfferLocation, o.CounterOfferNote, o.CounterOfferAt) = (b.Location.Trim(), b.Note, DateTimeOffset.UtcNow);
            return Results.Ok();
        }));

        admin.MapGet("/banned-ips", (HttpContext ctx) => As(ctx, env, u => Results.Ok(store.BannedIps.Select(x => new
        {
            id = x.Id, ip_address = x.IpAddress, reason = x.Reason, banned_by_email = x.BannedByEmail, banned_at = x.BannedAt,
        })), AdminRoles));

        admin.MapPost("/banned-ips", (HttpContext ctx, BanBody b) => As(ctx, env, u =>
        {
            if (!IPAddress.TryParse(b.IpAddress?.Trim(), out var ip)) return Err(400, "Enter a valid IP address.");
            if (store.BannedIps.Any(x => x.IpAddress == ip.ToString())) return Err(409, "That IP address is already banned.");
            store.BannedIps.Add(new BannedIp(Guid.NewGuid(), ip.ToString(), b.Reason, u.Email, DateTimeOffset.UtcNow));
            return Results.Ok();
        }, AdminRoles));

        admin.MapDelete("/banned-ips/{id:guid}", (HttpContext ctx, Guid id) => As(ctx, env, u =>
            store.BannedIps.RemoveAll(x => x.Id == id) == 0 ? Err(404, "No such ban.") : Results.Ok(), AdminRoles));

        admin.MapGet("/promo-codes", (HttpContext ctx) => As(ctx, env, u => Results.Ok(store.PromoCodes.Select(p => new
        {
            id = p.Id, code = p.Code, amountCents = p.AmountCents, maxRedemptions = p.MaxRedemptions, redemptionCount = p.RedemptionCount,
            expiresAt = p.ExpiresAt, isActive = p.IsActive, createdAt = p.CreatedAt,
        })), AdminRoles));

        admin.MapPost("/promo-codes", (HttpContext ctx, PromoBody b) => As(ctx, env, u =>
        {
            if (b.AmountCents <= 0) return Err(400, "The amount must be above zero.");
            // A blank code asks the server to make one up.
            string code = string.IsNullOrWhiteSpace(b.Code) ? Store.NewCode(10) : b.Code.Trim();
            if (store.PromoCodes.Any(p => string.Equals(p.Code, code, StringComparison.OrdinalIgnoreCase))) return Err(409, "That code already exists.");
            store.PromoCodes.Add(new PromoCode { Code = code, AmountCents = b.AmountCents, MaxRedemptions = b.MaxRedemptions, ExpiresAt = b.ExpiresAt });
            return Results.Ok();
        }, AdminRoles));

        IResult SetActive(HttpContext ctx, Guid id, bool active) => As(ctx, env, u =>
        {
            if (store.PromoCodes.FirstOrDefault(p => p.Id == id) is not { } promo) return Err(404, "No such promo code.");
            promo.IsActive = active;
            return Results.Ok();
        }, AdminRoles);

        admin.MapPost("/promo-codes/{id:guid}/deactivate", (HttpContext ctx, Guid id) => SetActive(ctx, id, false));
        admin.MapPost("/promo-codes/{id:guid}/reactivate", (HttpContext ctx, Guid id) => SetActive(ctx, id, true));
        admin.MapDelete("/promo-codes/{id:guid}", (HttpContext ctx, Guid id) => As(ctx, env, u =>
            store.PromoCodes.RemoveAll(p => p.Id == id) == 0 ? Err(404, "No such promo code.") : Results.Ok(), AdminRoles));

        // Feature flags are the owner-only settings tab.
        admin.MapGet("/flags", (HttpContext ctx) => As(ctx, env, u => Results.Ok(store.Flags.Select(f => new
        {
            key = f.Key, enabled = f.Enabled, updatedByEmail = f.UpdatedByEmail, updatedAt = f.UpdatedAt,
        })), ["Owner"]));

        admin.MapPost("/flags/{key}", (HttpContext ctx, string key, EnabledBody b) => As(ctx, env, u =>
        {
            if (store.Flags.FirstOrDefault(f => f.Key == key) is not { } flag) return Err(404, $"Unknown flag {key}.");
            (flag.Enabled, flag.UpdatedByEmail, flag.UpdatedAt) = (b.Enabled, u.Email, DateTimeOffset.UtcNow);
            return Results.Ok();
        }, ["Owner"]));
    }
}
