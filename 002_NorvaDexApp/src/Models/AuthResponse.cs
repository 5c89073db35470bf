namespace NorvaDex.App.Models;

/// <summary>
/// A finished sign-in: the session token and the account's e-mail. TrustedDeviceToken is set only
/// when a two-factor step asked to remember this device; the next login sends it back so the
/// server may skip the second factor.
/// </summary>
public record AuthResponse(string Token, string Email, string? TrustedDeviceToken = null);
