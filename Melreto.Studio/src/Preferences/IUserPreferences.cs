namespace Melreto.Studio.Preferences;

/// <summary>
/// The user's Studio settings; each setter stores at once and raises Changed when the value changes.
/// </summary>
public interface IUserPreferences
{
    event EventHandler<UserPreferenceChangedEventArgs>? Changed;

    /// <summary>
    /// Identifier of the theme the theming service saved, or null before any was chosen.
    /// </summary>
    string? PreferredTheme { get; }

    string? PreferredLanguage { get; set; }

    bool UseDeviceLanguage { get; set; }

    string? LastOpenedRoute { get; set; }

    /// <summary>
    /// A level name such as "Info" or "Warning", as LogLevelMapper reads it.
    /// </summary>
    string LogCaptureLevel { get; set; }

    /// <summary>
    /// "Public" or "Preview".
    /// </summary>
    string UpdateReleaseChannel { get; set; }

    bool CaptureMcpLogs { get; set; }

    bool CaptureFullMcpTrafficToDisk { get; set; }

    double MemorySpikeMinimumIncreasePercent { get; set; }

    double MemorySpikeMinimumIncreaseMegabytes { get; set; }

    bool SessionAutoCleanupEnabled { get; set; }

    int SessionAutoCleanupRetentionDays { get; set; }

    long SessionAutoCleanupMaximumCacheBytes { get; set; }

    /// <summary>
    /// Team ids separated by semicolons.
    /// </summary>
    string? TeamAppPublishingEnabledTeamIds { get; set; }
}

/// <summary>
/// Key is the full store key, e.g. "melreto.studio.preferences.capture_mcp_logs".
/// </summary>
public sealed class UserPreferenceChangedEventArgs(string key) : EventArgs
{
    public string Key { get; } = key;
}
