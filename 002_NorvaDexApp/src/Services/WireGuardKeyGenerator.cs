using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace NorvaDex.App.Services;

/// <summary>
/// Generates a WireGuard keypair entirely on-device.
///
/// WireGuard uses Curve25519 X25519 key agreement, standard base64 encoding
/// (44 chars incl. padding - not URL-safe).
/// </summary>
public static class WireGuardKeyGenerator
{
    /// <summary>
    /// Returns (privateKeyBase64, publicKeyBase64).
    /// </summary>
    public static (string PrivateKey, string PublicKey) GenerateKeyPair()
    {
        // X25519 parameters clamp the 32-byte scalar as WireGuard expects, so no extra bit masking
        // is needed.
        var privateKeyParams = new X25519PrivateKeyParameters(new SecureRandom());
        var publicKeyParams = privateKeyParams.GeneratePublicKey();

        var privateKeyBytes = privateKeyParams.GetEncoded();
        var publicKeyBytes = publicKeyParams.GetEncoded();

        // Both keys are 32 bytes and encode to 44 standard base64 characters.
        return (Convert.ToBase64String(privateKeyBytes), Convert.ToBase64String(publicKeyBytes));
    }
}
