/*
 * Declares the contract and data shapes for listing teams, looking up shared sessions and sharing
 * a session with a team. Each operation returns a record struct carrying IsSuccess, a message and
 * a payload, built through its Success or Failure factory. Access levels are normalized by
 * CloudSessionAccessStatus.
 */
namespace Melreto.Studio.Services;

/// <summary>
/// Team listing, lookup and sharing of sessions for callers outside the Studio's views.
/// </summary>
internal interface ICloudSessionSharingService
{
    Task<CloudSessionTeamQueryResult> ListTeamsAsync(string? query, CancellationToken cancellationToken = default);

    Task<CloudSessionLookupResult> FindSessionsAsync(CloudSessionLookupRequest request, CancellationToken cancellationToken = default);

    Task<CloudSessionShareResult> ShareSessionAsync(CloudSessionShareRequest request, CancellationToken cancellationToken = default);
}

internal static class CloudSessionAccessStatus
{
    /// <summary>
    /// Accepts team, authenticated or public in any case; blank means team.
    /// </summary>
    public static bool TryNormalize(string? value, out string normalized)
    {
        // normalized is set even on failure. For example, " Public " gives "public" and true, ""
        // gives "team" and true, and "Private" gives "private" and false.
        normalized = string.IsNullOrWhiteSpace(value) ? "team" : value.Trim().ToLowerInvariant();
        return normalized is "team" or "authenticated" or "public";
    }
}

internal sealed record CloudSessionAttachmentLimits(long MaxFileBytes, long MaxTotalBytes);

internal sealed record CloudSessionTeam(
    Guid TeamId,
    string Name,
    int MemberCap,
    string? Role,
    CloudSessionAttachmentLimits AttachmentLimits);

internal sealed record CloudSessionSummary(
    Guid Id,
    Guid TeamId,
    string AccessStatus,
    string AppId,
    string AppName,
    string SessionId,
    string Title,
    string StorageLayout,
    long StreamByteSize,
    DateTimeOffset UploadedAt,
    string AuthorEmail,
    string AuthorName);

/// <summary>
/// SharedSessionId and TeamId are optional, SourceSessionId is required, and IncludeArchived
/// defaults to false.
/// </summary>
internal sealed record CloudSessionLookupRequest(
    Guid? SharedSessionId,
    string SourceSessionId,
    Guid? TeamId,
    bool IncludeArchived = false);

/// <summary>
/// global:: names AppSessionSnapshot from the global namespace.
/// </summary>
internal sealed record CloudSessionShareRequest(
    Guid TeamId,
    global::AppSessionSnapshot Session,
    string ArchiveFilePath,
    string? AccessStatus = null);

/// <summary>
/// Success carries an empty message and Failure carries an empty list, so Teams is not null from
/// either factory.
/// </summary>
internal readonly record struct CloudSessionTeamQueryResult(bool IsSuccess, string Message, IReadOnlyList<CloudSessionTeam> Teams)
{
    public static CloudSessionTeamQueryResult Success(IReadOnlyList<CloudSessionTeam> teams) => new(true, string.Empty, teams);

    /// <summary>
    /// The given message is passed to SharedSessionResultMessages.Normalize together with a
    /// fallback text specific to this operation.
    /// </summary>
    public static CloudSessionTeamQueryResult Failure(string message)
        => new(false, SharedSessionResultMessages.Normalize(message, "Unable to load teams."), []);
}

internal readonly record struct CloudSessionLookupResult(bool IsSuccess, string Message, IReadOnlyList<CloudSessionSummary> Sessions)
{
    public static CloudSessionLookupResult Success(IReadOnlyList<CloudSessionSummary> sessions) => new(true, string.Empty, sessions);

    public static CloudSessionLookupResult Failure(string message)
        => new(false, SharedSessionResultMessages.Normalize(message, "Unable to find shared sessions."), []);
}

internal readonly record struct CloudSessionShareResult(bool IsSuccess, string Message, CloudSessionSummary? Session)
{
    public static CloudSessionShareResult Success(CloudSessionSummary session) => new(true, string.Empty, session);

    /// <summary>
    /// A failed share has a null Session, so callers should check IsSuccess before reading it.
    /// </summary>
    public static CloudSessionShareResult Failure(string message)
        => new(false, SharedSessionResultMessages.Normalize(message, "Unable to share the session."), null);
}
