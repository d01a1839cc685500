/*
 * Wraps the shared-session cloud service so callers get cloud session results for three tasks:
 * listing teams filtered by a query, looking up sessions, and sharing a session by uploading it to
 * a chosen team. Each public method awaits the cloud service. A failed result becomes a Failure
 * that carries the service's message unchanged. Successful data is mapped into CloudSession
 * records through the private converters. Sharing loads the teams again before the upload, because
 * the upload takes the team object rather than just its ID.
 */
using Melreto.Host;
using Melreto.Studio.Services;

namespace Melreto.Studio.Services;

internal sealed class CloudSessionSharingService : ICloudSessionSharingService
{
    private readonly ISharedSessionCloudService sharedSessionCloudService;

    public CloudSessionSharingService(ISharedSessionCloudService sharedSessionCloudService)
    {
        this.sharedSessionCloudService = sharedSessionCloudService ?? throw new ArgumentNullException(nameof(sharedSessionCloudService));
    }

    public async Task<CloudSessionTeamQueryResult> ListTeamsAsync(
        string? query,
        CancellationToken cancellationToken = default)
    {
        SharedSessionTeamLoadResult result = await sharedSessionCloudService.LoadTeamsAsync(cancellationToken)
            .ConfigureAwait(false);
        if (!result.IsSuccess)
        {
            return CloudSessionTeamQueryResult.Failure(result.Message);
        }

        // A null, empty or whitespace query matches every team, since MatchesTeam returns true for
        // a whitespace normalized query.
        string normalizedQuery = SharedSessionText.Normalize(query);

        return CloudSessionTeamQueryResult.Success(result.Teams
            .Where(team => MatchesTeam(team, normalizedQuery))
            .Select(ToCloudTeam)
            .ToArray());
    }

    public async Task<CloudSessionLookupResult> FindSessionsAsync(
        CloudSessionLookupRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        SharedSessionListResult result = await sharedSessionCloudService.FindSessionsAsync(
                request.SharedSessionId,
                request.SourceSessionId,
                request.TeamId,
                cancellationToken,
                request.IncludeArchived)
            .ConfigureAwait(false);
        if (!result.IsSuccess)
        {
            return CloudSessionLookupResult.Failure(result.Message);
        }

        return CloudSessionLookupResult.Success(
            result.Sessions.Select(ToCloudSessionSummary).ToArray());
    }

    public async Task<CloudSessionShareResult> ShareSessionAsync(
        CloudSessionShareRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        SharedSessionTeamLoadResult teamResult = await sharedSessionCloudService.LoadTeamsAsync(cancellationToken)
            .ConfigureAwait(false);
        if (!teamResult.IsSuccess)
        {
            return CloudSessionShareResult.Failure(teamResult.Message);
        }

        // The requested team has to be among the teams loaded for this account. An unknown ID
        // fails here, and no upload is attempted.
        SharedSessionTeam? targetTeam = teamResult.Teams.FirstOrDefault(candidate => candidate.TeamId == request.TeamId);
        if (targetTeam is null)
        {
            return CloudSessionShareResult.Failure($"Team '{request.TeamId:D}' was not found for this account.");
        }

        // Only the normalized access status is sent to the upload. The raw request value is never
        // sent. If normalization fails, the error names the accepted values.
        if (!CloudSessionAccessStatus.TryNormalize(request.AccessStatus, out string normalizedAccessStatus))
        {
            return CloudSessionShareResult.Failure(
                "accessLevel must be one of: team, authenticated, public.");
        }

        SharedSessionUploadResult uploadResult = await sharedSessionCloudService.UploadSessionStreamAsync(
                targetTeam,
                request.Session,
                request.ArchiveFilePath,
                normalizedAccessStatus,
                cancellationToken,
                default(Guid))
            .ConfigureAwait(false);

        // A reported success that has a null Summary still counts as a failure. This check means
        // ToCloudSessionSummary never receives null.
        if (!uploadResult.IsSuccess || uploadResult.Summary is null)
        {
            return CloudSessionShareResult.Failure(uploadResult.Message);
        }

        return CloudSessionShareResult.Success(ToCloudSessionSummary(uploadResult.Summary));
    }

    /// <summary>
    /// The match is a case-insensitive substring test on the name, the role or the hyphenated "D"
    /// form of the team ID. For example, the query "admin" matches a team whose Role is "Admin". A
    /// team with a null Role matches only on its name or ID.
    /// </summary>
    private static bool MatchesTeam(SharedSessionTeam team, string normalizedQuery)
    {
        if (string.IsNullOrWhiteSpace(normalizedQuery))
        {
            return true;
        }

        return team.Name.Contains(normalizedQuery, StringComparison.OrdinalIgnoreCase)
            || (team.Role?.Contains(normalizedQuery, StringComparison.OrdinalIgnoreCase) ?? false)
            || team.TeamId.ToString("D").Contains(normalizedQuery, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The attachment limits are copied into a new CloudSessionAttachmentLimits, so the result does
    /// not share the SharedSession limits object.
    /// </summary>
    private static CloudSessionTeam ToCloudTeam(SharedSessionTeam team)
    {
        return new CloudSessionTeam(
            team.TeamId,
            team.Name,
            team.MemberCap,
            team.Role,
            new CloudSessionAttachmentLimits(
                team.AttachmentLimits.MaxFileBytes,
                team.AttachmentLimits.MaxTotalBytes));
    }

    /// <summary>
    /// Fields are copied one for one in constructor order, with no conversion. The lookup and share
    /// paths both use this mapping, so their summaries match.
    /// </summary>
    private static CloudSessionSummary ToCloudSessionSummary(SharedSessionSummary session)
    {
        return new CloudSessionSummary(
            session.Id,
            session.TeamId,
            session.AccessStatus,
            session.AppId,
            session.AppName,
            session.SessionId,
            session.Title,
            session.StorageLayout,
            session.StreamByteSize,
            session.UploadedAt,
            session.AuthorEmail,
            session.AuthorName);
    }
}
