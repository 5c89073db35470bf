/*
 * Immutable positional records with value equality, carrying proxy credentials, whitelist
 * activation, third-party proxy relay data and referral statistics.
 */
namespace NorvaDex.App.Models;

public record GenerateCredentialResponse(string Username, string Password, string Host, int Port);
public record SetProxyPasswordRequest(string Password);

public record ActivateWhitelistResponse(string IpAddress, DateTimeOffset ExpiresAt);
/// <summary>
/// LastCheckLatencyMs is optional and is null when the caller omits it.
/// </summary>
public record ThirdPartyProxyItem(Guid Id, string Provider, string Label, string Protocol, int? LastCheckLatencyMs = null);
public record ThirdPartyProxyTokenResponse(string Token, string RelayHost, int RelayPort, string RelayUsername);

/// <summary>
/// Earnings are held as a whole number of cents in an int, not as a decimal amount.
/// </summary>
public record ReferralStatsResponse(
    string Code,
    string Link,
    int ClickCount,
    int ReferredCount,
    int ConvertedCount,
    int TotalEarnedCents);
