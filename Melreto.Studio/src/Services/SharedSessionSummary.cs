/*
 * Holds one shared session of a team as an immutable record of its storage, capture, author,
 * device and count fields, with two flags derived from the layout and archive time.
 */
using System;
using System.Collections.Generic;

namespace Melreto.Studio.Services;

/// <summary>
/// Record equality compares Tags by reference, so two summaries with equal tag contents in
/// different list instances are not equal.
/// </summary>
internal sealed record SharedSessionSummary(
    Guid Id,
    Guid TeamId,
    string UploadedByUserId,
    string AppId,
    string AppName,
    string SessionId,
    string Title,
    string Description,
    string AccessStatus,
    string StorageBucket,
    string StoragePath,
    string StorageLayout,
    string ManifestStoragePath,
    long StreamByteSize,
    string ContentType,
    DateTimeOffset? CapturedStartAt,
    DateTimeOffset? CapturedEndAt,
    DateTimeOffset UploadedAt,
    DateTimeOffset UpdatedAt,
    long? DurationMs,
    int LogCount,
    int ScreenshotCount,
    int VisualTreeSnapshotCount,
    int ArtifactSnapshotCount,
    int ArtifactFileCount,
    long ArtifactByteSize,
    int AnnotationCount,
    int AnalysisCount,
    int MetricSampleCount,
    int MetricChannelCount,
    Guid? AuthorUserId,
    string AuthorEmail,
    string AuthorName,
    string AuthorCompany,
    string PlatformKey,
    string OperatingSystem,
    string AppVersion,
    string SdkName,
    string SdkVersion,
    string SdkLanguage,
    string DeviceModel,
    string DeviceOsName,
    bool? IsEmulator,
    DateTimeOffset? ArchivedAt,
    string ArchivedByUserId,
    IReadOnlyList<string> Tags)
{
    /// <summary>
    /// Ordinal comparison means only the exact lowercase layout name counts; a null or differently
    /// cased value gives false.
    /// </summary>
    public bool IsStreamable => string.Equals(StorageLayout, "stream_manifest_v1", StringComparison.Ordinal);

    /// <summary>
    /// Any ArchivedAt value marks the session archived, whether or not ArchivedByUserId is set.
    /// </summary>
    public bool IsArchived => ArchivedAt.HasValue;
}
