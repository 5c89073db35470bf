namespace NorvaDex.App.Services;

/// <summary>
/// What the tunnel needs to come up: this device's private key, the address and DNS the server
/// assigned, and the server's public key and "host:port" endpoint (the local obfuscation relay
/// when obfuscation is on).
/// </summary>
public record WireGuardClientConfig(
    string ClientPrivateKey,
    string AssignedIp,
    string Dns,
    string ServerPublicKey,
    string ServerEndpoint);
