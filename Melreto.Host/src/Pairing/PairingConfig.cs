using Melreto.Pairing.Models;

/// <summary>
/// A pairing config as the host keeps it: a one-time token for one app, valid from
/// <see cref="IssuedAt"/> until <see cref="ExpiresAt"/>, the issuing host with its public key, and
/// the host key's signature over all of it (<see cref="Melreto.Pairing.PairingConfigSignature"/>).
/// </summary>
public sealed class PairingConfig
{
    public const string SchemaVersion = "melreto.pairing-config.v2";

    public string Schema { get; set; } = SchemaVersion;

    public string ConfigId { get; set; } = string.Empty;

    public string AppId { get; set; } = string.Empty;

    public string AppName { get; set; } = string.Empty;

    public DateTimeOffset IssuedAt { get; set; }

    public DateTimeOffset ExpiresAt { get; set; }

    public string OneTimeToken { get; set; } = string.Empty;

    public PairingHost Host { get; set; } = new();

    public PairingChallenge Challenge { get; set; } = new();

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
