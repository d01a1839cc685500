/*
 * Holds one team pairing config as an immutable record. The status checks are derived from the
 * Status string.
 */
using System;
using System.Text.Json.Nodes;

namespace Melreto.Studio.Services;

internal sealed record TeamPairingConfigCloudProfile(
    Guid Id,
    Guid TeamId,
    Guid TeamAppId,
    string RequestedByUserId,
    string RequestedDuration,
    string Status,
    string? ConfigId,
    JsonNode? ConfigDocument,
    string? CompactCode,
    string? FailureMessage,
    string? IssuedByUserId,
    DateTimeOffset? IssuedAt,
    DateTimeOffset? ExpiresAt,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt)
{
    /// <summary>
    /// The comparison ignores case, so "Pending" and "PENDING" both match. A null or unknown status
    /// makes all three checks false.
    /// </summary>
    public bool IsPending => string.Equals(Status, "pending", StringComparison.OrdinalIgnoreCase);

    public bool IsIssued => string.Equals(Status, "issued", StringComparison.OrdinalIgnoreCase);

    public bool IsRevoked => string.Equals(Status, "revoked", StringComparison.OrdinalIgnoreCase);
}
