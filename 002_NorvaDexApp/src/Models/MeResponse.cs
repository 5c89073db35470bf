namespace NorvaDex.App.Models;

/// <summary>
/// Account snapshot for the signed-in user. Money is held as whole cents, so BalanceCents 1250
/// means 12.50 and the per-minute rate reads the same way. Every field after CreatedAt has a
/// default, so a payload without those fields still builds, with false, zero or null in their
/// place.
/// </summary>
public record MeResponse(
    string Email,
    string Tier,
    string Role,
    string FirstName,
    string LastName,
    int BalanceCents,
    int PayPerUseRateCentsPerMinute,
    DateTimeOffset CreatedAt,
    // Ad-supported tier. API computes this on /me based on
    // settings + tier + sub status — no client-side gating logic.
    bool AdBlockEligible = false,
    // Lifetime VPN bandwidth aggregate, recorded by ApiHost when each
    // WireGuard session commits. 0 when nothing's been used yet.
    long TotalBytesDownloaded = 0L,
    long TotalBytesUploaded = 0L,
    // Login nudge. True when the latest public legal doc version has
    // advanced past the user's accepted version; the app then shows
    // TermsGatePage.
    bool NeedsTermsAcceptance = false,
    // User dashboard banner. Sub fields are null when
    // the user has no Stripe / StoreKit-2 sub — banner hides.
    // SubscriptionBillingInterval: "monthly" or "annual".
    // SubscriptionRenewsAt: current_period_end if active; period-end
    // anchor if cancel_at_period_end is true. Banner picks "Cancels..."
    // vs "Renews..." copy based on the cancel flag.
    string? SubscriptionBillingInterval = null,
    DateTimeOffset? SubscriptionRenewsAt = null,
    bool SubscriptionCancelAtPeriodEnd = false,
    // Trial-ended event dialog. True when an unread 'free_trial_ended'
    // event exists for the caller. ServersPage shows a modal + writes the
    // flip endpoint; api clears flag once read.
    bool NeedsFreeTrialEndedNotice = false,
    // Trial countdown banner. Non-null during an active
    // trial; both paths populate (Stripe + Apple). Null when inactive.
    // Banner's two display modes: >7d shows "Trial active until <date>";
    // 0-7d flips to "Trial ends in N days, M hours…".
    DateTimeOffset? FreeTrialEndsAt = null
);
