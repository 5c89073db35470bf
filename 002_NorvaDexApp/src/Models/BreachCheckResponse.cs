using System;
using System.Collections.Generic;

namespace NorvaDex.App.Models;

/// <summary>
/// Result of a breach check. Carries the list of known breaches plus the rate-limit
/// and not-configured flags and an optional error message.
/// </summary>
public record BreachCheckResponse(
    bool Configured,
    bool RateLimited,
    string? ErrorMessage,
    DateTimeOffset? LastCheckedAt,
    List<BreachSummary> Breaches);
