namespace NorvaDex.App.Models;

/// <summary>
/// One promo code in the admin list. AmountCents is whole cents (1250 = 12.50); a null
/// MaxRedemptions means unlimited and a null ExpiresAt means it never expires.
/// </summary>
public record PromoCodeRow(
    Guid Id,
    string Code,
    int AmountCents,
    int RedemptionCount,
    int? MaxRedemptions,
    DateTimeOffset? ExpiresAt,
    bool IsActive);
