namespace NorvaDex.App.Services;

/// <summary>
/// A third-party proxy to tunnel through. Protocol is "Socks5" or "Http"; Username/Password are
/// null when the proxy takes no credentials.
/// </summary>
public record Socks5ProxyConfig(string Host, int Port, string? Username, string? Password, string Protocol);
