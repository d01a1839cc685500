/*
 * Exercises the pairing services resolved from the host assembly's exports on a per-test temporary
 * folder: issuing a config, exporting and importing it, removing it and consuming its one-time
 * token. The constructor resolves one cache and one config service from a first resolver. Each
 * later call to Start builds a fresh resolver over the same folder, so anything that second
 * resolver sees must have been written to disk by the first. Dispose deletes the folder, so every
 * test starts with no issued configs.
 */
using System.Reflection;
using System.Text.Json.Nodes;
using Melreto.Infrastructure;
using Melreto.Infrastructure.IOC;
using Melreto.Pairing;
using Melreto.Studio.Services;

namespace Melreto.Tests.Pairing;

/// <summary>
/// The pairing services as the resolver builds them from the host assembly's exports, called the
/// way AppsViewModel calls them. A new resolver on the same folder is the next start.
/// </summary>
public sealed class PairingServicesTests : IDisposable
{
    private readonly ApplicationPaths paths;
    private readonly IPairingConfigCache cache;
    private readonly IPairingConfigService service;

    public PairingServicesTests()
    {
        var folder = Directory.CreateTempSubdirectory("melreto-pairing-").FullName;
        // All three paths given to ApplicationPaths are the same folder, so deleting
        // ApplicationDataPath in Dispose removes everything the services wrote.
        paths = new ApplicationPaths(folder, folder, folder);
        // This resolver plays the running instance; cache and service come from it, and the tests
        // compare what it did with what a later Start finds.
        var exports = Start();
        cache = exports.GetExportedValue<IPairingConfigCache>();
        service = exports.GetExportedValue<IPairingConfigService>();
    }

    public void Dispose() => Directory.Delete(paths.ApplicationDataPath, recursive: true);

    /// <summary>
    /// Each call yields a separate resolver with its own singletons, which knows only what earlier
    /// instances stored under paths.
    /// </summary>
    private HostExports Start() => new(paths);

    [Fact]
    public void Issued_config_for_a_registered_app_is_signed_by_the_host_key_and_expires_after_the_duration()
    {
        // The app is registered through a store from a second resolver before the service from the
        // first resolver issues a config for it.
        var knownApps = new KnownAppsDataSource(Start().GetExportedValue<IKnownAppStore>(), paths);
        knownApps.Save("com.example.shop", "Shop", "\uE1E0", null);
        // "6MO" is the accepted spelling of six months; the expiry check below expects exactly
        // IssuedAt plus six calendar months through AddMonths, not a fixed number of days.
        Assert.True(PairingConfigDuration.TryParse("6MO", out var duration, out _));

        var result = service.Issue("Shop", "com.example.shop", duration);

        Assert.True(knownApps.TryGet("com.example.shop", out _));
        // Reading the config and the host identity through fresh resolvers shows both were
        // persisted, not only held in memory.
        var config = Start().GetExportedValue<IPairingConfigCache>().Find(result.ConfigId)!.Config;
        var restartedIdentity = Start().GetExportedValue<IHostIdentityStore>().Current;
        Assert.Equal((restartedIdentity.HostId, restartedIdentity.HostPubKey), (config.Host.HostId, config.Host.HostPubKey));
        Assert.True(PairingConfigSignature.Verify(config));
        Assert.Equal(config.IssuedAt.AddMonths(6), result.ExpiresAt);
        Assert.Equal(config.ExpiresAt, result.ExpiresAt);
        Assert.True(File.Exists(result.DesktopPath));

        // Moving the expiry a year after signing must break verification, which shows ExpiresAt is
        // covered by the signature.
        config.ExpiresAt = config.ExpiresAt.AddYears(1);
        Assert.False(PairingConfigSignature.Verify(config));
        // Free text such as "6 months" is refused, and the error comes back through the out
        // parameter.
        Assert.False(PairingConfigDuration.TryParse("6 months", out _, out var error));
        Assert.NotNull(error);
    }

    [Fact]
    public void Export_then_import_gives_the_same_app_and_config_back()
    {
        var issued = service.Issue("Shop", "com.example.shop", new PairingConfigDuration(30, PairingConfigDurationUnit.Day));
        var cached = cache.Find(issued.ConfigId)!;
        // The export JSON wraps the cached compact code together with the config id, and the
        // import below restores the challenge private key from it.
        Assert.True(PairingConfigCompactJsonExport.TrySerializeCompactCode(cached.CompactCode, issued.ConfigId, out var exportJson));
        // The public JSON is built from the config alone; it is both the baseline for comparing
        // the import and the second import input.
        var publicJson = PublicPairingConfigJson.Serialize(cached.Config, indented: true);

        // A full import must give a cached config whose indented public JSON is identical to the
        // original's.
        var full = PairingConfigExchange.TryDeserializeImportPayload(exportJson).Payload!;
        Assert.Equal((PairingConfigImportKind.FullPairingConfig, "com.example.shop", "Shop"), (full.Kind, full.AppId, full.AppName));
        Assert.Equal(publicJson, PublicPairingConfigJson.Serialize(full.CachedConfig!.Config, indented: true));
        // After the imported entry is added, the entry found under that id must still carry the
        // original challenge private key.
        cache.Add(full.CachedConfig);
        Assert.Equal(cached.ChallengePrivateKey, cache.Find(issued.ConfigId)!.ChallengePrivateKey);

        // The public JSON imports only as an app config, which points back to the config it came
        // from through SourceConfigId.
        var app = PairingConfigExchange.TryDeserializeImportPayload(publicJson).Payload!;
        Assert.Equal((PairingConfigImportKind.PublicAppConfig, "com.example.shop", "Shop", issued.ConfigId), (app.Kind, app.AppId, app.AppName, app.SourceConfigId));

        // The forged payload keeps the export's envelope but swaps in a re-serialized code whose
        // app id was changed; import must refuse it.
        var document = PairingConfigCodeGenerator.TryDeserialize(cached.CompactCode)!;
        document.Config!.AppId = "com.example.other";
        var forged = JsonNode.Parse(exportJson)!;
        forged["code"] = PairingConfigCodeGenerator.Serialize(document);
        Assert.False(PairingConfigExchange.TryDeserializeImportPayload(forged.ToJsonString()).IsSuccess);
    }

    [Fact]
    public void Removed_config_is_gone_from_the_cache_and_from_the_next_starts_cache()
    {
        var duration = new PairingConfigDuration(1, PairingConfigDurationUnit.Month);
        var kept = service.Issue("Shop", "com.example.shop", duration);
        var removed = service.Issue("Shop", "com.example.shop", duration);

        // Remove returns true only when it found the entry.
        Assert.True(cache.Remove(removed.ConfigId));

        Assert.Null(cache.Find(removed.ConfigId));
        // A fresh resolver reloads from disk: the removed id is gone, the other config of the same
        // app remains, and a second Remove reports false.
        var nextStart = Start().GetExportedValue<IPairingConfigCache>();
        Assert.Null(nextStart.Find(removed.ConfigId));
        Assert.NotNull(nextStart.Find(kept.ConfigId));
        Assert.False(nextStart.Remove(removed.ConfigId));
    }

    [Fact]
    public void One_time_token_is_accepted_once_and_only_before_expiry()
    {
        var issued = service.Issue("Shop", "com.example.shop", new PairingConfigDuration(1, PairingConfigDurationUnit.Hour));
        var token = cache.Find(issued.ConfigId)!.Config.OneTimeToken;

        // A time one second past ExpiresAt is refused. That refusal does not use up the token,
        // since the next call with the current time succeeds.
        Assert.False(cache.TryConsume(token, issued.ExpiresAt.AddSeconds(1), out _));
        Assert.True(cache.TryConsume(token, DateTimeOffset.UtcNow, out var accepted));
        Assert.Equal(issued.ConfigId, accepted!.Config.ConfigId);
        // A fresh resolver also refuses the token, so consuming it is persisted and not only
        // remembered by this cache instance.
        Assert.False(Start().GetExportedValue<IPairingConfigCache>().TryConsume(token, DateTimeOffset.UtcNow, out _));
    }

    /// <summary>
    /// Composes just the assembly holding PairingConfigService and adds the paths as the one
    /// externally supplied singleton, so every service stores its files in this test's folder.
    /// </summary>
    private sealed class HostExports(IApplicationPaths paths) : AssemblyCompositionExportResolver
    {
        public override IReadOnlyList<Assembly> Assemblies => [typeof(PairingConfigService).Assembly];

        protected override void RegisterExternalParts(IExternalPartRegistrar registrar) => registrar.RegisterSingleton(paths);
    }
}
