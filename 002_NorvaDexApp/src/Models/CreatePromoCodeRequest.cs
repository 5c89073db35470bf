namespace NorvaDex.App.Models;

/// <summary>
/// Body of an admin promo-code create. A null Code asks the server to generate one; null
/// MaxRedemptions/ExpiresAt mean unlimited and never expiring.
/// </summary>
public record CreatePromoCodeRequest(string? Code, int AmountCents, int? MaxRedemptions, DateTimeOffset? ExpiresAt);
