/*
 * Builds a flat, immutable description of one captured session from either a live view model or a
 * stored snapshot. The description holds identity, state flags, timing, device details, tags and
 * item counts. FromSessionViewModel copies values that the view model has already resolved.
 * FromSnapshot works out the display name, the live flag, the platform key, the OS text and the
 * device summary itself, using SessionDeviceProfileSummaryBuilder and SessionPlatformCatalog. Both
 * factories sum artifact file and byte totals with negative entries counted as zero, and
 * SharedSessionText supplies the trimming helpers.
 */
using Melreto.Pairing.Models;
using Melreto.Studio.ViewModels;

namespace Melreto.Studio.Services;

internal static class SharedSessionText
{
    /// <summary>
    /// Blank text is treated as absent: null or whitespace input yields null, and anything else
    /// yields the trimmed text from Normalize.
    /// </summary>
    public static string NormalizeOptional(string? value)
    {
        var normalized = Normalize(value);
        return string.IsNullOrWhiteSpace(normalized) ? null : normalized;
    }

    /// <summary>
    /// Null or whitespace becomes string.Empty, and any other value is trimmed, so "  abc " becomes
    /// "abc".
    /// </summary>
    public static string Normalize(string? value) =>
        string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();

    /// <summary>
    /// Scans the arguments in order and returns the first one with non-whitespace content, trimmed.
    /// FirstNonEmpty(null, " ", " App ") gives "App", and if no argument qualifies the result is
    /// string.Empty.
    /// </summary>
    public static string FirstNonEmpty(params string?[] values)
    {
        foreach (var value in values)
        {
            if (!string.IsNullOrWhiteSpace(value))
                return value.Trim();
        }

        return string.Empty;
    }
}

/// <summary>
/// Every required member must be set in the object initializer, and both factories below set all of
/// them.
/// </summary>
internal sealed class SharedSessionUploadSource
{
    public required string SessionId { get; init; }
    public required string AppId { get; init; }
    public required string ClientName { get; init; }
    public required string RemoteAddress { get; init; }
    public required string AppDisplayName { get; init; }
    public string? ConfigId { get; init; }
    public string? SessionName { get; init; }
    public string? Notes { get; init; }
    public string? Status { get; init; }
    public bool IsLive { get; init; }
    public bool IsHistorical { get; init; }
    public bool IsPinned { get; init; }
    public required DateTimeOffset CreatedUtc { get; init; }
    public required DateTimeOffset LastUpdatedUtc { get; init; }
    /// <summary>
    /// Clamped so the value is never negative: created 10:05 and last updated 10:00 gives
    /// TimeSpan.Zero rather than minus five minutes.
    /// </summary>
    public TimeSpan Duration => LastUpdatedUtc >= CreatedUtc ? LastUpdatedUtc - CreatedUtc : TimeSpan.Zero;
    public SessionCaptureAuthorMetadata? Author { get; init; }
    public DeviceAppProfile? DeviceProfile { get; init; }
    public string? DeviceProfileJson { get; init; }
    /// <summary>
    /// These fallback texts apply only when an initializer leaves the member unset, and both
    /// factories here set them.
    /// </summary>
    public string PlatformKey { get; init; } = "other";
    public string OperatingSystemDisplay { get; init; } = "Unknown OS";
    public string DeviceProfileSummary { get; init; } = "No device properties received.";
    public IReadOnlyList<string> Tags { get; init; } = Array.Empty<string>();
    public int LogCount { get; init; }
    public int ScreenshotCount { get; init; }
    public int VisualTreeSnapshotCount { get; init; }
    public int ArtifactSnapshotCount { get; init; }
    public int ArtifactFileCount { get; init; }
    public long ArtifactByteSize { get; init; }
    public int AnnotationCount { get; init; }
    public int AnalysisCount { get; init; }
    public int MetricSampleCount { get; init; }
    public int MetricChannelCount { get; init; }

    /// <summary>
    /// Throws ArgumentNullException for a null session. The tag collection is copied with ToArray,
    /// so later edits to the view model's tags are not reflected in this object.
    /// </summary>
    public static SharedSessionUploadSource FromSessionViewModel(SessionViewModel session)
    {
        ArgumentNullException.ThrowIfNull(session);

        // Artifact totals add up each snapshot record with negative values raised to zero, so file
        // counts of 3, -1 and 2 sum to 5. Byte sizes are summed the same way as long.
        return new SharedSessionUploadSource
        {
            SessionId = session.SessionId,
            AppId = session.AppId,
            ClientName = session.ClientName,
            RemoteAddress = session.RemoteAddress,
            AppDisplayName = session.AppDisplayName,
            ConfigId = session.ConfigId,
            SessionName = session.SessionName,
            Notes = session.SavedNotesText,
            Status = session.Status,
            IsLive = session.IsLive,
            IsHistorical = session.IsHistorical,
            IsPinned = session.IsPinned,
            CreatedUtc = session.CreatedUtc,
            LastUpdatedUtc = session.LastUpdatedUtc,
            Author = session.Author,
            DeviceProfile = session.DeviceProfile,
            DeviceProfileJson = session.DeviceProfileJson,
            PlatformKey = session.PlatformKey,
            OperatingSystemDisplay = session.OperatingSystemDisplay,
            DeviceProfileSummary = session.DeviceProfileSummary,
            Tags = session.SessionTags.ToArray(),
            LogCount = session.LogSource.Count,
            ScreenshotCount = session.SessionImageCount,
            VisualTreeSnapshotCount = session.VisualTreeSnapshotCount,
            ArtifactSnapshotCount = session.ArtifactSnapshotCount,
            ArtifactFileCount = session.ArtifactSnapshotRecords.Sum(snapshot => Math.Max(0, snapshot.FileCount)),
            ArtifactByteSize = session.ArtifactSnapshotRecords.Sum(snapshot => Math.Max(0L, snapshot.ByteCount)),
            AnnotationCount = session.AnnotationCount,
            AnalysisCount = session.Analyses.Count,
            MetricSampleCount = session.MetricChart.Metrics.Count,
            MetricChannelCount = session.MetricChart.Channels.Count
        };
    }

    /// <summary>
    /// Unlike the view-model path, the display values here are computed from the snapshot's device
    /// profile and JSON rather than copied.
    /// </summary>
    public static SharedSessionUploadSource FromSnapshot(AppSessionSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        // The OS display text and the filter value are both resolved from the device profile, and
        // the filter value is then mapped to PlatformKey through SessionPlatformCatalog.
        var operatingSystemDisplay = SessionDeviceProfileSummaryBuilder.ResolveOperatingSystemDisplay(snapshot.DeviceProfile);
        var operatingSystemFilter = SessionDeviceProfileSummaryBuilder.ResolveOperatingSystemFilterValue(snapshot.DeviceProfile);
        // The display name falls back from the device profile's app name to the client name and
        // then to the app id. An app name of " " with client "Probe" therefore gives "Probe".
        return new SharedSessionUploadSource
        {
            SessionId = snapshot.SessionId,
            AppId = snapshot.AppId,
            ClientName = snapshot.ClientName,
            RemoteAddress = snapshot.RemoteAddress,
            AppDisplayName = SharedSessionText.FirstNonEmpty(
                snapshot.DeviceProfile?.App?.AppName,
                snapshot.ClientName,
                snapshot.AppId),
            ConfigId = snapshot.ConfigId,
            SessionName = snapshot.Name,
            Notes = snapshot.Notes,
            Status = snapshot.Status,
            IsLive = DetermineIsLive(snapshot),
            IsHistorical = snapshot.IsHistorical,
            IsPinned = snapshot.IsPinned,
            CreatedUtc = snapshot.CreatedUtc,
            LastUpdatedUtc = snapshot.LastUpdatedUtc,
            Author = snapshot.Author,
            DeviceProfile = snapshot.DeviceProfile,
            DeviceProfileJson = snapshot.DeviceProfileJson,
            PlatformKey = SessionPlatformCatalog.ResolveKey(operatingSystemFilter),
            OperatingSystemDisplay = operatingSystemDisplay,
            DeviceProfileSummary = SessionDeviceProfileSummaryBuilder.BuildSummary(
                snapshot.DeviceProfile,
                snapshot.DeviceProfileJson),
            Tags = snapshot.Tags.ToArray(),
            LogCount = snapshot.Logs.Count,
            ScreenshotCount = snapshot.Images.Count,
            VisualTreeSnapshotCount = snapshot.VisualTreeSnapshots.Count,
            ArtifactSnapshotCount = snapshot.ArtifactSnapshots.Count,
            ArtifactFileCount = snapshot.ArtifactSnapshots.Sum(candidate => Math.Max(0, candidate.FileCount)),
            ArtifactByteSize = snapshot.ArtifactSnapshots.Sum(candidate => Math.Max(0L, candidate.ByteCount)),
            AnnotationCount = snapshot.Annotations.Count,
            AnalysisCount = snapshot.Analyses.Count,
            MetricSampleCount = snapshot.Metrics.Count,
            MetricChannelCount = snapshot.MetricChannels.Count
        };
    }

    /// <summary>
    /// A historical snapshot is never live. Any other snapshot is live unless its status contains
    /// "complete", "error" or "closed", ignoring case, so "Completed" is not live while "Running"
    /// is.
    /// </summary>
    private static bool DetermineIsLive(AppSessionSnapshot snapshot)
    {
        if (snapshot.IsHistorical)
            return false;

        // A null status becomes empty, which contains none of the three words, so a non-historical
        // snapshot with no status counts as live.
        var status = snapshot.Status ?? string.Empty;
        return !status.Contains("complete", StringComparison.OrdinalIgnoreCase)
               && !status.Contains("error", StringComparison.OrdinalIgnoreCase)
               && !status.Contains("closed", StringComparison.OrdinalIgnoreCase);
    }
}
