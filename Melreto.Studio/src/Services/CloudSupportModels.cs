/*
 * Defines the attachment metadata record for shared sessions, the result structs for upload,
 * download and listing, and the per-session size limits. Each result pairs an IsSuccess flag with
 * a message. Successes carry an empty message. Failures pass their message through
 * SharedSessionResultMessages.Normalize together with an operation-specific fallback text.
 * Successful listings hand back limits that have already been normalized.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Melreto.Studio.Services;

internal sealed record SharedSessionAttachment(
    Guid Id,
    Guid SessionId,
    Guid TeamId,
    string UploadedByUserId,
    string Name,
    string Notes,
    string StorageBucket,
    string StoragePath,
    long ByteSize,
    string ContentType,
    string OriginalFileName,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt);

internal readonly record struct SharedSessionAttachmentUploadResult(
    bool IsSuccess,
    string Message,
    SharedSessionAttachment? Attachment)
{
    public static SharedSessionAttachmentUploadResult Success(SharedSessionAttachment attachment) => new(true, string.Empty, attachment);

    public static SharedSessionAttachmentUploadResult Failure(string message)
        => new(
            false,
            SharedSessionResultMessages.Normalize(message, "Unable to upload session attachment."),
            null);
}

internal readonly record struct SharedSessionAttachmentDownloadResult(
    bool IsSuccess,
    string Message,
    string FilePath)
{
    public static SharedSessionAttachmentDownloadResult Success(string filePath) => new(true, string.Empty, filePath);

    /// <summary>
    /// A failed download has an empty FilePath, so callers should branch on IsSuccess rather than
    /// on the path.
    /// </summary>
    public static SharedSessionAttachmentDownloadResult Failure(string message)
        => new(
            false,
            SharedSessionResultMessages.Normalize(message, "Unable to download session attachment."),
            string.Empty);
}

internal sealed record SharedSessionAttachmentLimits(
    long MaxFileBytes,
    long MaxTotalBytes)
{
    public static SharedSessionAttachmentLimits Default { get; } = new(
        MaxFileBytes: SharedSessionCloudConstants.DefaultSessionAttachmentMaxFileBytes,
        MaxTotalBytes: SharedSessionCloudConstants.DefaultSessionAttachmentMaxTotalBytes);

    /// <summary>
    /// Produces a new record and leaves this instance unchanged.
    /// </summary>
    public SharedSessionAttachmentLimits Normalize()
    {
        // A zero or negative limit counts as unset and takes the default before clamping, so
        // MaxFileBytes of 0 becomes Default.MaxFileBytes.
        var normalizedMaxFileBytes = MaxFileBytes <= 0
            ? Default.MaxFileBytes
            : MaxFileBytes;
        var normalizedMaxTotalBytes = MaxTotalBytes <= 0
            ? Default.MaxTotalBytes
            : MaxTotalBytes;

        normalizedMaxFileBytes = Math.Clamp(
            normalizedMaxFileBytes,
            SharedSessionCloudConstants.MinimumSessionAttachmentLimitBytes,
            SharedSessionCloudConstants.MaximumSessionAttachmentFileLimitBytes);
        // The lower bound is the already clamped per-file limit, so the total is never below one
        // file's allowance. For example, a 10 MB file limit with a 5 MB total raises the total to
        // 10 MB.
        normalizedMaxTotalBytes = Math.Clamp(
            normalizedMaxTotalBytes,
            normalizedMaxFileBytes,
            SharedSessionCloudConstants.MaximumSessionAttachmentTotalLimitBytes);

        return new SharedSessionAttachmentLimits(
            MaxFileBytes: normalizedMaxFileBytes,
            MaxTotalBytes: normalizedMaxTotalBytes);
    }
}

internal readonly record struct SharedSessionAttachmentListResult(
    bool IsSuccess,
    string Message,
    IReadOnlyList<SharedSessionAttachment> Attachments,
    SharedSessionAttachmentLimits Limits)
{
    /// <summary>
    /// The limits are normalized here, so consumers of a successful listing get values that are
    /// defaulted and clamped.
    /// </summary>
    public static SharedSessionAttachmentListResult Success(
        IReadOnlyList<SharedSessionAttachment> attachments,
        SharedSessionAttachmentLimits limits)
        => new(
            true,
            string.Empty,
            attachments,
            limits.Normalize());

    /// <summary>
    /// A failure carries an empty list and the default limits, so callers can read both without
    /// null checks.
    /// </summary>
    public static SharedSessionAttachmentListResult Failure(string message)
        => new(
            false,
            SharedSessionResultMessages.Normalize(message, "Unable to load session attachments."),
            [],
            SharedSessionAttachmentLimits.Default);
}
