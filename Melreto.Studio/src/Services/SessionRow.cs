/*
 * Mirrors one shared session row as JSON with snake_case names. It records who uploaded the
 * session for which team, where its files sit in storage, and counts and device or SDK metadata
 * from the capture. Fields missing from the JSON keep the defaults set here. Nullable types mark
 * values the row may leave empty, while non-nullable value types fall back to zero or their
 * default.
 */
using System.Text.Json.Serialization;

namespace Melreto.Studio.Services;

internal sealed class SessionRow
{
    [JsonPropertyName("id")]
    public Guid Id { get; init; }

    [JsonPropertyName("team_id")]
    public Guid TeamId { get; init; }

    [JsonPropertyName("uploaded_by_user_id")]
    public string UploadedByUserId { get; init; } = string.Empty;

    [JsonPropertyName("title")]
    public string Title { get; init; } = string.Empty;

    [JsonPropertyName("description")]
    public string Description { get; init; } = string.Empty;

    /// <summary>
    /// Defaults to team-level access when the JSON omits access_status.
    /// </summary>
    [JsonPropertyName("access_status")]
    public string AccessStatus { get; init; } = "team";

    [JsonPropertyName("app_id")]
    public string AppId { get; init; }

    [JsonPropertyName("app_name")]
    public string AppName { get; init; }

    [JsonPropertyName("session_id")]
    public string SessionId { get; init; }

    /// <summary>
    /// Bucket, layout and archive content type all have defaults, so a row read without them is
    /// treated as a manifest-layout session in the session archives bucket.
    /// </summary>
    [JsonPropertyName("storage_bucket")]
    public string StorageBucket { get; init; } = "team-session-archives";

    [JsonPropertyName("storage_path")]
    public string StoragePath { get; init; } = string.Empty;

    [JsonPropertyName("storage_layout")]
    public string StorageLayout { get; init; } = "stream_manifest_v1";

    [JsonPropertyName("archive_content_type")]
    public string ArchiveContentType { get; init; } = "application/vnd.melreto.session-manifest+json";

    [JsonPropertyName("manifest_storage_path")]
    public string ManifestStoragePath { get; init; }

    /// <summary>
    /// ArchiveByteSize, StreamByteSize and StreamFileCount are independent totals read as given;
    /// nothing here checks them against each other.
    /// </summary>
    [JsonPropertyName("archive_byte_size")]
    public long ArchiveByteSize { get; init; }

    [JsonPropertyName("stream_byte_size")]
    public long StreamByteSize { get; init; }

    [JsonPropertyName("stream_file_count")]
    public int StreamFileCount { get; init; }

    /// <summary>
    /// Nullable because a row may lack capture bounds. DurationMs is stored separately and is not
    /// computed from these here.
    /// </summary>
    [JsonPropertyName("captured_start_at")]
    public DateTimeOffset? CapturedStartAt { get; init; }

    [JsonPropertyName("captured_end_at")]
    public DateTimeOffset? CapturedEndAt { get; init; }

    /// <summary>
    /// Non-nullable timestamps read as DateTimeOffset.MinValue when the JSON lacks them.
    /// </summary>
    [JsonPropertyName("uploaded_at")]
    public DateTimeOffset UploadedAt { get; init; }

    [JsonPropertyName("updated_at")]
    public DateTimeOffset UpdatedAt { get; init; }

    /// <summary>
    /// ArchivedAt and ArchivedByUserId are null whenever the JSON gives no value.
    /// </summary>
    [JsonPropertyName("archived_at")]
    public DateTimeOffset? ArchivedAt { get; init; }

    [JsonPropertyName("archived_by_user_id")]
    public string? ArchivedByUserId { get; init; }

    [JsonPropertyName("duration_ms")]
    public long? DurationMs { get; init; }

    /// <summary>
    /// The counts read as zero when the JSON omits them, so a zero count can't be told apart from a
    /// missing one.
    /// </summary>
    [JsonPropertyName("log_count")]
    public int LogCount { get; init; }

    [JsonPropertyName("screenshot_count")]
    public int ScreenshotCount { get; init; }

    [JsonPropertyName("visual_tree_snapshot_count")]
    public int VisualTreeSnapshotCount { get; init; }

    [JsonPropertyName("artifact_snapshot_count")]
    public int ArtifactSnapshotCount { get; init; }

    [JsonPropertyName("artifact_file_count")]
    public int ArtifactFileCount { get; init; }

    [JsonPropertyName("artifact_byte_size")]
    public long ArtifactByteSize { get; init; }

    [JsonPropertyName("annotation_count")]
    public int AnnotationCount { get; init; }

    [JsonPropertyName("analysis_count")]
    public int AnalysisCount { get; init; }

    [JsonPropertyName("metric_sample_count")]
    public int MetricSampleCount { get; init; }

    [JsonPropertyName("metric_channel_count")]
    public int MetricChannelCount { get; init; }

    /// <summary>
    /// Author fields are all nullable. AuthorUserId is a Guid, while UploadedByUserId is a string.
    /// </summary>
    [JsonPropertyName("author_user_id")]
    public Guid? AuthorUserId { get; init; }

    [JsonPropertyName("author_email")]
    public string? AuthorEmail { get; init; }

    [JsonPropertyName("author_name")]
    public string? AuthorName { get; init; }

    [JsonPropertyName("author_company")]
    public string? AuthorCompany { get; init; }

    /// <summary>
    /// Platform, SDK and device fields are optional. IsEmulator has three states: true, false, or
    /// null for unknown.
    /// </summary>
    [JsonPropertyName("platform_key")]
    public string? PlatformKey { get; init; }

    [JsonPropertyName("operating_system")]
    public string? OperatingSystem { get; init; }

    [JsonPropertyName("app_version")]
    public string? AppVersion { get; init; }

    [JsonPropertyName("sdk_name")]
    public string? SdkName { get; init; }

    [JsonPropertyName("sdk_version")]
    public string? SdkVersion { get; init; }

    [JsonPropertyName("sdk_language")]
    public string? SdkLanguage { get; init; }

    [JsonPropertyName("device_model")]
    public string? DeviceModel { get; init; }

    [JsonPropertyName("device_os_name")]
    public string? DeviceOsName { get; init; }

    [JsonPropertyName("is_emulator")]
    public bool? IsEmulator { get; init; }

    /// <summary>
    /// Null when the JSON has no tags or sends null, which is distinct from an empty array.
    /// </summary>
    [JsonPropertyName("tags")]
    public string[]? Tags { get; init; }
}
