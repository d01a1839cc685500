namespace Melreto.Studio.Preferences;

/// <summary>
/// Defaults of the automatic session cleanup: sessions older than four weeks, cache under 5 GB.
/// </summary>
public static class SessionCleanupPreferenceDefaults
{
    public const int RetentionDays = 28;

    public const long MaximumCacheBytes = 5L * 1024L * 1024L * 1024L;

    /// <summary>
    /// Zero or negative days fall back to the default; any positive value is kept.
    /// </summary>
    public static int NormalizeRetentionDays(int retentionDays) => retentionDays > 0 ? retentionDays : RetentionDays;

    public static long NormalizeMaximumCacheBytes(long maximumCacheBytes) => maximumCacheBytes > 0 ? maximumCacheBytes : MaximumCacheBytes;
}
