using System.Text.Json.Nodes;
using Melreto.Pairing.Models;

/// <summary>
/// One app session as the host holds it: its metadata and, once loaded, its captured content.
/// A summary snapshot carries the metadata, annotations and analyses with empty content lists.
/// </summary>
public sealed record AppSessionSnapshot
{
    public required string SessionId { get; init; }

    public required string AppId { get; init; }

    public string ClientName { get; init; } = string.Empty;

    public string RemoteAddress { get; init; } = string.Empty;

    public string? ConfigId { get; init; }

    public string? ProcessSessionId { get; init; }

    public string? Name { get; init; }

    public string? Notes { get; init; }

    public IReadOnlyList<string> Tags { get; init; } = [];

    public bool IsPinned { get; init; }

    public string? Status { get; init; }

    public bool IsHistorical { get; init; }

    public DateTimeOffset CreatedUtc { get; init; }

    public DateTimeOffset LastUpdatedUtc { get; init; }

    public AppLifecycleState AppState { get; init; }

    public DateTimeOffset? AppStateChangedUtc { get; init; }

    public long CacheSizeBytes { get; init; }

    public SessionCaptureAuthorMetadata Author { get; init; } = SessionCaptureAuthorMetadata.Empty;

    public SessionReplaySource? ReplaySource { get; init; }

    public JsonObject? CustomProperties { get; init; }

    public SessionAppIcon? AppIcon { get; init; }

    public DeviceAppProfile? DeviceProfile { get; init; }

    public string? DeviceProfileJson { get; init; }

    public IReadOnlyList<SessionAnnotation> Annotations { get; init; } = [];

    public IReadOnlyList<SessionAnalysisRecord> Analyses { get; init; } = [];

    public IReadOnlyList<SessionLogStream> LogStreams { get; init; } = [];

    public IReadOnlyList<LogEntry> Logs { get; init; } = [];

    public IReadOnlyList<SessionMetricChannel> MetricChannels { get; init; } = [];

    public IReadOnlyList<SessionMetricSample> Metrics { get; init; } = [];

    public IReadOnlyList<SessionImageFrame> Images { get; init; } = [];

    public IReadOnlyList<SessionTouchInputRecord> Touches { get; init; } = [];

    public IReadOnlyList<SessionVisualTreeSnapshot> VisualTreeSnapshots { get; init; } = [];

    public IReadOnlyList<SessionArtifactSnapshot> ArtifactSnapshots { get; init; } = [];
}

/// <summary>
/// Whether the app was in front of the user, as the device last reported it.
/// </summary>
public enum AppLifecycleState
{
    Unknown,
    Foreground,
    Background
}

/// <summary>
/// Who recorded a session, as far as the capture knows.
/// </summary>
public sealed record SessionCaptureAuthorMetadata
{
    public static SessionCaptureAuthorMetadata Empty { get; } = new();

    public string? Name { get; init; }

    public string? Email { get; init; }

    public string? Company { get; init; }
}

/// <summary>
/// Where a replayed session came from, e.g. a cloud team session opened locally.
/// </summary>
public sealed record SessionReplaySource
{
    public string Kind { get; init; } = string.Empty;

    public string? SourceId { get; init; }

    public string? DisplayName { get; init; }

    public string? Detail { get; init; }
}

/// <summary>
/// One step of loading a session's content from disk; progress values run from 0 to 1.
/// </summary>
public sealed record SessionLoadProgress(string StageName, string StatusText, double OverallProgress, double StageProgress);

/// <summary>
/// The recorded app icon, stored beside the session as <c>app-icon.{Format}</c>.
/// </summary>
public sealed record SessionAppIcon
{
    public string Format { get; init; } = "png";
}
