/*
 * Create copies a host config into the wire model field by field and adds discovery data.
 * TryReadConfig does the reverse: it rejects incomplete configs and fills in defaults. Compact
 * codes are built with Create and read back with TryReadConfig.
 */
using Melreto.Pairing.Models;

namespace Melreto.Pairing;

/// <summary>
/// Builds the document an app pairs from, and reads the config back out of one.
/// </summary>
public static class PairingConfigDocumentFactory
{
    /// <param name="source">What made the document, e.g. "studio-qr" or "team-sync".</param>
    public static PairingConfigDocument Create(
        PairingConfig config,
        IEnumerable<string> hostAddresses,
        string? hostName,
        string? wifiName,
        string source)
    {
        // The discovery host name falls back to the config's host name when the given one is
        // blank. A blank Wi-Fi name becomes null, and the port always comes from the config's
        // host.
        return new PairingConfigDocument
        {
            Source = source,
            Config = new Models.PairingConfig
            {
                Schema = config.Schema,
                ConfigId = config.ConfigId,
                AppId = config.AppId,
                AppName = config.AppName,
                IssuedAt = config.IssuedAt,
                ExpiresAt = config.ExpiresAt,
                OneTimeToken = config.OneTimeToken,
                Host = config.Host,
                Challenge = config.Challenge,
                Signature = config.Signature,
            },
            Discovery = new PairingDiscovery
            {
                HostName = string.IsNullOrWhiteSpace(hostName) ? config.Host.HostName : hostName,
                WifiName = string.IsNullOrWhiteSpace(wifiName) ? null : wifiName,
                HostAddresses = hostAddresses.ToArray(),
                Port = config.Host.DiscoveryPort,
            },
        };
    }

    /// <summary>
    /// Returns null when the document has no config with an id, a token and a host.
    /// </summary>
    public static PairingConfig? TryReadConfig(PairingConfigDocument? document)
    {
        // A null document and a document without a config both end here and return null.
        var config = document?.Config;
        if (config is null || string.IsNullOrWhiteSpace(config.ConfigId) || string.IsNullOrWhiteSpace(config.OneTimeToken) || config.Host is null)
        {
            return null;
        }

        // A missing schema falls back to the current schema version. Missing app fields, challenge
        // and signature fall back to empty values, so none of those properties comes back null.
        return new PairingConfig
        {
            Schema = config.Schema ?? PairingConfig.SchemaVersion,
            ConfigId = config.ConfigId,
            AppId = config.AppId ?? string.Empty,
            AppName = config.AppName ?? string.Empty,
            IssuedAt = config.IssuedAt,
            ExpiresAt = config.ExpiresAt,
            OneTimeToken = config.OneTimeToken,
            Host = config.Host,
            Challenge = config.Challenge ?? new PairingChallenge(),
            Signature = config.Signature ?? string.Empty,
        };
    }
}
