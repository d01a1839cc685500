/*
 * Defines the JSON shapes of team pairing config rows and team rows. Each property binds to a
 * snake_case key through JsonPropertyName. Nullable properties hold columns that may be null.
 * Non-nullable strings and the team's attachment limits start from initializers that stay in place
 * when their key is absent.
 */
using System;
using Melreto.Studio.Services;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Melreto.Studio.Services;

/// <summary>
/// Has the same fields, in the same order, as the constructor of TeamPairingConfigCloudProfile.
/// </summary>
internal sealed class TeamPairingConfigRow
{
    [JsonPropertyName("id")]
    public Guid Id { get; init; }

    [JsonPropertyName("team_id")]
    public Guid TeamId { get; init; }

    [JsonPropertyName("team_app_id")]
    public Guid TeamAppId { get; init; }

    /// <summary>
    /// The empty-string default applies only when the key is absent. An explicit JSON null still
    /// sets null.
    /// </summary>
    [JsonPropertyName("requested_by_user_id")]
    public string RequestedByUserId { get; init; } = string.Empty;

    [JsonPropertyName("requested_duration")]
    public string RequestedDuration { get; init; } = string.Empty;

    [JsonPropertyName("status")]
    public string Status { get; init; } = string.Empty;

    [JsonPropertyName("config_id")]
    public string? ConfigId { get; init; }

    /// <summary>
    /// Kept as a JsonNode, so the config document's structure is held without a fixed type.
    /// </summary>
    [JsonPropertyName("config_document")]
    public JsonNode? ConfigDocument { get; init; }

    [JsonPropertyName("compact_code")]
    public string? CompactCode { get; init; }

    [JsonPropertyName("failure_message")]
    public string? FailureMessage { get; init; }

    [JsonPropertyName("issued_by_user_id")]
    public string? IssuedByUserId { get; init; }

    [JsonPropertyName("issued_at")]
    public DateTimeOffset? IssuedAt { get; init; }

    [JsonPropertyName("expires_at")]
    public DateTimeOffset? ExpiresAt { get; init; }

    /// <summary>
    /// This property is non-nullable, so a missing key leaves default(DateTimeOffset) rather than
    /// null.
    /// </summary>
    [JsonPropertyName("created_at")]
    public DateTimeOffset CreatedAt { get; init; }

    [JsonPropertyName("updated_at")]
    public DateTimeOffset UpdatedAt { get; init; }
}

internal sealed class TeamRow
{
    [JsonPropertyName("id")]
    public Guid Id { get; init; }

    [JsonPropertyName("name")]
    public string Name { get; init; } = string.Empty;

    /// <summary>
    /// If the key is missing, MemberCap stays 0.
    /// </summary>
    [JsonPropertyName("member_cap")]
    public int MemberCap { get; init; }

    /// <summary>
    /// The shared defaults apply when the payload omits these limit columns.
    /// </summary>
    [JsonPropertyName("session_attachment_max_file_bytes")]
    public long SessionAttachmentMaxFileBytes { get; init; } = SharedSessionCloudConstants.DefaultSessionAttachmentMaxFileBytes;

    [JsonPropertyName("session_attachment_max_total_bytes")]
    public long SessionAttachmentMaxTotalBytes { get; init; } = SharedSessionCloudConstants.DefaultSessionAttachmentMaxTotalBytes;
}
