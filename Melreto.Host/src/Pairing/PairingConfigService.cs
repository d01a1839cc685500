/*
 * Issue runs one fixed sequence. It builds the config, signs it with the host identity, wraps it
 * with the current host addresses into a document, and encodes that as a compact code. It then
 * caches the config with the challenge private key and writes the export file from that same code.
 * Signing has to come after every signed field is set and before the document is built, because
 * the document copies the signature. The private key goes only into the cache entry; the document
 * carries only the challenge public key.
 */
using System.Buffers.Text;
using System.Security.Cryptography;
using Melreto.Infrastructure;
using Melreto.Infrastructure.IOC;
using Melreto.Pairing.Models;

namespace Melreto.Pairing;

/// <param name="DesktopPath">Where the config's export file was written.</param>
public sealed record PairingConfigIssueResult(string ConfigId, DateTimeOffset ExpiresAt, string DesktopPath);

/// <summary>
/// Issues a config for an app: a random id and one-time token, a fresh challenge key, this host's
/// key and addresses, signed by the host key. The config is cached and its export file written to
/// the desktop (or, where there is no desktop folder, to pairing/exports under the application data
/// folder).
/// </summary>
[Export(typeof(IPairingConfigService))]
internal sealed class PairingConfigService(IHostIdentityStore hostIdentityStore, IPairingConfigCache cache, IApplicationPaths applicationPaths)
    : IPairingConfigService
{
    public PairingConfigIssueResult Issue(string appName, string appId, PairingConfigDuration duration)
    {
        var identity = hostIdentityStore.Current;
        // Cuts the current time to whole seconds: for example, 12:00:05.734 becomes 12:00:05. The
        // seven fractional digits of the signed time text are then all zeros, and ExpiresAt is
        // whole seconds too.
        var issuedAt = DateTimeOffset.FromUnixTimeSeconds(DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        // A new key pair is made for each config. It is disposed when Issue returns, after both
        // halves have been exported.
        using var challengeKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // The id is 8 random bytes written as 16 lowercase hex digits. The token is 32 random
        // bytes written as 43 base64url characters.
        var config = new PairingConfig
        {
            ConfigId = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(8)),
            AppId = appId,
            AppName = appName,
            IssuedAt = issuedAt,
            ExpiresAt = duration.AddTo(issuedAt),
            OneTimeToken = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32)),
            Host = new PairingHost
            {
                HostId = identity.HostId,
                HostName = identity.HostName,
                HostPubKey = identity.HostPubKey,
                HostPubKeyFingerprint = identity.HostPubKeyFingerprint,
            },
            Challenge = new PairingChallenge
            {
                Alg = "ES256",
                ChallengePubKey = Convert.ToBase64String(challengeKey.ExportSubjectPublicKeyInfo()),
                RequireProofOnFirstPair = true,
            },
        };
        PairingConfigSignature.Sign(config, identity);

        var discovery = HostAddressDiscovery.Capture();
        var document = PairingConfigDocumentFactory.Create(
            config,
            discovery.Addresses,
            identity.HostName,
            HostAddressDiscovery.ResolveWifiNetworkName(discovery),
            "studio-issue");
        var compactCode = PairingConfigCodeGenerator.Serialize(document);
        cache.Add(new CachedPairingConfig
        {
            Config = config,
            ChallengePrivateKey = Convert.ToBase64String(challengeKey.ExportPkcs8PrivateKey()),
            CompactCode = compactCode,
        });

        // Wraps the same compact code that went into the cache as export JSON; if the call returns
        // false, exportJson stays empty.
        PairingConfigCompactJsonExport.TrySerializeCompactCode(compactCode, config.ConfigId, out var exportJson);
        var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        // GetFolderPath gives an empty string when there is no desktop folder. Directory.Exists is
        // false for that, so the export goes under the application data folder.
        var folder = Directory.Exists(desktop) ? desktop : Path.Combine(applicationPaths.ApplicationDataPath, "pairing", "exports");
        Directory.CreateDirectory(folder);
        var exportPath = Path.Combine(folder, $"{FileNameUtil.Sanitize(appId)}-{FileNameUtil.Sanitize(config.ConfigId)}-pairing-config.json");
        // WriteAllText replaces any existing file with the same name.
        File.WriteAllText(exportPath, exportJson);
        return new PairingConfigIssueResult(config.ConfigId, config.ExpiresAt, exportPath);
    }
}
