/*
 * Holds one server row from the server list, mapping snake_case JSON names onto properties; the
 * load and email fields are nullable.
 */
using System.Text.Json.Serialization;

namespace NorvaDex.App.Models;

/// <summary>
/// The property: target puts each JsonPropertyName on the generated property, which is where
/// System.Text.Json reads it.
/// </summary>
public record ServerListItem(
    Guid Id,
    string Name,
    string Region,
    string State,
    string Tier,        // "free_tier" | "premium" | "premium_plus"
    bool Accessible,
    string Host,
    [property: JsonPropertyName("is_dedicated")] bool IsDedicated,
    [property: JsonPropertyName("is_p2p_friendly")] bool IsP2PFriendly,
    [property: JsonPropertyName("load_percent")] int? LoadPercent,
    [property: JsonPropertyName("load_label")] string? LoadLabel,
    // Family-peer share email, or null.
    [property: JsonPropertyName("shared_by_family_owner_email")] string? SharedByFamilyOwnerEmail = null,
    [property: JsonPropertyName("test_owner_email")] string? TestOwnerEmail = null);
