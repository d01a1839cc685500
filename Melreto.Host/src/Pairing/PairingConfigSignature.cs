using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Melreto.Pairing;

/// <summary>
/// The host signs a config's fields, in a fixed order, with its ECDSA P-256 key; a reader checks
/// that the config's public key matches its fingerprint and that the signature verifies with it.
/// </summary>
public static class PairingConfigSignature
{
    public static string CreateFingerprint(byte[] subjectPublicKeyInfo)
    {
        return "SHA256:" + Convert.ToBase64String(SHA256.HashData(subjectPublicKeyInfo)).TrimEnd('=');
    }

    public static void Sign(PairingConfig config, HostIdentity identity)
    {
        config.Signature = identity.Sign(CreatePayload(config));
    }

    public static bool Verify(PairingConfig config)
    {
        if (config.Host is null || config.Challenge is null)
        {
            return false;
        }

        try
        {
            var publicKey = Convert.FromBase64String(config.Host.HostPubKey);
            if (!string.Equals(CreateFingerprint(publicKey), config.Host.HostPubKeyFingerprint, StringComparison.Ordinal))
            {
                return false;
            }

            using var key = ECDsa.Create();
            key.ImportSubjectPublicKeyInfo(publicKey, out _);
            return key.VerifyData(CreatePayload(config), Convert.FromBase64String(config.Signature), HashAlgorithmName.SHA256);
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException)
        {
            return false;
        }
    }

    private static byte[] CreatePayload(PairingConfig config)
    {
        // The host name is left out: it is display text that readers normalise.
        return Encoding.UTF8.GetBytes(string.Join(
            '\n',
            config.Schema,
            config.ConfigId,
            config.AppId,
            config.AppName,
            FormatTime(config.IssuedAt),
            FormatTime(config.ExpiresAt),
            config.OneTimeToken,
            config.Host.HostId,
            config.Host.DiscoveryPort.ToString(CultureInfo.InvariantCulture),
            config.Host.HostPubKey,
            config.Host.HostPubKeyFingerprint,
            config.Challenge.Alg,
            config.Challenge.ChallengePubKey,
            config.Challenge.RequireProofOnFirstPair ? "1" : "0"));
    }

    private static string FormatTime(DateTimeOffset value)
    {
        return value.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'", CultureInfo.InvariantCulture);
    }
}
