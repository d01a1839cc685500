/*
 * Keeps one in-memory list, loaded from the file once in the constructor, behind a single lock.
 * Each change rewrites the whole list to the file while the lock is still held, so the list and
 * the file change in the same order. Entries are records, and an entry is changed by putting a
 * with copy into its list slot.
 */
using Melreto.Infrastructure;
using Melreto.Infrastructure.IOC;

namespace Melreto.Pairing;

/// <summary>
/// Keeps the cached configs in pairing/pairing-configs.json under the application data folder;
/// every change is written before the call returns.
/// </summary>
[Export(typeof(IPairingConfigCache))]
internal sealed class PairingConfigCache : IPairingConfigCache
{
    private readonly object gate = new();
    private readonly string path;
    private readonly List<CachedPairingConfig> configs;

    public PairingConfigCache(IApplicationPaths applicationPaths)
    {
        path = Path.Combine(applicationPaths.ApplicationDataPath, "pairing", "pairing-configs.json");
        // A missing file, or one holding JSON null, starts an empty cache.
        configs = PairingFiles.Read<List<CachedPairingConfig>>(path) ?? [];
    }

    public IReadOnlyList<CachedPairingConfig> GetSnapshot()
    {
        lock (gate)
        {
            // Returns a copy, so callers can enumerate it while other threads change the list.
            return configs.ToArray();
        }
    }

    public void Add(CachedPairingConfig config)
    {
        lock (gate)
        {
            var index = configs.FindIndex(item => item.Config.ConfigId == config.Config.ConfigId);
            if (index < 0)
            {
                configs.Add(config);
            }
            else
            {
                var existing = configs[index];
                // Example: an imported entry with no private key and Consumed false replaces a
                // consumed entry issued here; the result keeps the old key and stays consumed.
                configs[index] = config with
                {
                    ChallengePrivateKey = string.IsNullOrEmpty(config.ChallengePrivateKey) ? existing.ChallengePrivateKey : config.ChallengePrivateKey,
                    Consumed = config.Consumed || existing.Consumed,
                };
            }

            PairingFiles.Write(path, configs);
        }
    }

    public bool Remove(string configId)
    {
        lock (gate)
        {
            if (configs.RemoveAll(item => item.Config.ConfigId == configId) == 0)
            {
                return false;
            }

            PairingFiles.Write(path, configs);
            return true;
        }
    }

    public CachedPairingConfig? Find(string configId)
    {
        lock (gate)
        {
            return configs.Find(item => item.Config.ConfigId == configId);
        }
    }

    public bool TryConsume(string oneTimeToken, DateTimeOffset nowUtc, out CachedPairingConfig? config)
    {
        lock (gate)
        {
            // The empty-token check stops an empty token from matching configs whose own token is
            // empty. Only the first config with the token is checked.
            var index = configs.FindIndex(item => !string.IsNullOrEmpty(oneTimeToken) && item.Config.OneTimeToken == oneTimeToken);
            // A config that expires exactly at nowUtc is still accepted.
            if (index < 0 || configs[index].Consumed || configs[index].Config.ExpiresAt < nowUtc)
            {
                config = null;
                return false;
            }

            // The consumed flag is written to the file before returning, so the token stays spent
            // after a restart.
            config = configs[index] = configs[index] with { Consumed = true };
            PairingFiles.Write(path, configs);
            return true;
        }
    }
}
