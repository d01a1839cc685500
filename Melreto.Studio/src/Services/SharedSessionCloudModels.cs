namespace Melreto.Studio.Services;

/// <summary>
/// A team the signed-in account belongs to. Role is the account's role in it ("owner", "admin" or
/// "member"); the attachment limits are already normalized.
/// </summary>
internal sealed record SharedSessionTeam(
    Guid TeamId,
    string Name,
    int MemberCap,
    string? Role,
    SharedSessionAttachmentLimits AttachmentLimits);

internal readonly record struct SharedSessionTeamLoadResult(
    bool IsSuccess,
    string Message,
    IReadOnlyList<SharedSessionTeam> Teams)
{
    public static SharedSessionTeamLoadResult Success(IReadOnlyList<SharedSessionTeam> teams)
        => new(true, string.Empty, teams);

    public static SharedSessionTeamLoadResult Failure(string message)
        => new(false, SharedSessionResultMessages.Normalize(message, "Unable to load teams."), Array.Empty<SharedSessionTeam>());
}

internal readonly record struct SharedSessionUploadResult(
    bool IsSuccess,
    string Message,
    SharedSessionSummary? Summary)
{
    public static SharedSessionUploadResult Success(SharedSessionSummary summary)
        => new(true, string.Empty, summary);

    public static SharedSessionUploadResult Failure(string message)
        => new(false, SharedSessionResultMessages.Normalize(message, "Unable to share the session."), null);
}
