using System.Collections.Generic;
using NorvaDex.App.Models;

namespace NorvaDex.App.Views;

/// <summary>
/// One row of the admin page's feature flags list, even for a flag whose Key this client doesn't know about yet (a brand new feature
/// that was seeded for every account but doesn't have display metadata here) - the Key itself stands in as the
/// display name until this client ships a matching entry in <see cref="Labels"/>.
/// </summary>
public class FlagRowViewModel : BindableObject
{
    private bool _enabled;

    public FlagRowViewModel(FeatureFlagRow source)
    {
        Source = source;
        Key = source.Key;
        (DisplayName, Description) = Labels.TryGetValue(source.Key, out var label)
            ? label
            : (source.Key, "");
        // Apply is called from the constructor so a new row and a reload share one path for
        // Enabled and UpdatedInfo.
        Apply(source);
    }

    public FeatureFlagRow Source { get; private set; }
    public string Key { get; }
    public string DisplayName { get; }
    public string Description { get; }

    /// <summary>
    /// Separate from Source.Enabled so a failed toggle (server rejects it, new value would be wrong) can be
    /// rolled back in-place before reloading the whole list.
    /// </summary>
    public bool Enabled
    {
        get => _enabled;
        // Equal values return early, so setting the current value raises no change and no extra
        // toggle round trip.
        set { if (_enabled == value) return; _enabled = value; OnPropertyChanged(); }
    }

    public string UpdatedInfo { get; private set; } = "";

    /// <summary>
    /// Reused to refresh or roll back a row in place without rebuilding the list.
    /// </summary>
    public void Apply(FeatureFlagRow source)
    {
        Source = source;
        // Writes the field rather than the setter so the change is always raised, even when the
        // value did not differ, keeping a rolled-back switch in sync with the server row.
        _enabled = source.Enabled;
        OnPropertyChanged(nameof(Enabled));
        // A null UpdatedByEmail alone decides "Never changed"; UpdatedAt is not consulted in that
        // case.
        UpdatedInfo = source.UpdatedByEmail is null
            ? "Never changed"
            : $"Last changed {source.UpdatedAt.LocalDateTime:MMM d, yyyy} by {source.UpdatedByEmail}";
        OnPropertyChanged(nameof(UpdatedInfo));
    }

    // Labels the currently-known feature-flag keys by their stable server key, not by
    // display name, so renaming a label here can never silently break the toggle itself.
    private static readonly Dictionary<string, (string Name, string Description)> Labels = new()
    {
        ["webproxy"] = ("WebProxy", "Browser-based proxy sessions - disabling this blocks new sessions for everyone except staff."),
        ["testmode"] = ("Test mode", "Every buy button spends/credits balance directly instead of opening real Stripe Checkout. Off by default."),
        ["ads"] = ("Ads", "Shows ads on the website and both apps (Free-tier only) - AdSense on the web, AdMob on Android, a house-ad banner on Windows. Off by default."),
        ["adtestmode"] = ("Ad test mode", "Forces every ad placement to Google's own test ad units, dropping the real AdSense IDs - safe to walk through the whole ad experience without spending real ad money. Off by default."),
        ["fbautopost"] = ("Facebook auto-post", "Posts once a day to the configured Facebook Page, rotating through pre-written captions/images. Requires Facebook:PageId/PageAccessToken to be configured. Off by default."),
        ["consoleproxy"] = ("Console proxy", "System-wide HTTP proxy for iPhone/PlayStation (Wi-Fi/network proxy settings, no app needed) - paid tier only. Off by default until verified."),
        ["iosprofile"] = ("iOS WireGuard profile", "Generates a QR code/.conf for a genuine full-tunnel VPN in the free official WireGuard app on iPhone/iPad - covers every protocol and IPv4/IPv6, unlike Console proxy's HTTP-only coverage (which stays paid-only). Open to Free tier too, at the same speed throttle as everywhere else on Free. The one feature that generates a private key server-side (returned once, never stored). Off by default until verified."),
    };
}
