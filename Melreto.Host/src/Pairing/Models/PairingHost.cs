using System.Text.Json.Serialization;

namespace Melreto.Pairing.Models;

/// <summary>
/// The host a pairing config was issued by: its identity, the port it answers discovery on, and
/// its public key (base64 SubjectPublicKeyInfo, ECDSA P-256) with the key's SHA-256 fingerprint.
/// </summary>
public sealed class PairingHost
{
    [JsonPropertyName("hostId")]
    public string HostId { get; set; } = string.Empty;

    [JsonPropertyName("hostName")]
    public string? HostName { get; set; }

    [JsonPropertyName("discoveryPort")]
    public int DiscoveryPort { get; set; } = ProtocolDefaults.DiscoveryPort;

    [JsonPropertyName("hostPubKey")]
    public string HostPubKey { get; set; } = string.Empty;

    [JsonPropertyName("hostPubKeyFingerprint")]
    public string HostPubKeyFingerprint { get; set; } = string.Empty;
}

/// <summary>
/// The per-config challenge key: the app checks on first pairing that the host answers a nonce
/// with the private half, which only the issuing host keeps.
/// </summary>
public sealed class PairingChallenge
{
    [JsonPropertyName("alg")]
    public string Alg { get; set; } = string.Empty;

    [JsonPropertyName("challengePubKey")]
    public string ChallengePubKey { get; set; } = string.Empty;

    [JsonPropertyName("requireProofOnFirstPair")]
    public bool RequireProofOnFirstPair { get; set; }
}
