/*
 * Turns one PromoCodeRow into fixed display strings, built once in the constructor, while Source
 * keeps the row itself.
 */
using System;
using NorvaDex.App.Models;

namespace NorvaDex.App.Views;

public class PromoCodeRowViewModel
{
    public PromoCodeRowViewModel(PromoCodeRow source)
    {
        Source = source;
        Code = source.Code;
        // Optional parts are added only when present: 1250 cents, 3 redeemed, max 10, inactive and
        // no expiry give "$12.50 · redeemed 3/10 · deactivated".
        Summary = $"${source.AmountCents / 100.0:0.00} · redeemed {source.RedemptionCount}"
                + (source.MaxRedemptions is int max ? $"/{max}" : "")
                + (source.ExpiresAt is DateTimeOffset dt ? $" · expires {dt.LocalDateTime:MMM d, yyyy}" : "")
                + (source.IsActive ? "" : " · deactivated");
        StatusText = source.IsActive ? "Active" : "Deactivated";
    }

    public PromoCodeRow Source { get; }
    public string Code { get; }
    public string Summary { get; }
    public string StatusText { get; }
}
