/*
 * Maps one session attachment row to and from JSON using snake_case property names. Fields missing
 * from the JSON keep the defaults set here, and the init-only properties can't change after
 * construction.
 */
using System.Text.Json.Serialization;

namespace Melreto.Studio.Services;

internal sealed class SessionAttachmentRow
{
    [JsonPropertyName("id")]
    public Guid Id { get; init; }

    [JsonPropertyName("session_id")]
    public Guid SessionId { get; init; }

    [JsonPropertyName("team_id")]
    public Guid TeamId { get; init; }

    /// <summary>
    /// Stored as a string, unlike the Guid ids above.
    /// </summary>
    [JsonPropertyName("uploaded_by_user_id")]
    public string UploadedByUserId { get; init; } = string.Empty;

    [JsonPropertyName("name")]
    public string Name { get; init; } = string.Empty;

    [JsonPropertyName("notes")]
    public string Notes { get; init; } = string.Empty;

    /// <summary>
    /// Falls back to the attachments bucket when the JSON omits storage_bucket.
    /// </summary>
    [JsonPropertyName("storage_bucket")]
    public string StorageBucket { get; init; } = "team-session-attachments";

    [JsonPropertyName("storage_path")]
    public string StoragePath { get; init; } = string.Empty;

    /// <summary>
    /// Falls back to a generic binary type when the JSON omits content_type, so a missing type
    /// never leaves this empty.
    /// </summary>
    [JsonPropertyName("content_type")]
    public string ContentType { get; init; } = "application/octet-stream";

    [JsonPropertyName("original_file_name")]
    public string OriginalFileName { get; init; } = string.Empty;

    [JsonPropertyName("byte_size")]
    public long ByteSize { get; init; }

    [JsonPropertyName("created_at")]
    public DateTimeOffset CreatedAt { get; init; }

    [JsonPropertyName("updated_at")]
    public DateTimeOffset UpdatedAt { get; init; }
}
