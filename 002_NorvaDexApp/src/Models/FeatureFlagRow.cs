namespace NorvaDex.App.Models;

/// <summary>
/// One feature flag as the admin list returns it. UpdatedByEmail is null for a flag nobody has
/// changed since it was seeded.
/// </summary>
public record FeatureFlagRow(string Key, bool Enabled, string? UpdatedByEmail, DateTimeOffset UpdatedAt);
