using System.Text.Json.Serialization;
using Melreto.Pairing.Models;

/// <summary>
/// A pairing config as the host keeps it: a one-time token for one app, valid from
/// <see cref="IssuedAt"/> until <see cref="ExpiresAt"/>, the issuing host with its public key, and
/// the host key's signature over all of it (<see cref="Melreto.Pairing.PairingConfigSignature"/>).
/// </summary>
public sealed class PairingConfig
{
    public const string SchemaVersion = "melreto.pairing-config.v2";

    [JsonPropertyName("schema")]
    public string Schema { get; set; } = SchemaVersion;

    [JsonPropertyName("configId")]
    public string ConfigId { get; set; } = string.Empty;

    [JsonPropertyName("appId")]
    public string AppId { get; set; } = string.Empty;

    [JsonPropertyName("appName")]
    public string AppName { get; set; } = string.Empty;

    [JsonPropertyName("issuedAt")]
    public DateTimeOffset IssuedAt { get; set; }

    [JsonPropertyName("expiresAt")]
    public DateTimeOffset ExpiresAt { get; set; }

    [JsonPropertyName("oneTimeToken")]
    public string OneTimeToken { get; set; } = string.Empty;

    [JsonPropertyName("host")]
    public PairingHost Host { get; set; } = new();

    [JsonPropertyName("challenge")]
    public PairingChallenge Challenge { get; set; } = new();

    [JsonPropertyName("signature")]
    public string Signature { get; set; } = string.Empty;
}

/// <summary>
/// A config in the host's cache, with the private half of its challenge key (empty for configs
/// issued elsewhere), whether its token was used, and where it came from (null for this host,
/// "team-sync" for a team profile).
/// </summary>
public sealed record CachedPairingConfig
{
    public required PairingConfig Config { get; init; }

    public string ChallengePrivateKey { get; init; } = string.Empty;

    public bool Consumed { get; init; }

    public string? SourceKind { get; init; }

    public string? SourceTeamId { get; init; }

    public string? SourceTeamName { get; init; }

    public string? CompactCode { get; init; }
}

/// <summary>
/// The pairing configs this host knows, kept on disk across starts.
/// </summary>
public interface IPairingConfigCache
{
    IReadOnlyList<CachedPairingConfig> GetSnapshot();

    /// <summary>
    /// Adds a config or replaces the one with the same id; a replaced entry keeps its challenge
    /// key when the new one has none, and stays consumed once consumed.
    /// </summary>
    void Add(CachedPairingConfig config);

    /// <summary>
    /// Returns false when no config has that id.
    /// </summary>
    bool Remove(string configId);

    CachedPairingConfig? Find(string configId);

    /// <summary>
    /// Accepts a config's one-time token once: true, with the config, when the token belongs to a
    /// config that is neither consumed nor expired at <paramref name="nowUtc"/>; the config is then
    /// marked consumed.
    /// </summary>
    bool TryConsume(string oneTimeToken, DateTimeOffset nowUtc, out CachedPairingConfig? config);
}

/// <summary>
/// Issues signed pairing configs for apps and adds them to the cache.
/// </summary>
public interface IPairingConfigService
{
    Melreto.Pairing.PairingConfigIssueResult Issue(string appName, string appId, Melreto.Pairing.PairingConfigDuration duration);
}

/// <summary>
/// The identity of this host, created on first start and kept under the application data folder.
/// </summary>
public interface IHostIdentityStore
{
    Melreto.Pairing.HostIdentity Current { get; }
}
