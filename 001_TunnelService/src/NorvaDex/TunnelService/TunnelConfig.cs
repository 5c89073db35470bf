namespace NorvaDex.TunnelService;

/// <summary>
/// Tunnel configuration.
/// </summary>
public record TunnelConfig(
    string ClientPrivateKey,
    string AssignedIp,
    string Dns,
    string ServerPublicKey,
    string ServerEndpoint
);
