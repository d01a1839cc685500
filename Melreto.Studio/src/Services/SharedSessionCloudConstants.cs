/*
 * Names the cloud storage buckets, manifest schema, content type and layout tag for shared session
 * archives, plus byte limits for session attachments.
 */
using System.Text.Json;

namespace Melreto.Studio.Services;

internal static class SharedSessionCloudConstants
{
    public const string SessionBucketName = "team-session-archives";
    public const string SessionAttachmentBucketName = "team-session-attachments";
    public const string StreamManifestSchema = "melreto.shared-session.stream.v1";
    public const string StreamManifestContentType = "application/vnd.melreto.session-manifest+json";
    public const string StreamLayout = "stream_manifest_v1";
    /// <summary>
    /// Floor for attachment limits: 1024 * 1024 = 1,048,576 bytes (1 MiB).
    /// </summary>
    public const long MinimumSessionAttachmentLimitBytes = 1024 * 1024;
    /// <summary>
    /// The L suffix makes the arithmetic long; the defaults are 20 MiB per file and 50 MiB in
    /// total.
    /// </summary>
    public const long DefaultSessionAttachmentMaxFileBytes = 20L * 1024 * 1024;
    public const long DefaultSessionAttachmentMaxTotalBytes = 50L * 1024 * 1024;
    /// <summary>
    /// Caps are 50 MiB per file and 1 GiB in total.
    /// </summary>
    public const long MaximumSessionAttachmentFileLimitBytes = 50L * 1024 * 1024;
    public const long MaximumSessionAttachmentTotalLimitBytes = 1024L * 1024 * 1024;
}
