/*
 * Converts database row objects into the app's summary and profile types, with one static method
 * per row type. Text fields pass through SharedSessionText helpers. Missing titles, buckets,
 * layouts and content types get literal defaults as the last FirstNonEmpty candidate, and counts
 * and sizes are clamped so they are never negative. ToSummary and ToAttachment also replace an
 * unset timestamp with the current time, while the team app and pairing config mappers pass their
 * timestamps through unchanged.
 */
namespace Melreto.Studio.Services;

internal static class SharedSessionRowMapper
{
    /// <summary>
    /// The arguments are positional, so their order must match the SharedSessionSummary constructor
    /// exactly; swapping two fields of the same type would still compile.
    /// </summary>
    public static SharedSessionSummary ToSummary(SessionRow row)
        => new(
            row.Id,
            row.TeamId,
            SharedSessionText.Normalize(row.UploadedByUserId),
            SharedSessionText.NormalizeOptional(row.AppId),
            SharedSessionText.NormalizeOptional(row.AppName),
            SharedSessionText.NormalizeOptional(row.SessionId),
            SharedSessionText.FirstNonEmpty(row.Title, "Shared session"),
            SharedSessionText.Normalize(row.Description),
            SharedSessionText.FirstNonEmpty(row.AccessStatus, "team"),
            SharedSessionText.FirstNonEmpty(row.StorageBucket, "team-session-archives"),
            SharedSessionText.Normalize(row.StoragePath),
            SharedSessionText.FirstNonEmpty(row.StorageLayout, "stream_manifest_v1"),
            SharedSessionText.NormalizeOptional(row.ManifestStoragePath),
            Math.Max(0L, row.StreamByteSize > 0 ? row.StreamByteSize : row.ArchiveByteSize),
            SharedSessionText.FirstNonEmpty(row.ArchiveContentType, "application/vnd.melreto.session-manifest+json"),
            row.CapturedStartAt,
            row.CapturedEndAt,
            row.UploadedAt == default ? DateTimeOffset.UtcNow : row.UploadedAt,
            row.UpdatedAt == default ? DateTimeOffset.UtcNow : row.UpdatedAt,
            row.DurationMs,
            Math.Max(0, row.LogCount),
            Math.Max(0, row.ScreenshotCount),
            Math.Max(0, row.VisualTreeSnapshotCount),
            Math.Max(0, row.ArtifactSnapshotCount),
            Math.Max(0, row.ArtifactFileCount),
            Math.Max(0L, row.ArtifactByteSize),
            Math.Max(0, row.AnnotationCount),
            Math.Max(0, row.AnalysisCount),
            Math.Max(0, row.MetricSampleCount),
            Math.Max(0, row.MetricChannelCount),
            row.AuthorUserId,
            SharedSessionText.NormalizeOptional(row.AuthorEmail),
            SharedSessionText.NormalizeOptional(row.AuthorName),
            SharedSessionText.NormalizeOptional(row.AuthorCompany),
            SharedSessionText.NormalizeOptional(row.PlatformKey),
            SharedSessionText.NormalizeOptional(row.OperatingSystem),
            SharedSessionText.NormalizeOptional(row.AppVersion),
            SharedSessionText.NormalizeOptional(row.SdkName),
            SharedSessionText.NormalizeOptional(row.SdkVersion),
            SharedSessionText.NormalizeOptional(row.SdkLanguage),
            SharedSessionText.NormalizeOptional(row.DeviceModel),
            SharedSessionText.NormalizeOptional(row.DeviceOsName),
            row.IsEmulator,
            row.ArchivedAt,
            SharedSessionText.NormalizeOptional(row.ArchivedByUserId),
            row.Tags ?? Array.Empty<string>());

    /// <summary>
    /// Metadata and all timestamps are kept as stored, with no defaults or clamping.
    /// </summary>
    public static TeamAppCloudProfile ToTeamAppProfile(TeamAppRow row)
        => new(
            row.Id,
            row.TeamId,
            SharedSessionText.Normalize(row.AppId),
            SharedSessionText.Normalize(row.Name),
            SharedSessionText.NormalizeOptional(row.Platform),
            row.Metadata,
            SharedSessionText.Normalize(row.CreatedByUserId),
            row.CreatedAt,
            row.UpdatedAt);

    /// <summary>
    /// ConfigDocument and the id and timestamp fields are copied unchanged; only the string columns
    /// are normalized.
    /// </summary>
    public static TeamPairingConfigCloudProfile ToTeamPairingConfigProfile(TeamPairingConfigRow row)
        => new(
            row.Id,
            row.TeamId,
            row.TeamAppId,
            SharedSessionText.Normalize(row.RequestedByUserId),
            SharedSessionText.Normalize(row.RequestedDuration),
            SharedSessionText.Normalize(row.Status),
            SharedSessionText.NormalizeOptional(row.ConfigId),
            row.ConfigDocument,
            SharedSessionText.NormalizeOptional(row.CompactCode),
            SharedSessionText.NormalizeOptional(row.FailureMessage),
            SharedSessionText.NormalizeOptional(row.IssuedByUserId),
            row.IssuedAt,
            row.ExpiresAt,
            row.CreatedAt,
            row.UpdatedAt);

    public static SharedSessionAttachment ToAttachment(SessionAttachmentRow row)
        => new(
            row.Id,
            row.SessionId,
            row.TeamId,
            SharedSessionText.Normalize(row.UploadedByUserId),
            SharedSessionText.FirstNonEmpty(row.Name, row.OriginalFileName, "Attachment"),
            SharedSessionText.Normalize(row.Notes),
            SharedSessionText.FirstNonEmpty(row.StorageBucket, "team-session-attachments"),
            SharedSessionText.Normalize(row.StoragePath),
            Math.Max(0L, row.ByteSize),
            SharedSessionText.FirstNonEmpty(row.ContentType, "application/octet-stream"),
            SharedSessionText.Normalize(row.OriginalFileName),
            row.CreatedAt == default ? DateTimeOffset.UtcNow : row.CreatedAt,
            row.UpdatedAt == default ? DateTimeOffset.UtcNow : row.UpdatedAt);
}
