using System;
using System.Text.Json.Serialization;

namespace NorvaDex.App.Models;

/// <summary>Mirrors dedicated_server_orders + profiles in Supabase.</summary>
public record DedicatedServerOrderRow(
    [property: JsonPropertyName("user_id")]
        Guid UserId,
    [property: JsonPropertyName("email")]
        string? Email,
    [property: JsonPropertyName("preferred_location")]
        string? PreferredLocation,
    [property: JsonPropertyName("requested_at")]
        DateTimeOffset? RequestedAt,
    [property: JsonPropertyName("is_fulfilled")]
        bool IsFulfilled,
    [property: JsonPropertyName("server_id")]
        Guid? ServerId,
    [property: JsonPropertyName("server_name")]
        string? ServerName,
    [property: JsonPropertyName("server_region")]
        string? ServerRegion,
    [property: JsonPropertyName("server_public_endpoint")]
        string? ServerPublicEndpoint,
    [property: JsonPropertyName("server_public_key")]
        string? ServerPublicKey,
    [property: JsonPropertyName("peer_agent_base_url")]
        string? ServerPeerAgentBaseUrl,
    [property: JsonPropertyName("peer_agent_api_key")]
        string? ServerPeerAgentApiKey,
    [property: JsonPropertyName("counter_offer_location")]
        string? CounterOfferLocation,
    [property: JsonPropertyName("counter_offer_note")]
        string? CounterOfferNote,
    [property: JsonPropertyName("counter_offer_at")]
        DateTimeOffset? CounterOfferAt
);

/// <summary>PATCH body to mark an order fulfilled and store the assigned server's details.</summary>
public record FulfillDedicatedServerRequest(
    [property: JsonPropertyName("name")]
        string Name,
    [property: JsonPropertyName("region")]
        string Region,
    [property: JsonPropertyName("public_endpoint")]
        string PublicEndpoint,
    [property: JsonPropertyName("server_public_key")]
        string ServerPublicKey,
    [property: JsonPropertyName("peer_agent_base_url")]
        string PeerAgentBaseUrl,
    [property: JsonPropertyName("peer_agent_api_key")]
        string PeerAgentApiKey
);

/// <summary>PATCH body to counter-offer a different location for a dedicated request.</summary>
public record DedicatedServerCounterOfferRequest(
    [property: JsonPropertyName("counter_offer_location")]
        string Location,
    [property: JsonPropertyName("counter_offer_note")]
        string? Note
);

/// <summary>One row from the banned_ips catalog table (public.banned_ips).</summary>
public record BannedIpRow(
    [property: JsonPropertyName("id")]
        Guid Id,
    [property: JsonPropertyName("ip_address")]
        string IpAddress,
    [property: JsonPropertyName("reason")]
        string? Reason,
    [property: JsonPropertyName("banned_by_email")]
        string? BannedByEmail,
    [property: JsonPropertyName("banned_at")]
        DateTimeOffset BannedAt
);
