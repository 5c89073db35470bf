using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace NorvaDex.App.Models;

/// <summary>
/// One known breach: its name, domain, date, number of affected accounts and the
/// kinds of data that were exposed.
/// </summary>
public record BreachSummary(
    string Name,
    string Domain,
    string BreachDate,
    long PwnCount,
    List<string> DataClasses);
