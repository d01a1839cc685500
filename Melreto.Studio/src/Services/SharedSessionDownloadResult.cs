/*
 * Small value types carry the outcome of shared-session downloads and listings, and
 * SharedSessionManifestFactory builds the manifest that describes an uploaded session stream. Each
 * result type pairs a success flag with a message. Its Failure factory routes the text through
 * SharedSessionResultMessages.Normalize, so a blank reason is replaced by a fixed fallback. The
 * manifest factory copies team, account, session and archive descriptor data into
 * SharedSessionStreamManifest and its author and file classes, whose string properties start as
 * empty strings.
 */
namespace Melreto.Studio.Services;

internal readonly record struct SharedSessionDownloadProgress(long BytesTransferred, long TotalBytes)
{
    /// <summary>
    /// Only this factory clamps negative values to zero; the positional constructor keeps them as
    /// given. For example, Create(-5, 100) gives (0, 100).
    /// </summary>
    public static SharedSessionDownloadProgress Create(long bytesTransferred, long totalBytes)
        => new(Math.Max(0L, bytesTransferred), Math.Max(0L, totalBytes));
}

internal readonly record struct SharedSessionDownloadResult(
    bool IsSuccess,
    string Message,
    string ArchiveFilePath)
{
    public static SharedSessionDownloadResult Success(string archiveFilePath)
        => new(true, string.Empty, archiveFilePath);

    /// <summary>
    /// Failure("  ") yields the fallback text below, and Failure(" Timeout ") yields "Timeout";
    /// ArchiveFilePath is always empty on failure.
    /// </summary>
    public static SharedSessionDownloadResult Failure(string message)
        => new(false, SharedSessionResultMessages.Normalize(message, "Unable to download the shared session."), string.Empty);
}

internal readonly record struct SharedSessionListResult(
    bool IsSuccess,
    string Message,
    IReadOnlyList<SharedSessionSummary> Sessions,
    string CurrentUserId)
{
    public static SharedSessionListResult Success(IReadOnlyList<SharedSessionSummary> sessions, string currentUserId)
        => new(true, string.Empty, sessions, currentUserId);

    /// <summary>
    /// Sessions is an empty array rather than null, so callers can enumerate a failed result
    /// without a check.
    /// </summary>
    public static SharedSessionListResult Failure(string message)
        => new(false, SharedSessionResultMessages.Normalize(message, "Unable to load shared sessions."), Array.Empty<SharedSessionSummary>(), string.Empty);
}

internal static class SharedSessionManifestFactory
{
    public static SharedSessionStreamManifest Create(
        SharedSessionTeam team,
        Accounts.AccountAuthenticationProfile account,
        Guid sessionRowId,
        SharedSessionUploadSource session,
        IReadOnlyList<ArchiveEntryDescriptor> descriptors)
    {
        // CreatedAtUtc is taken at call time, and Files is copied with ToArray, so later changes
        // to the descriptor list do not reach the manifest.
        return new SharedSessionStreamManifest
        {
            Schema = "melreto.shared-session.stream.v1",
            CreatedAtUtc = DateTimeOffset.UtcNow,
            TeamId = team.TeamId,
            TeamName = team.Name,
            SessionRowId = sessionRowId,
            SessionName = SharedSessionText.FirstNonEmpty(session.SessionName, session.SessionId),
            SourceSessionId = session.SessionId,
            AppId = session.AppId,
            AppName = session.AppDisplayName,
            Author = new SharedSessionStreamAuthor
            {
                UserId = account.UserId,
                Email = SharedSessionText.FirstNonEmpty(session.Author?.Email, account.Email),
                Name = SharedSessionText.FirstNonEmpty(session.Author?.Name, account.FullName),
                Company = SharedSessionText.FirstNonEmpty(session.Author?.Company, account.Company)
            },
            Files = descriptors.Select(descriptor => new SharedSessionStreamFile
            {
                EntryPath = descriptor.EntryPath,
                StoragePath = descriptor.StoragePath,
                ContentType = descriptor.ContentType,
                Kind = descriptor.Kind,
                ByteSize = descriptor.ByteSize
            }).ToArray()
        };
    }
}

internal sealed class SharedSessionStreamManifest
{
    public string Schema { get; init; } = string.Empty;
    public DateTimeOffset CreatedAtUtc { get; init; }
    public Guid TeamId { get; init; }
    public string TeamName { get; init; } = string.Empty;
    public Guid SessionRowId { get; init; }
    public string SessionName { get; init; } = string.Empty;
    public string SourceSessionId { get; init; } = string.Empty;
    public string AppId { get; init; } = string.Empty;
    public string AppName { get; init; } = string.Empty;
    /// <summary>
    /// This is nullable, so a manifest built outside the factory may have no author.
    /// </summary>
    public SharedSessionStreamAuthor? Author { get; init; }
    public IReadOnlyList<SharedSessionStreamFile> Files { get; init; } = Array.Empty<SharedSessionStreamFile>();
}

internal sealed class SharedSessionStreamAuthor
{
    public string UserId { get; init; } = string.Empty;
    public string Email { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string Company { get; init; } = string.Empty;
}

internal sealed class SharedSessionStreamFile
{
    public string EntryPath { get; init; } = string.Empty;
    public string StoragePath { get; init; } = string.Empty;
    public string ContentType { get; init; } = string.Empty;
    public string Kind { get; init; } = string.Empty;
    public long ByteSize { get; init; }
}
