/*
 * Maps each IUserPreferences property onto a store key built from a fixed prefix and a
 * per-preference name. A per-preference default is returned when the store has no usable value.
 * Getters read the store on every access without caching, and setters compare against the current
 * read, write through the store, then raise Changed with the full key.
 */
namespace Melreto.Studio.Preferences;

/// <summary>
/// Reads and writes each preference under "melreto.studio.preferences.&lt;name&gt;" in the store.
/// </summary>
public sealed class UserPreferences(IPreferencesStore store) : IUserPreferences
{
    private const string KeyPrefix = "melreto.studio.preferences.";
    /// <summary>
    /// Theme has a key and a default here but no setter; PreferredTheme only reads it.
    /// </summary>
    private static readonly Preference<string?> Theme = new("theme", null);
    private static readonly Preference<string?> PreferredLanguagePreference = new("preferred_language", null);
    /// <summary>
    /// UseDeviceLanguage and CaptureMcpLogs default to true, so a fresh store reads them as
    /// enabled.
    /// </summary>
    private static readonly Preference<bool> UseDeviceLanguagePreference = new("use_device_language", true);
    private static readonly Preference<string?> LastOpenedRoutePreference = new("last_opened_route", null);
    private static readonly Preference<string> LogCaptureLevelPreference = new("log_capture_level", "Info");
    private static readonly Preference<string> UpdateReleaseChannelPreference = new("update_release_channel", "Public");
    private static readonly Preference<bool> CaptureMcpLogsPreference = new("capture_mcp_logs", true);
    private static readonly Preference<bool> CaptureFullMcpTrafficToDiskPreference = new("capture_full_mcp_traffic_to_disk", false);
    private static readonly Preference<double> MemorySpikePercentPreference = new("memory_spike_minimum_increase_percent", 20d);
    private static readonly Preference<double> MemorySpikeMegabytesPreference = new("memory_spike_minimum_increase_megabytes", 50d);
    private static readonly Preference<bool> SessionAutoCleanupEnabledPreference = new("session_auto_cleanup_enabled", false);
    /// <summary>
    /// Returned as stored, so a stored 0 reads as 0; the Normalize helpers in
    /// SessionCleanupPreferenceDefaults are separate calls.
    /// </summary>
    private static readonly Preference<int> SessionAutoCleanupRetentionDaysPreference = new("session_auto_cleanup_retention_days", SessionCleanupPreferenceDefaults.RetentionDays);
    private static readonly Preference<long> SessionAutoCleanupMaximumCacheBytesPreference = new("session_auto_cleanup_maximum_cache_bytes", SessionCleanupPreferenceDefaults.MaximumCacheBytes);
    private static readonly Preference<string?> TeamAppPublishingEnabledTeamIdsPreference = new("team_app_publishing_enabled_team_ids", null);

    /// <summary>
    /// Null is rejected at construction, so every later Get and Set can use store without a check.
    /// </summary>
    private readonly IPreferencesStore store = store ?? throw new ArgumentNullException(nameof(store));

    public event EventHandler<UserPreferenceChangedEventArgs>? Changed;

    public string? PreferredTheme => Get(Theme);

    public string? PreferredLanguage { get => Get(PreferredLanguagePreference); set => Set(PreferredLanguagePreference, value); }

    public bool UseDeviceLanguage { get => Get(UseDeviceLanguagePreference); set => Set(UseDeviceLanguagePreference, value); }

    public string? LastOpenedRoute { get => Get(LastOpenedRoutePreference); set => Set(LastOpenedRoutePreference, value); }

    public string LogCaptureLevel { get => Get(LogCaptureLevelPreference); set => Set(LogCaptureLevelPreference, value); }

    public string UpdateReleaseChannel { get => Get(UpdateReleaseChannelPreference); set => Set(UpdateReleaseChannelPreference, value); }

    public bool CaptureMcpLogs { get => Get(CaptureMcpLogsPreference); set => Set(CaptureMcpLogsPreference, value); }

    public bool CaptureFullMcpTrafficToDisk { get => Get(CaptureFullMcpTrafficToDiskPreference); set => Set(CaptureFullMcpTrafficToDiskPreference, value); }

    public double MemorySpikeMinimumIncreasePercent { get => Get(MemorySpikePercentPreference); set => Set(MemorySpikePercentPreference, value); }

    public double MemorySpikeMinimumIncreaseMegabytes { get => Get(MemorySpikeMegabytesPreference); set => Set(MemorySpikeMegabytesPreference, value); }

    public bool SessionAutoCleanupEnabled { get => Get(SessionAutoCleanupEnabledPreference); set => Set(SessionAutoCleanupEnabledPreference, value); }

    public int SessionAutoCleanupRetentionDays { get => Get(SessionAutoCleanupRetentionDaysPreference); set => Set(SessionAutoCleanupRetentionDaysPreference, value); }

    public long SessionAutoCleanupMaximumCacheBytes { get => Get(SessionAutoCleanupMaximumCacheBytesPreference); set => Set(SessionAutoCleanupMaximumCacheBytesPreference, value); }

    public string? TeamAppPublishingEnabledTeamIds { get => Get(TeamAppPublishingEnabledTeamIdsPreference); set => Set(TeamAppPublishingEnabledTeamIdsPreference, value); }

    /// <summary>
    /// Reads the store on each call; the default comes from the Preference record, not from the
    /// property.
    /// </summary>
    private T Get<T>(Preference<T> preference) => store.Get(KeyPrefix + preference.Name, preference.DefaultValue);

    /// <summary>
    /// Writing the value a preference already has stores nothing and raises nothing.
    /// </summary>
    private void Set<T>(Preference<T> preference, T value)
    {
        // Compares with what Get returns, which is the default when the key is absent. For
        // example, on a fresh store, setting UseDeviceLanguage to true matches its default of
        // true, so no key is written and Changed is not raised.
        if (EqualityComparer<T>.Default.Equals(Get(preference), value))
        {
            return;
        }

        var key = KeyPrefix + preference.Name;
        // Storing comes before the event, so a Changed handler that reads the property sees the
        // new value.
        store.Set(key, value);
        // Raised on the caller's thread, with the full prefixed key rather than the short name.
        Changed?.Invoke(this, new UserPreferenceChangedEventArgs(key));
    }

    /// <summary>
    /// Pairs a short key name with its typed default; T ties the default's type to the property
    /// that reads it.
    /// </summary>
    private sealed record Preference<T>(string Name, T DefaultValue);
}
