/*
 * Gives the app one typed async method per backend endpoint, covering sign-up and two-factor
 * login, profile and terms, connection sessions, billing, family plans, devices, support tickets,
 * admin tools, console proxies and breach checks. Most methods follow the same three steps:
 * refresh the Authorization header from SecureStore through AttachAuthAsync, send the request on
 * the single HttpClient this instance owns, then pass the response to ThrowIfFailedAsync and, when
 * a body is expected, to ReadJsonAsync. The header lives on the client's default headers, so every
 * later request inherits it until the next AttachAuthAsync replaces or clears it. GetMeAsync and
 * GetServersAsync run that whole sequence inside WithTransientRetryAsync, so the token is re-read
 * on each retry.
 */
using System.Net.Http.Json;
using System.Text.Json;
using NorvaDex.App.Models;

namespace NorvaDex.App.Services;

/// <summary>
/// Thin HTTP wrapper around the NorvaDex backend REST API. Reads the JWT from
/// <see cref="SecureStore"/> and attaches it as a Bearer token on authenticated requests.
/// All failures bubble up as <see cref="ApiException"/> so the UI can show a readable
/// error message.
/// </summary>
public class ApiClient
{
    /// <summary>
    /// Read once, when the class is first used, so changing the environment variable later has no
    /// effect in a running process. Every request path below starts with a slash, so only the
    /// scheme, host and port of this value count: a base whose path is /v1 still sends /api/servers
    /// to the host root, not to /v1/api/servers.
    /// </summary>
    private static readonly string ApiBaseUrl = Environment.GetEnvironmentVariable("NORVADEX_API_URL") ?? "https://api.tunnelservice.example";

    /// <summary>
    /// Web defaults use camelCase names and case-insensitive matching when reading, so response
    /// properties bind to model properties whatever their letter case. PostAsJsonAsync also uses
    /// web defaults when given no options, so new { PendingToken = x } and new { email } both go
    /// out with camelCase keys ("pendingToken", "email").
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// One client per ApiClient instance; its DefaultRequestHeaders carry the bearer header from
    /// one call to the next, so two instances keep separate header state even though they read the
    /// same store.
    /// </summary>
    private readonly HttpClient _http;
    private readonly SecureStore _secureStore;

    public ApiClient(SecureStore secureStore)
    {
        _secureStore = secureStore;
        // If ApiBaseUrl is not an absolute URI, the Uri constructor throws UriFormatException
        // here, so the failure shows up when the client is created rather than on the first
        // request.
        _http = new HttpClient { BaseAddress = new Uri(ApiBaseUrl) };
    }

    /// <summary>
    /// Reads the token on every call instead of caching it, so a token saved or cleared in
    /// SecureStore after construction takes effect on the next request. A null token removes the
    /// header, so calls made after sign-out carry no credentials instead of the old token. The
    /// change lands on the client's default headers, so it also applies to requests from methods
    /// that don't call this.
    /// </summary>
    private async Task AttachAuthAsync()
    {
        var token = await _secureStore.GetTokenAsync();
        _http.DefaultRequestHeaders.Authorization = token is null
            ? null
            : new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
    }

    public async Task<AuthResponse> SignupAsync(string email, string password, string firstName, string lastName, bool acceptedTerms, string? referralCode = null, bool startFreeTrial = false)
    {
        // Sent without calling AttachAuthAsync. A missing referralCode is written as a JSON null,
        // because web defaults keep null members in the output.
        HttpResponseMessage response = await _http.PostAsJsonAsync("/api/auth/signup", new { email, password, firstName, lastName, acceptedTerms, referralCode, startFreeTrial });
        await ThrowIfFailedAsync(response);
        return await ReadJsonAsync<AuthResponse>(response);
    }

    public async Task<LoginResult> LoginAsync(string email, string password, string? trustedDeviceToken = null)
    {
        // The response type is LoginResult and not AuthResponse, so one login call can end in
        // either a final result or a step that needs VerifyTwoFactorAsync.
        HttpResponseMessage response = await _http.PostAsJsonAsync("/api/auth/login", new { email, password, trustedDeviceToken });
        // Any non-success status throws here, so only a successful response is parsed into
        // LoginResult.
        await ThrowIfFailedAsync(response);
        return await ReadJsonAsync<LoginResult>(response);
    }

    public async Task<AuthResponse> VerifyTwoFactorAsync(string pendingToken, string code, bool rememberDevice = false)
    {
        // The PascalCase member names are written as camelCase keys by the web serializer
        // defaults, the same wire format as the lowercase anonymous members used by LoginAsync.
        HttpResponseMessage response = await _http.PostAsJsonAsync("/api/auth/login/verify-2fa", new { PendingToken = pendingToken, Code = code, RememberDevice = rememberDevice });
        await ThrowIfFailedAsync(response);
        return await ReadJsonAsync<AuthResponse>(response);
    }

    public async Task ResendTwoFactorCodeAsync(string pendingToken)
    {
        // Returns nothing on success; a failed resend surfaces only as the ApiException from
        // ThrowIfFailedAsync.
        HttpResponseMessage response = await _http.PostAsJsonAsync("/api/auth/login/resend-2fa-code", new { PendingToken = pendingToken });
        await ThrowIfFailedAsync(response);
    }

    /// <summary>
    /// Re-syncs the user's current entitlements/credits from the server, retrying on
    /// transient network failures.
    /// </summary>
    public async Task<MeResponse> GetMeAsync()
    {
        // A single failed attempt here makes the app look broken (profile never loads),
        // so retry with exponential backoff on transient network errors rather than
        // surface one-off blips.
        return await WithTransientRetryAsync(async () =>
        {
            // Placed inside the retried lambda so each attempt reads the token again, rather than
            // reusing a header captured before the first failure.
            await AttachAuthAsync();
            HttpResponseMessage response = await _http.GetAsync("/api/auth/me");
            await ThrowIfFailedAsync(response);
            // Only HttpRequestException causes a retry; an ApiException thrown by
            // ThrowIfFailedAsync or ReadJsonAsync leaves on the first attempt unless that type
            // derives from HttpRequestException.
            return await ReadJsonAsync<MeResponse>(response);
        });
    }

    public async Task<MeResponse> AcceptTermsAsync()
    {
        await AttachAuthAsync();
        // The null content sends the POST with no body; the null-forgiving operator only silences
        // the nullable warning on the parameter.
        HttpResponseMessage response = await _http.PostAsync("/api/auth/accept-terms", null!);
        await ThrowIfFailedAsync(response);
        return await ReadJsonAsync<MeResponse>(response);
    }

    /// <summary>
    /// Marks a prior free trial's end as acknowledged.
    /// </summary>
    public async Task AcknowledgeFreeTrialEndedAsync()
    {
        await AttachAuthAsync();
        // Same bodiless POST pattern as AcceptTermsAsync; the result is only success or an
        // ApiException.
        var response = await _http.PostAsync("/api/auth/acknowledge-free-trial-ended", null!);
        await ThrowIfFailedAsync(response);
    }

    public async Task<List<ServerListItem>> GetServersAsync(bool testMode = false)
    {
        // Same retry rationale as GetMeAsync above: the server list is a core, non-
        // optional screen (the user can't pick where to connect without it), so transient
        // network hiccups need to be retried rather than surfaced as a hard failure.
        return await WithTransientRetryAsync(async () =>
        {
            await AttachAuthAsync();
            // The query string is added only when testMode is true, so a normal call asks for the
            // plain server list.
            HttpResponseMessage response = await _http.GetAsync(testMode ? "/api/servers?testMode=true" : "/api/servers");
            await ThrowIfFailedAsync(response);
            // A deserialized empty JSON array gives an empty list, not null; only a literal JSON
            // null body reaches the empty-response error in ReadJsonAsync.
            return await ReadJsonAsync<List<ServerListItem>>(response);
        });
    }

    public async Task<string?> GetWhereAmIAsync()
    {
        // Intentionally not behind WithTransientRetryAsync (unlike GetMeAsync/GetServersAsync):
        // this is a diagnostics-only "what does the server see as our IP" probe.
        HttpResponseMessage response = await _http.GetAsync("/api/connections/whereami");
        // Sent without calling AttachAuthAsync, so it goes out with whatever Authorization header
        // the last authenticated call left on the client, or none.
        await ThrowIfFailedAsync(response);
        var result = await ReadJsonAsync<WhereAmIResponse>(response);
        // Only the Ip member is returned; the rest of the response is dropped.
        return result.Ip;
    }

    public async Task<ConnectResponse> ConnectAsync(Guid serverId, string clientPublicKey, bool adBlockEnabled = true, bool obfuscationRequested = false, CancellationToken ct = default)
    {
        await AttachAuthAsync();
        // The token covers the send here and the body read below, but not AttachAuthAsync, which
        // reads the token without a cancellation token.
        HttpResponseMessage response = await _http.PostAsJsonAsync("/api/connections/connect", new { serverId, clientPublicKey, adBlockEnabled, obfuscationRequested }, ct);
        await ThrowIfFailedAsync(response);
        return await ReadJsonAsync<ConnectResponse>(response, ct);
    }

    public async Task DisconnectAsync(Guid sessionId)
    {
        await AttachAuthAsync();
        // Unlike ConnectAsync this takes no cancellation token, so the request runs until the
        // client's own timeout.
        HttpResponseMessage response = await _http.PostAsJsonAsync("/api/connections/disconnect", new { sessionId });
        await ThrowIfFailedAsync(response);
    }

    /// <summary>Live per-session stats for the connected screen.</summary>
    public async Task<ConnectionStatsResponse> GetConnectionStatsAsync(Guid sessionId, CancellationToken ct = default)
    {
        await AttachAuthAsync();
        // A Guid in an interpolated string uses its default hyphenated 36-character form, which is
        // the form placed in the path segment.
        HttpResponseMessage response = await _http.GetAsync($"/api/connections/{sessionId}/stats", ct);
        await ThrowIfFailedAsync(response);
        return await ReadJsonAsync<ConnectionStatsResponse>(response, ct);
    }

    /// <summary>The session's most recent blocked domains.</summary>
    public async Task<List<BlockedDomainEvent>> GetRecentBlocksAsync(Guid sessionId, CancellationToken ct = default)
    {
        await AttachAuthAsync();
        // Same path pattern as the stats call; the cancellation token lets a polling screen stop
        // both the request and the body read.
        HttpResponseMessage response = await _http.GetAsync($"/api/connections/{sessionId}/recent-blocks", ct);
        await ThrowIfFailedAsync(response);
        return await ReadJsonAsync<List<BlockedDomainEvent>>(response, ct);
    }

    /// <summary>
    /// Both strings go out as-is with no checking here, so an unknown tier or interval is rejected
    /// only by the server, as an ApiException.
    /// </summary>
    public async Task<CheckoutResponse> CreateCheckoutAsync(string tier, string interval = "Monthly")
    {
        await AttachAuthAsync();
        HttpResponseMessage response = await _http.PostAsJsonAsync("/api/subscriptions/checkout", new { tier, interval });
        await ThrowIfFailedAsync(response);
        return await ReadJsonAsync<CheckoutResponse>(response);
    }

    public async Task CancelSubscriptionAsync()
    {
        await AttachAuthAsync();
        HttpResponseMessage response = await _http.PostAsync("/api/subscriptions/cancel", null!);
        await ThrowIfFailedAsync(response);
    }

    public async Task ResumeSubscriptionAsync()
    {
        await AttachAuthAsync();
        HttpResponseMessage response = await _http.PostAsync("/api/subscriptions/resume", null!);
        await ThrowIfFailedAsync(response);
    }

    public async Task<CheckoutResponse> CreateTopUpAsync(int amountCents)
    {
        await AttachAuthAsync();
        // The amount is whole cents as an int, so 12.50 in currency units is passed as 1250.
        HttpResponseMessage response = await _http.PostAsJsonAsync("/api/subscriptions/topup", new { amountCents });
        await ThrowIfFailedAsync(response);
        return await ReadJsonAsync<CheckoutResponse>(response);
    }

    public async Task<CheckoutResponse> OrderDedicatedServerAsync(string preferredLocation)
    {
        await AttachAuthAsync();
        // Returns the same CheckoutResponse shape as subscription and top-up checkouts, so the
        // caller can handle all of them the same way.
        HttpResponseMessage response = await _http.PostAsJsonAsync("/api/subscriptions/dedicated-server/order", new { preferredLocation });
        await ThrowIfFailedAsync(response);
        return await ReadJsonAsync<CheckoutResponse>(response);
    }

    public async Task<DedicatedServerStatusResponse> GetDedicatedServerStatusAsync()
    {
        await AttachAuthAsync();
        HttpResponseMessage response = await _http.GetAsync("/api/subscriptions/dedicated-server/status");
        await ThrowIfFailedAsync(response);
        return await ReadJsonAsync<DedicatedServerStatusResponse>(response);
    }

    public async Task<FamilyStatusResponse> GetFamilyStatusAsync()
    {
        await AttachAuthAsync();
        HttpResponseMessage response = await _http.GetAsync("/api/family/status");
        await ThrowIfFailedAsync(response);
        return await ReadJsonAsync<FamilyStatusResponse>(response);
    }

    public async Task<CheckoutResponse> CreateFamilyCheckoutAsync()
    {
        await AttachAuthAsync();
        // Bodiless POST; the result is read as a CheckoutResponse like the other checkout calls.
        HttpResponseMessage response = await _http.PostAsync("/api/subscriptions/family/checkout", null!);
        await ThrowIfFailedAsync(response);
        return await ReadJsonAsync<CheckoutResponse>(response);
    }

    public async Task JoinFamilyPlanAsync(string code)
    {
        await AttachAuthAsync();
        // The code goes in the JSON body under the key "code", not in the path.
        HttpResponseMessage response = await _http.PostAsJsonAsync("/api/family/join", new { Code = code });
        await ThrowIfFailedAsync(response);
    }

    public async Task RemoveFamilyMemberAsync(Guid memberUserId)
    {
        await AttachAuthAsync();
        // The member id is a path segment and the POST carries no body; pause and unpause below
        // use the same shape.
        HttpResponseMessage response = await _http.PostAsync($"/api/family/remove/{memberUserId}", null!);
        await ThrowIfFailedAsync(response);
    }

    public async Task PauseFamilyMemberAsync(Guid memberUserId)
    {
        await AttachAuthAsync();
        HttpResponseMessage response = await _http.PostAsync($"/api/family/pause/{memberUserId}", null!);
        await ThrowIfFailedAsync(response);
    }

    public async Task UnpauseFamilyMemberAsync(Guid memberUserId)
    {
        await AttachAuthAsync();
        HttpResponseMessage response = await _http.PostAsync($"/api/family/unpause/{memberUserId}", null!);
        await ThrowIfFailedAsync(response);
    }

    public async Task LeaveFamilyPlanAsync()
    {
        await AttachAuthAsync();
        HttpResponseMessage response = await _http.PostAsync("/api/family/leave", null!);
        await ThrowIfFailedAsync(response);
    }

    public async Task<List<DeviceEntry>> GetDevicesAsync()
    {
        await AttachAuthAsync();
        HttpResponseMessage response = await _http.GetAsync("/api/devices");
        await ThrowIfFailedAsync(response);
        return await ReadJsonAsync<List<DeviceEntry>>(response);
    }

    public async Task RemoveDeviceAsync(Guid id)
    {
        await AttachAuthAsync();
        // Removal uses an HTTP DELETE on the device path rather than a POST action route.
        HttpResponseMessage response = await _http.DeleteAsync($"/api/devices/{id}");
        await ThrowIfFailedAsync(response);
    }

    public async Task<TwoFactorStatusResponse> GetTwoFactorStatusAsync()
    {
        await AttachAuthAsync();
        HttpResponseMessage response = await _http.GetAsync("/api/auth/2fa/status");
        await ThrowIfFailedAsync(response);
        return await ReadJsonAsync<TwoFactorStatusResponse>(response);
    }

    public async Task<TotpSetupResponse> SetupTotpAsync()
    {
        await AttachAuthAsync();
        // The setup response is parsed into TotpSetupResponse; EnableTotpAsync then sends a code
        // under the key "code".
        HttpResponseMessage response = await _http.PostAsync("/api/auth/2fa/totp/setup", null!);
        await ThrowIfFailedAsync(response);
        return await ReadJsonAsync<TotpSetupResponse>(response);
    }

    public async Task EnableTotpAsync(string code)
    {
        await AttachAuthAsync();
        HttpResponseMessage response = await _http.PostAsJsonAsync("/api/auth/2fa/totp/enable", new { Code = code });
        await ThrowIfFailedAsync(response);
    }

    public async Task SetupEmailTwoFactorAsync()
    {
        await AttachAuthAsync();
        // Only starts email two-factor setup; the code then goes to EnableEmailTwoFactorAsync.
        HttpResponseMessage response = await _http.PostAsync("/api/auth/2fa/email/setup", null!);
        await ThrowIfFailedAsync(response);
    }

    public async Task EnableEmailTwoFactorAsync(string code)
    {
        await AttachAuthAsync();
        HttpResponseMessage response = await _http.PostAsJsonAsync("/api/auth/2fa/email/enable", new { Code = code });
        await ThrowIfFailedAsync(response);
    }

    public async Task DisableTwoFactorAsync(string password)
    {
        await AttachAuthAsync();
        // The password travels in the JSON body under the key "password".
        HttpResponseMessage response = await _http.PostAsJsonAsync("/api/auth/2fa/disable", new { Password = password });
        await ThrowIfFailedAsync(response);
    }

    public async Task<MeResponse> UpdateLastNameAsync(string lastName)
    {
        await AttachAuthAsync();
        HttpResponseMessage response = await _http.PostAsJsonAsync("/api/auth/update-last-name", new { LastName = lastName });
        await ThrowIfFailedAsync(response);
        // Returns the refreshed MeResponse so the caller can update the profile without a separate
        // GetMeAsync call.
        return await ReadJsonAsync<MeResponse>(response);
    }

    public async Task<List<TicketDto>> GetMyTicketsAsync()
    {
        await AttachAuthAsync();
        HttpResponseMessage response = await _http.GetAsync("/api/tickets/mine");
        await ThrowIfFailedAsync(response);
        return await ReadJsonAsync<List<TicketDto>>(response);
    }

    public async Task<TicketDto> CreateTicketAsync(string subject, string message)
    {
        await AttachAuthAsync();
        HttpResponseMessage response = await _http.PostAsJsonAsync("/api/tickets", new { Subject = subject, Message = message });
        await ThrowIfFailedAsync(response);
        // The created ticket comes back as a TicketDto parsed by ReadJsonAsync.
        return await ReadJsonAsync<TicketDto>(response);
    }

    public async Task ReplyToTicketAsync(Guid ticketId, string message)
    {
        await AttachAuthAsync();
        HttpResponseMessage response = await _http.PostAsJsonAsync($"/api/tickets/{ticketId}/reply", new { Message = message });
        await ThrowIfFailedAsync(response);
    }

    public async Task MarkTicketReadAsync(Guid ticketId)
    {
        await AttachAuthAsync();
        // Bodiless POST keyed only by the ticket id in the path.
        HttpResponseMessage response = await _http.PostAsync($"/api/tickets/{ticketId}/mark-read", null!);
        await ThrowIfFailedAsync(response);
    }

    public async Task<TicketAttachmentDto> UploadTicketAttachmentAsync(Guid ticketId, Stream fileStream, string fileName, string contentType)
    {
        await AttachAuthAsync();

        // Both contents are disposed when the method returns; disposing StreamContent disposes the
        // stream it wraps, so the caller's fileStream is closed afterwards and can't be reused.
        using var content = new MultipartFormDataContent();
        using var streamContent = new StreamContent(fileStream);
        // Sets the part's own content type from the caller's value; MediaTypeHeaderValue throws
        // FormatException if that string is not a valid media type.
        streamContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(contentType);
        // Sent as a multipart form field named "file" that carries the given file name.
        content.Add(streamContent, "file", fileName);

        HttpResponseMessage response = await _http.PostAsync($"/api/tickets/{ticketId}/attachments", content);
        await ThrowIfFailedAsync(response);
        return await ReadJsonAsync<TicketAttachmentDto>(response);
    }

    public async Task<byte[]> GetTicketAttachmentBytesAsync(Guid ticketId, Guid attachmentId)
    {
        await AttachAuthAsync();
        HttpResponseMessage response = await _http.GetAsync($"/api/tickets/{ticketId}/attachments/{attachmentId}");
        await ThrowIfFailedAsync(response);
        // The body is returned as raw bytes with no JSON parsing, so ReadJsonAsync is skipped; a
        // failed status still throws first.
        return await response.Content.ReadAsByteArrayAsync();
    }

    public async Task<List<AdminUserRow>> AdminListUsersAsync()
    {
        await AttachAuthAsync();
        HttpResponseMessage response = await _http.GetAsync("/api/admin/users");
        await ThrowIfFailedAsync(response);
        return await ReadJsonAsync<List<AdminUserRow>>(response);
    }

    public async Task AdminSuspendAsync(Guid userId, string? reason)
    {
        await AttachAuthAsync();
        // A null reason is sent as a JSON null member rather than being left out.
        HttpResponseMessage response = await _http.PostAsJsonAsync($"/api/admin/users/{userId}/suspend", new { reason });
        await ThrowIfFailedAsync(response);
    }

    public async Task AdminUnsuspendAsync(Guid userId)
    {
        await AttachAuthAsync();
        HttpResponseMessage response = await _http.PostAsync($"/api/admin/users/{userId}/unsuspend", null!);
        await ThrowIfFailedAsync(response);
    }

    public async Task AdminSetRoleAsync(Guid userId, string role)
    {
        await AttachAuthAsync();
        // The role string is sent unchecked; an invalid value comes back as an ApiException
        // carrying the server's message.
        HttpResponseMessage response = await _http.PostAsJsonAsync($"/api/admin/users/{userId}/role", new { role });
        await ThrowIfFailedAsync(response);
    }

    public async Task AdminSetTierAsync(Guid userId, string tier)
    {
        await AttachAuthAsync();
        HttpResponseMessage response = await _http.PostAsJsonAsync($"/api/admin/users/{userId}/tier", new { tier });
        await ThrowIfFailedAsync(response);
    }

    public async Task AdminTopUpAsync(Guid userId, int amountCents, string? reason)
    {
        await AttachAuthAsync();
        // Same whole-cents amount as CreateTopUpAsync, plus an optional reason that becomes JSON
        // null when absent.
        HttpResponseMessage response = await _http.PostAsJsonAsync($"/api/admin/users/{userId}/topup", new { amountCents, reason });
        await ThrowIfFailedAsync(response);
    }

    public async Task AdminDeleteUserAsync(Guid userId)
    {
        await AttachAuthAsync();
        HttpResponseMessage response = await _http.DeleteAsync($"/api/admin/users/{userId}");
        await ThrowIfFailedAsync(response);
    }

    public async Task<List<DedicatedServerOrderRow>> AdminListDedicatedServerOrdersAsync()
    {
        await AttachAuthAsync();
        HttpResponseMessage response = await _http.GetAsync("/api/admin/dedicated-server-orders");
        await ThrowIfFailedAsync(response);
        return await ReadJsonAsync<List<DedicatedServerOrderRow>>(response);
    }

    public async Task AdminFulfillDedicatedServerOrderAsync(Guid userId, FulfillDedicatedServerRequest request)
    {
        await AttachAuthAsync();
        // The request object is serialized as-is with web defaults, and the order is addressed by
        // the user's id rather than an order id.
        HttpResponseMessage response = await _http.PostAsJsonAsync($"/api/admin/dedicated-server-orders/{userId}/fulfill", request);
        await ThrowIfFailedAsync(response);
    }

    public async Task AdminEditDedicatedServerAsync(Guid userId, FulfillDedicatedServerRequest request)
    {
        await AttachAuthAsync();
        // Takes the same request type as fulfilment and posts it to the edit route for the same
        // user id.
        HttpResponseMessage response = await _http.PostAsJsonAsync($"/api/admin/dedicated-server-orders/{userId}/edit", request);
        await ThrowIfFailedAsync(response);
    }

    public async Task AdminCancelDedicatedServerOrderAsync(Guid userId)
    {
        await AttachAuthAsync();
        HttpResponseMessage response = await _http.PostAsync($"/api/admin/dedicated-server-orders/{userId}/cancel", null!);
        await ThrowIfFailedAsync(response);
    }

    public async Task AdminRevokeDedicatedServerAsync(Guid userId)
    {
        await AttachAuthAsync();
        HttpResponseMessage response = await _http.PostAsync($"/api/admin/dedicated-server-orders/{userId}/revoke", null!);
        await ThrowIfFailedAsync(response);
    }

    public async Task AdminSendDedicatedServerCounterOfferAsync(Guid userId, DedicatedServerCounterOfferRequest request)
    {
        await AttachAuthAsync();
        // The counter-offer request goes to the user's order; the user answers it with
        // AcceptDedicatedServerCounterOfferAsync or DeclineDedicatedServerCounterOfferAsync.
        HttpResponseMessage response = await _http.PostAsJsonAsync($"/api/admin/dedicated-server-orders/{userId}/counter-offer", request);
        await ThrowIfFailedAsync(response);
    }

    public async Task AcceptDedicatedServerCounterOfferAsync()
    {
        await AttachAuthAsync();
        HttpResponseMessage response = await _http.PostAsync("/api/subscriptions/dedicated-server/counter-offer/accept", null!);
        await ThrowIfFailedAsync(response);
    }

    public async Task DeclineDedicatedServerCounterOfferAsync(string alternateLocation)
    {
        await AttachAuthAsync();
        // Declining carries an alternate location in the body, while accepting carries no body.
        HttpResponseMessage response = await _http.PostAsJsonAsync("/api/subscriptions/dedicated-server/counter-offer/decline", new { alternateLocation });
        await ThrowIfFailedAsync(response);
    }

    public async Task<List<BannedIpRow>> AdminListBannedIpsAsync()
    {
        await AttachAuthAsync();
        HttpResponseMessage response = await _http.GetAsync("/api/admin/banned-ips");
        await ThrowIfFailedAsync(response);
        return await ReadJsonAsync<List<BannedIpRow>>(response);
    }

    public async Task AdminBanIpAsync(string ipAddress, string? reason)
    {
        await AttachAuthAsync();
        // The address is sent as a plain string; it is not parsed or checked here.
        HttpResponseMessage response = await _http.PostAsJsonAsync("/api/admin/banned-ips", new { ipAddress, reason });
        await ThrowIfFailedAsync(response);
    }

    public async Task AdminUnbanIpAsync(Guid id)
    {
        await AttachAuthAsync();
        // Unbanning uses the ban entry's Guid id, not the IP string used to create it.
        HttpResponseMessage response = await _http.DeleteAsync($"/api/admin/banned-ips/{id}");
        await ThrowIfFailedAsync(response);
    }

    public async Task<List<PromoCodeRow>> AdminListPromoCodesAsync()
    {
        await AttachAuthAsync();
        HttpResponseMessage response = await _http.GetAsync("/api/admin/promo-codes");
        await ThrowIfFailedAsync(response);
        return await ReadJsonAsync<List<PromoCodeRow>>(response);
    }

    public async Task AdminCreatePromoCodeAsync(string? code, int amountCents, int? maxRedemptions, DateTimeOffset? expiresAt)
    {
        await AttachAuthAsync();
        // Each null argument (code, maxRedemptions, expiresAt) is written as a JSON null, because
        // web defaults keep null members.
        HttpResponseMessage response = await _http.PostAsJsonAsync("/api/admin/promo-codes", new CreatePromoCodeRequest(code, amountCents, maxRedemptions, expiresAt));
        await ThrowIfFailedAsync(response);
    }

    public async Task AdminDeactivatePromoCodeAsync(Guid id)
    {
        await AttachAuthAsync();
        HttpResponseMessage response = await _http.PostAsync($"/api/admin/promo-codes/{id}/deactivate", null!);
        await ThrowIfFailedAsync(response);
    }

    /// <summary>Re-activates a previously deactivated promo code.</summary>
    public async Task AdminReactivatePromoCodeAsync(Guid id)
    {
        await AttachAuthAsync();
        // Bodiless POST; the opposite of AdminDeactivatePromoCodeAsync and addressed by the same
        // id.
        HttpResponseMessage response = await _http.PostAsync($"/api/admin/promo-codes/{id}/reactivate", null!);
        await ThrowIfFailedAsync(response);
    }

    public async Task AdminDeletePromoCodeAsync(Guid id)
    {
        await AttachAuthAsync();
        HttpResponseMessage response = await _http.DeleteAsync($"/api/admin/promo-codes/{id}");
        await ThrowIfFailedAsync(response);
    }

    public async Task RedeemPromoCodeAsync(string code)
    {
        await AttachAuthAsync();
        // The code goes in the body under the key "code".
        HttpResponseMessage response = await _http.PostAsJsonAsync("/api/promo-codes/redeem", new { Code = code });
        await ThrowIfFailedAsync(response);
    }

    public async Task<List<FeatureFlagRow>> AdminListFlagsAsync()
    {
        await AttachAuthAsync();
        HttpResponseMessage response = await _http.GetAsync("/api/admin/flags");
        await ThrowIfFailedAsync(response);
        return await ReadJsonAsync<List<FeatureFlagRow>>(response);
    }

    public async Task AdminSetFlagAsync(string key, bool enabled)
    {
        await AttachAuthAsync();
        // The key is placed in the path without escaping, so it has to be valid as a single URL
        // path segment.
        HttpResponseMessage response = await _http.PostAsJsonAsync($"/api/admin/flags/{key}", new { enabled });
        await ThrowIfFailedAsync(response);
    }

    public async Task<AdsConfigResponse> GetAdsConfigAsync()
    {
        // Sent without calling AttachAuthAsync, so it goes out with whatever header state an
        // earlier call left on the client.
        HttpResponseMessage response = await _http.GetAsync("/api/ads/config");
        await ThrowIfFailedAsync(response);
        return await ReadJsonAsync<AdsConfigResponse>(response);
    }

    public async Task<ConsoleProxyStatusResponse> GetConsoleProxyStatusAsync()
    {
        await AttachAuthAsync();
        HttpResponseMessage response = await _http.GetAsync("/api/console-proxy/status");
        await ThrowIfFailedAsync(response);
        return await ReadJsonAsync<ConsoleProxyStatusResponse>(response);
    }

    public async Task<DeviceSecurityStatusResponse> GetDeviceSecurityStatusAsync()
    {
        await AttachAuthAsync();
        HttpResponseMessage response = await _http.GetAsync("/api/device-security/status");
        await ThrowIfFailedAsync(response);
        return await ReadJsonAsync<DeviceSecurityStatusResponse>(response);
    }

    public async Task SendTheftAlertAsync(string reason, string platform, string? detail = null)
    {
        await AttachAuthAsync();
        HttpResponseMessage response = await _http.PostAsJsonAsync("/api/device-security/theft-alert", new { reason, platform, detail });
        await ThrowIfFailedAsync(response);
    }

    public async Task<GenerateCredentialResponse> GenerateConsoleProxyCredentialAsync()
    {
        await AttachAuthAsync();
        HttpResponseMessage response = await _http.PostAsync("/api/console-proxy/credential/generate", null!);
        await ThrowIfFailedAsync(response);
        return await ReadJsonAsync<GenerateCredentialResponse>(response);
    }

    public async Task<GenerateCredentialResponse> SetConsoleProxyPasswordAsync(string password)
    {
        await AttachAuthAsync();
        // Returns the same GenerateCredentialResponse type as generating a credential.
        HttpResponseMessage response = await _http.PostAsJsonAsync("/api/console-proxy/credential/password", new SetProxyPasswordRequest(password));
        await ThrowIfFailedAsync(response);
        return await ReadJsonAsync<GenerateCredentialResponse>(response);
    }

    public async Task<List<ThirdPartyProxyItem>> GetThirdPartyProxiesAsync()
    {
        await AttachAuthAsync();
        HttpResponseMessage response = await _http.GetAsync("/api/console-proxy/third-party");
        // 402 = the user's plan doesn't include third-party proxies; show an empty list.
        if (response.StatusCode == System.Net.HttpStatusCode.PaymentRequired)
        {
            // Checked before ThrowIfFailedAsync, which would otherwise turn the 402 into an
            // ApiException; every other failure status still throws.
            return new List<ThirdPartyProxyItem>();
        }
        await ThrowIfFailedAsync(response);
        return await ReadJsonAsync<List<ThirdPartyProxyItem>>(response);
    }

    public async Task<ThirdPartyProxyTokenResponse> GetThirdPartyProxyTokenAsync(Guid proxyId)
    {
        await AttachAuthAsync();
        // Bodiless POST; the proxy id in the path chooses which token comes back.
        HttpResponseMessage response = await _http.PostAsync($"/api/console-proxy/third-party/{proxyId}/token", null!);
        await ThrowIfFailedAsync(response);
        return await ReadJsonAsync<ThirdPartyProxyTokenResponse>(response);
    }

    public async Task<ActivateWhitelistResponse> ActivateConsoleProxyWhitelistAsync()
    {
        await AttachAuthAsync();
        // Bodiless POST whose result is parsed into ActivateWhitelistResponse.
        HttpResponseMessage response = await _http.PostAsync("/api/console-proxy/whitelist/activate", null!);
        await ThrowIfFailedAsync(response);
        return await ReadJsonAsync<ActivateWhitelistResponse>(response);
    }

    /// <summary>Referral dashboard data (see ReferralStatsResponse).</summary>
    public async Task<ReferralStatsResponse> GetReferralStatsAsync()
    {
        await AttachAuthAsync();
        HttpResponseMessage response = await _http.GetAsync("/api/referrals/me");
        await ThrowIfFailedAsync(response);
        return await ReadJsonAsync<ReferralStatsResponse>(response);
    }

    /// <summary>Current breach monitoring status for the user.</summary>
    public async Task<BreachStatusResponse> GetBreachStatusAsync()
    {
        await AttachAuthAsync();
        HttpResponseMessage response = await _http.GetAsync("/api/breach-monitoring/status");
        await ThrowIfFailedAsync(response);
        return await ReadJsonAsync<BreachStatusResponse>(response);
    }

    /// <summary>Asks the server to run a breach check for the user.</summary>
    public async Task<BreachCheckResponse> CheckBreachAsync()
    {
        await AttachAuthAsync();
        // A POST with no body; the check result is read from the response as BreachCheckResponse.
        HttpResponseMessage response = await _http.PostAsync("/api/breach-monitoring/check", null!);
        await ThrowIfFailedAsync(response);
        return await ReadJsonAsync<BreachCheckResponse>(response);
    }

    /// <summary>
    /// Every request method calls this before reading any body, so ReadJsonAsync only sees success
    /// responses and never parses an error page as the expected type.
    /// </summary>
    private static async Task ThrowIfFailedAsync(HttpResponseMessage response)
    {
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        // The error body is read as text and used as the exception message, so a server error text
        // reaches the UI unchanged.
        string body = await response.Content.ReadAsStringAsync();
        // The message falls back from the body to the reason phrase to a fixed string: a 404 with
        // an empty or whitespace body gives "Not Found", and a response with no reason phrase
        // gives "Request failed".
        throw new ApiException(response.StatusCode, string.IsNullOrWhiteSpace(body) ? (response.ReasonPhrase ?? "Request failed") : body);
    }

    private static async Task<T> ReadJsonAsync<T>(HttpResponseMessage response, CancellationToken ct = default)
    {
        // Read as a string first, not streamed into the serializer, so the raw text is still there
        // for the preview if parsing fails.
        var raw = await response.Content.ReadAsStringAsync(ct);
        try
        {
            // A body of exactly null deserializes to null, which becomes the empty-response error;
            // an empty body instead makes the serializer throw JsonException and takes the catch
            // path.
            return JsonSerializer.Deserialize<T>(raw, JsonOptions)
                ?? throw new ApiException(response.StatusCode, "Server returned an empty response.");
        }
        catch (JsonException ex)
        {
            // A 200 response that isn't our expected JSON at all is almost always something
            // between us and the real API (a captive portal, intercepting proxy, or a
            // plain-HTTP landing page served in place of HTTPS) rather than a server-side
            // bug - surface that instead of a bare/confusing parser error.
            var preview = string.Concat((raw.Length > 200 ? raw[..200] : raw).Select(c => char.IsControl(c) ? $"\\x{(int)c:X2}" : c.ToString()));
            // The preview keeps at most the first 200 characters and turns each control character
            // into \x plus two hex digits, so a line feed shows as \x0A and a NUL as \x00, keeping
            // the message on one line. The status code passed on is the original, usually a
            // success code.
            throw new ApiException(
                response.StatusCode,
                $"The server's response couldn't be read ({ex.Message}). This usually means something on your network (a proxy, router, or ISP filter) altered the connection in transit. Raw response start: \"{preview}\"");
        }
    }

    /// <summary>
    /// Retries <paramref name="action"/> with exponential backoff when it fails with an
    /// <see cref="HttpRequestException"/>, up to five retries. Any other exception is
    /// rethrown immediately.
    /// </summary>
    private static async Task<T> WithTransientRetryAsync<T>(Func<Task<T>> action)
    {
        // Five waits mean up to six attempts, with waits adding up to 15.5 seconds before the last
        // one. The waits take no cancellation token, so a caller can't stop a retry sequence
        // early.
        TimeSpan[] delays = { TimeSpan.FromMilliseconds(500), TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(4), TimeSpan.FromSeconds(8) };
        // Counts failures so far; it also indexes the delay table, so its range is 0 to 5.
        int attempt = 0;
        while (true)
        {
            try
            {
                // Success on any attempt returns at once, with no further delay.
                return await action();
            }
            catch (HttpRequestException) when (attempt < delays.Length)
            {
                // The when filter is checked before this runs: after the fifth failure attempt
                // becomes 5, so a sixth failure fails the filter and propagates unwrapped with its
                // original stack. Trace: fail, wait 0.5 s; fail, 1 s; fail, 2 s; fail, 4 s; fail,
                // 8 s; the sixth failure throws.
                await Task.Delay(delays[attempt]);
                // Incremented after the wait, so the first failure waits delays[0] (500 ms) and
                // the fifth waits delays[4] (8 s).
                attempt++;
            }
        }
    }
}
