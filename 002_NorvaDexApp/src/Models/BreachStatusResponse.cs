using System;
using System.Collections.Generic;

namespace NorvaDex.App.Models;

/// <summary>
/// Breach status: whether breach checking is configured, when the last check ran and
/// the breaches that were found.
/// </summary>
public record BreachStatusResponse(
    bool Configured,
    DateTimeOffset? LastCheckedAt,
    List<BreachSummary> Breaches);
