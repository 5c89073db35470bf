namespace NorvaDex.App.Models;

/// <summary>
/// Reply to the password step of a login. Either RequiresTwoFactor is set with PendingToken and
/// TwoFactorMethod ("Email" or an authenticator), or the login is already complete and Token/Email
/// carry the session as in <see cref="AuthResponse"/>.
/// </summary>
public record LoginResult(
    bool RequiresTwoFactor,
    string? PendingToken,
    string? TwoFactorMethod,
    string? Token = null,
    string? Email = null,
    string? TrustedDeviceToken = null)
{
    /// <summary>
    /// The completed login as a session. A reply that still waits for the second factor has no
    /// session to give, so it throws rather than store an empty token.
    /// </summary>
    public AuthResponse ToAuthResponse() => RequiresTwoFactor || Token is null || Email is null
        ? throw new InvalidOperationException("The login isn't complete: it still needs the two-factor step.")
        : new AuthResponse(Token, Email, TrustedDeviceToken);
}
