using System.Text.Json.Serialization;

namespace NorvaDex.App.Models;

/// <summary>
/// LastConnectedAt and ServerName are nullable, so an entry can describe a device that has never
/// connected.
/// </summary>
public record DeviceEntry(
    Guid Id,
    string? ServerName,
    string AssignedIp,
    DateTimeOffset CreatedAt,
    DateTimeOffset? LastConnectedAt,
    bool CurrentlyConnected
);

public record BlockedDomainEvent(
    string Domain,
    string Category,
    DateTimeOffset BlockedAt
);

/// <summary>
/// Apart from the two flags, every field is nullable, so a status without an order can leave them
/// empty.
/// </summary>
public record DedicatedServerStatusResponse(
    bool HasOrder,
    string? PreferredLocation,
    DateTimeOffset? RequestedAt,
    bool IsFulfilled,
    string? ServerName,
    string? ServerRegion,
    string? CounterOfferLocation,
    string? CounterOfferNote
);

public record ConnectResponse(
    Guid SessionId,
    string ServerPublicKey,
    string ServerEndpoint,
    string AssignedIp,
    string Subnet,
    string Dns,
    string GatewayIp,
    ObfuscationInfo? Obfuscation
);

/// <summary>
/// Obfuscation handshake — tells the device which obfuscation proxy to
/// tunnel through and which SSL certificate fingerprint to pin.
/// </summary>
public record ObfuscationInfo(
    string ObfsHost,
    int ObfsPort,
    string FingerprintSha256
);
