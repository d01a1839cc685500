namespace Melreto.Pairing.Models;

/// <summary>
/// The host a pairing config was issued by: its identity, the port it answers discovery on, and
/// its public key (base64 SubjectPublicKeyInfo, ECDSA P-256) with the key's SHA-256 fingerprint.
/// </summary>
public sealed class PairingHost
{
    public string HostId { get; set; } = string.Empty;

    public string? HostName { get; set; }

    public int DiscoveryPort { get; set; } = ProtocolDefaults.DiscoveryPort;

    public string HostPubKey { get; set; } = string.Empty;

    public string HostPubKeyFingerprint { get; set; } = string.Empty;
}

/// <summary>
/// The per-config challenge key: the app checks on first pairing that the host answers a nonce
/// with the private half, which only the issuing host keeps.
/// </summary>
public sealed class PairingChallenge
{
    public string Alg { get; set; } = string.Empty;

    public string ChallengePubKey { get; set; } = string.Empty;

    public bool RequireProofOnFirstPair { get; set; }
}
