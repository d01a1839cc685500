/*
 * Talks to a Supabase project for team sharing. Each call builds a request with Rest,
 * StorageRequest or Function on top of CreateRequest, which adds the publishable key and the
 * account's bearer token. The request is then sent through SendAsync and SendJsonAsync, which turn
 * HTTP status, network and JSON errors into failure results instead of exceptions. Most operations
 * first require a signed-in account with a Supabase access token and otherwise return the sign-in
 * message. Sharing uploads the archive's files to storage, then the manifest, then writes the
 * session row; downloading reads the manifest and rebuilds a zip. The only mutable state is the
 * capabilities cache.
 */
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Melreto.Infrastructure;
using Melreto.Studio.Accounts;
using Melreto.Studio.Analytics;
using Melreto.Studio.ViewModels;
using Melreto.Studio.Web;
using Microsoft.AspNetCore.StaticFiles;

namespace Melreto.Studio.Services;

/// <summary>
/// Teams, team apps and pairing requests, shared sessions, their attachments and hosted AI analysis,
/// on the Supabase project: REST tables, the storage buckets of SharedSessionCloudConstants and the
/// session-ai edge functions, all with the signed-in account's token.
/// </summary>
internal sealed class SharedSessionCloudService : ISharedSessionCloudService
{
    /// <summary>
    /// CreateRequest reads these on each request. The publishable-key variable is tried before the
    /// anon-key variable, and the defaults below are passed after both.
    /// </summary>
    private const string SupabaseUrlEnvironmentVariable = "MELRETO_SUPABASE_URL";
    private const string SupabasePublishableKeyEnvironmentVariable = "MELRETO_SUPABASE_PUBLISHABLE_KEY";
    private const string SupabaseAnonKeyEnvironmentVariable = "MELRETO_SUPABASE_ANON_KEY";
    /// <summary>
    /// Given last to FirstNonEmpty in CreateRequest, after the environment variables.
    /// </summary>
    private const string DefaultSupabaseUrl = "https://leads-project.example";
    private const string DefaultSupabasePublishableKey = "YOUR_SUPABASE_PUBLISHABLE_KEY";
    /// <summary>
    /// Table names go into REST paths of the form /rest/v1/{table}.
    /// </summary>
    private const string TeamsTable = "teams";
    private const string TeamMembersTable = "team_members";
    private const string TeamAppsTable = "team_apps";
    private const string TeamPairingConfigsTable = "team_pairing_configs";
    private const string SessionsTable = "team_sessions";
    private const string AttachmentsTable = "team_session_attachments";
    private const string AiExtractionsTable = "session_ai_extractions";
    /// <summary>
    /// Returned by the guarded operations when Account is null.
    /// </summary>
    private const string SignInRequiredMessage = "Sign in to use team sharing.";
    /// <summary>
    /// Error details longer than this are cut to this many characters and "..." is appended.
    /// </summary>
    private const int MaximumErrorBodyLength = 500;

    private readonly IAccountAuthenticationStore accountAuthenticationStore;
    private readonly HttpClient httpClient;
    private readonly IStudioAnalyticsService analyticsService;
    /// <summary>
    /// Filled by the first successful LoadSessionAiReadStateAsync and reused for any session
    /// afterwards. It is replaced only when a call passes forceRefresh; nothing else clears it.
    /// </summary>
    private SessionAiCapabilities? cachedAiCapabilities;

    public SharedSessionCloudService(
        IAccountAuthenticationStore accountAuthenticationStore,
        ISharedHttpClient sharedHttpClient,
        IStudioAnalyticsService analyticsService)
    {
        this.accountAuthenticationStore = accountAuthenticationStore ?? throw new ArgumentNullException(nameof(accountAuthenticationStore));
        ArgumentNullException.ThrowIfNull(sharedHttpClient);
        this.analyticsService = analyticsService ?? throw new ArgumentNullException(nameof(analyticsService));
        // The client comes from the shared holder and is not disposed by this class.
        httpClient = sharedHttpClient.HttpClient;
    }

    /// <summary>
    /// Read fresh on each access, so a sign-in or sign-out takes effect on the next call. A profile
    /// without a Supabase access token counts as signed out.
    /// </summary>
    private AccountAuthenticationProfile? Account =>
        accountAuthenticationStore.Current is { HasSupabaseAccessToken: true } account ? account : null;

    public async Task<SharedSessionTeamLoadResult> LoadTeamsAsync(CancellationToken cancellationToken = default)
    {
        if (Account is not { } account)
        {
            return SharedSessionTeamLoadResult.Failure(SignInRequiredMessage);
        }

        // Membership rows give the account's team ids and roles. The teams query that follows is
        // not filtered by user, so the two are joined in memory below.
        var members = await SendJsonAsync<JsonArray>(Rest(HttpMethod.Get, TeamMembersTable, $"user_id={Eq(account.UserId)}&select=team_id,role", account), cancellationToken);
        if (!members.IsSuccess)
        {
            return SharedSessionTeamLoadResult.Failure(members.Message);
        }

        // Teams come back sorted by name, and the final list keeps that order.
        var teams = await SendJsonAsync<TeamRow[]>(Rest(HttpMethod.Get, TeamsTable, "select=*&order=name.asc", account), cancellationToken);
        if (!teams.IsSuccess)
        {
            return SharedSessionTeamLoadResult.Failure(teams.Message);
        }

        // Rows with a missing or non-Guid team_id are dropped. If a team appears twice, the first
        // row's role wins, so rows (T1, "owner") and (T1, "member") map T1 to the normalized
        // "owner".
        var roles = members.Value!.OfType<JsonObject>()
            .Where(member => Guid.TryParse(ReadString(member, "team_id"), out _))
            .GroupBy(member => Guid.Parse(ReadString(member, "team_id")))
            .ToDictionary(group => group.Key, group => SharedSessionText.NormalizeOptional(ReadString(group.First(), "role")));
        // Teams without a membership row are left out, which also keeps the roles lookup from
        // missing. A blank name falls back to the team id in hyphenated form. Attachment limits
        // are normalized here.
        return SharedSessionTeamLoadResult.Success(teams.Value!
            .Where(team => roles.ContainsKey(team.Id))
            .Select(team => new SharedSessionTeam(
                team.Id,
                SharedSessionText.FirstNonEmpty(team.Name, team.Id.ToString("D")),
                team.MemberCap,
                roles[team.Id],
                new SharedSessionAttachmentLimits(team.SessionAttachmentMaxFileBytes, team.SessionAttachmentMaxTotalBytes).Normalize()))
            .ToArray());
    }

    public async Task<TeamAppSyncStateLoadResult> LoadTeamAppSyncStateAsync(SharedSessionTeam? team, CancellationToken cancellationToken = default)
    {
        if (Account is not { } account)
        {
            return TeamAppSyncStateLoadResult.Failure(SignInRequiredMessage);
        }

        if (team is null)
        {
            return TeamAppSyncStateLoadResult.Failure("Choose a team before syncing apps.");
        }

        // Apps and pairing configs come from two queries, and a failure of either fails the whole
        // load. Configs arrive oldest first.
        var apps = await SendJsonAsync<TeamAppRow[]>(Rest(HttpMethod.Get, TeamAppsTable, $"team_id={Eq(team.TeamId)}&select=*", account), cancellationToken);
        if (!apps.IsSuccess)
        {
            return TeamAppSyncStateLoadResult.Failure(apps.Message);
        }

        var configs = await SendJsonAsync<TeamPairingConfigRow[]>(Rest(HttpMethod.Get, TeamPairingConfigsTable, $"team_id={Eq(team.TeamId)}&select=*&order=created_at.asc", account), cancellationToken);
        return configs.IsSuccess
            ? TeamAppSyncStateLoadResult.Success(
                apps.Value!.Select(SharedSessionRowMapper.ToTeamAppProfile).ToArray(),
                configs.Value!.Select(SharedSessionRowMapper.ToTeamPairingConfigProfile).ToArray())
            : TeamAppSyncStateLoadResult.Failure(configs.Message);
    }

    public async Task<TeamAppSaveResult> SaveTeamAppAsync(
        SharedSessionTeam team,
        TeamAppCloudProfile? existingApp,
        global::KnownAppDefinition app,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(team);
        ArgumentNullException.ThrowIfNull(app);
        if (Account is not { } account)
        {
            return TeamAppSaveResult.Failure(SignInRequiredMessage);
        }

        var body = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["team_id"] = team.TeamId,
            ["app_id"] = app.AppId,
            ["name"] = app.Name,
            ["metadata"] = TeamAppMetadata.Create(app),
        };
        // The creator is sent only on insert, so an update leaves the stored creator unchanged.
        if (existingApp is null)
        {
            body["created_by_user_id"] = account.UserId;
        }

        // With no existing app the request is a POST. Otherwise it is a PATCH by the cloud row id.
        // Both ask for the saved rows back.
        var saved = await SendJsonAsync<TeamAppRow[]>(existingApp is null
            ? Rest(HttpMethod.Post, TeamAppsTable, "select=*", account, body)
            : Rest(HttpMethod.Patch, TeamAppsTable, $"id={Eq(existingApp.Id)}&select=*", account, body), cancellationToken);
        // A successful request that returns an empty array, such as a PATCH that matched no row,
        // is reported as not saved.
        return saved.IsSuccess && saved.Value is [var row, ..]
            ? TeamAppSaveResult.Success(SharedSessionRowMapper.ToTeamAppProfile(row))
            : TeamAppSaveResult.Failure(saved.IsSuccess ? $"The team app {app.AppId} was not saved." : saved.Message);
    }

    public Task<TeamPairingConfigSaveResult> CreateTeamPairingRequestAsync(
        SharedSessionTeam team,
        TeamAppCloudProfile teamApp,
        string requestedDuration,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(team);
        ArgumentNullException.ThrowIfNull(teamApp);
        // A new request starts as "pending" and records which user asked for it.
        return SavePairingConfigAsync(HttpMethod.Post, "select=*", account => new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["team_id"] = team.TeamId,
            ["team_app_id"] = teamApp.Id,
            ["requested_by_user_id"] = account.UserId,
            ["requested_duration"] = requestedDuration,
            ["status"] = "pending",
        }, cancellationToken);
    }

    public Task<TeamPairingConfigSaveResult> MarkTeamPairingConfigIssuedAsync(
        TeamPairingConfigCloudProfile pairingConfig,
        string configId,
        JsonNode configDocument,
        string compactCode,
        DateTimeOffset issuedAtUtc,
        DateTimeOffset expiresAtUtc,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(pairingConfig);
        // Issuing stores the generated config, its compact code, its validity window and the
        // issuing user. It also puts a null failure_message entry in the body.
        return SavePairingConfigAsync(HttpMethod.Patch, $"id={Eq(pairingConfig.Id)}&select=*", account => new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["status"] = "issued",
            ["config_id"] = configId,
            ["config_document"] = configDocument,
            ["compact_code"] = compactCode,
            ["failure_message"] = null,
            ["issued_by_user_id"] = account.UserId,
            ["issued_at"] = issuedAtUtc,
            ["expires_at"] = expiresAtUtc,
        }, cancellationToken);
    }

    public Task<TeamPairingConfigSaveResult> MarkTeamPairingConfigFailedAsync(
        TeamPairingConfigCloudProfile pairingConfig,
        string failureMessage,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(pairingConfig);
        // Only the status and the message are sent; the issued fields are left as they are.
        return SavePairingConfigAsync(HttpMethod.Patch, $"id={Eq(pairingConfig.Id)}&select=*", _ => new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["status"] = "failed",
            ["failure_message"] = failureMessage,
        }, cancellationToken);
    }

    /// <summary>
    /// The body delegate runs after the sign-in check and receives the account. The request and
    /// issue bodies take their user id fields from that account.
    /// </summary>
    private async Task<TeamPairingConfigSaveResult> SavePairingConfigAsync(
        HttpMethod method,
        string query,
        Func<AccountAuthenticationProfile, Dictionary<string, object?>> createBody,
        CancellationToken cancellationToken)
    {
        if (Account is not { } account)
        {
            return TeamPairingConfigSaveResult.Failure(SignInRequiredMessage);
        }

        var saved = await SendJsonAsync<TeamPairingConfigRow[]>(Rest(method, TeamPairingConfigsTable, query, account, createBody(account)), cancellationToken);
        // An empty result array from a successful request is reported as not found.
        return saved.IsSuccess && saved.Value is [var row, ..]
            ? TeamPairingConfigSaveResult.Success(SharedSessionRowMapper.ToTeamPairingConfigProfile(row))
            : TeamPairingConfigSaveResult.Failure(saved.IsSuccess ? "The team pairing request was not found." : saved.Message);
    }

    public async Task<SharedSessionListResult> LoadSessionsAsync(
        SharedSessionTeam team,
        string search,
        CancellationToken cancellationToken = default,
        bool includeArchived = false)
    {
        ArgumentNullException.ThrowIfNull(team);
        // The server filters by team only. The search text is normalized once and applied in
        // memory to the returned rows.
        var result = await QuerySessionsAsync($"team_id={Eq(team.TeamId)}", includeArchived, cancellationToken);
        if (!result.IsSuccess)
        {
            return result;
        }

        var normalizedSearch = SharedSessionText.Normalize(search);
        return SharedSessionListResult.Success(
            result.Sessions.Where(session => SharedSessionSearchFilter.Matches(session, normalizedSearch)).ToArray(),
            result.CurrentUserId);
    }

    public Task<SharedSessionListResult> FindSessionsAsync(
        Guid? sharedSessionId,
        string sourceSessionId,
        Guid? teamId,
        CancellationToken cancellationToken = default,
        bool includeArchived = false)
    {
        // Each given id adds one filter, and the filters are joined with '&', which PostgREST
        // combines as AND. Guid.Empty and blank ids count as not given.
        var filters = new List<string>();
        if (sharedSessionId is { } id && id != Guid.Empty)
        {
            filters.Add($"id={Eq(id)}");
        }

        if (!string.IsNullOrWhiteSpace(sourceSessionId))
        {
            filters.Add($"session_id={Eq(sourceSessionId.Trim())}");
        }

        if (teamId is { } team && team != Guid.Empty)
        {
            filters.Add($"team_id={Eq(team)}");
        }

        // With no filter, nothing is sent and a failure is returned.
        return filters.Count == 0
            ? Task.FromResult(SharedSessionListResult.Failure("Give a shared session id, a source session id or a team id."))
            : QuerySessionsAsync(string.Join('&', filters), includeArchived, cancellationToken);
    }

    private async Task<SharedSessionListResult> QuerySessionsAsync(string filters, bool includeArchived, CancellationToken cancellationToken)
    {
        if (Account is not { } account)
        {
            return SharedSessionListResult.Failure(SignInRequiredMessage);
        }

        // Example for a team without archived rows:
        // "team_id=eq.<id>&select=*&order=uploaded_at.desc&archived_at=is.null", which lists the
        // newest uploads first.
        var query = filters + "&select=*&order=uploaded_at.desc" + (includeArchived ? string.Empty : "&archived_at=is.null");
        var rows = await SendJsonAsync<SessionRow[]>(Rest(HttpMethod.Get, SessionsTable, query, account), cancellationToken);
        return rows.IsSuccess
            ? SharedSessionListResult.Success(rows.Value!.Select(SharedSessionRowMapper.ToSummary).ToArray(), account.UserId)
            : SharedSessionListResult.Failure(rows.Message);
    }

    public async Task<SharedSessionOperationResult> ArchiveSessionAsync(
        SharedSessionSummary session,
        bool shouldArchive,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(session);
        if (Account is not { } account)
        {
            return SharedSessionOperationResult.Failure(SignInRequiredMessage);
        }

        // Archiving sets the time and the user together; restoring sends null for both.
        var body = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["archived_at"] = shouldArchive ? DateTimeOffset.UtcNow : null,
            ["archived_by_user_id"] = shouldArchive ? account.UserId : null,
        };
        var rows = await SendJsonAsync<SessionRow[]>(Rest(HttpMethod.Patch, SessionsTable, $"id={Eq(session.Id)}&select=*", account, body), cancellationToken);
        return rows.IsSuccess && rows.Value is [var row, ..]
            ? SharedSessionOperationResult.Success(shouldArchive ? "Shared session archived." : "Shared session restored.", SharedSessionRowMapper.ToSummary(row))
            : SharedSessionOperationResult.Failure(rows.IsSuccess ? "The shared session was not found." : rows.Message);
    }

    /// <summary>
    /// The row goes first, so a session the account may not delete keeps its files; the stream
    /// files named by the manifest and the manifest itself follow.
    /// </summary>
    public async Task<SharedSessionOperationResult> DeleteSessionAsync(
        SharedSessionSummary session,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(session);
        if (Account is not { } account)
        {
            return SharedSessionOperationResult.Failure(SignInRequiredMessage);
        }

        // The manifest is fetched before the row is deleted, and its outcome is not checked. If it
        // fails, only the manifest path itself is removed from storage later.
        var manifestPath = ResolveManifestPath(session);
        var manifest = await SendJsonAsync<SharedSessionStreamManifest>(StorageRequest(HttpMethod.Get, session.StorageBucket, manifestPath, account), cancellationToken);
        // An empty result stops here, before any storage object is removed.
        var rows = await SendJsonAsync<SessionRow[]>(Rest(HttpMethod.Delete, SessionsTable, $"id={Eq(session.Id)}&select=id", account), cancellationToken);
        if (!rows.IsSuccess || rows.Value is not [_, ..])
        {
            return SharedSessionOperationResult.Failure(rows.IsSuccess ? "The shared session was not found." : rows.Message);
        }

        // Example: manifest files "a" and "b" give ["a", "b", manifestPath], and all of them are
        // removed in one request.
        var paths = (manifest.Value?.Files.Select(file => file.StoragePath) ?? []).Append(manifestPath).ToArray();
        var deleted = await DeleteObjectsAsync(session.StorageBucket, paths, account, cancellationToken);
        // A failed storage delete still reports failure although the row is already gone, and the
        // message says so.
        return deleted.IsSuccess
            ? SharedSessionOperationResult.Success("Shared session deleted.", session)
            : SharedSessionOperationResult.Failure("The shared session was deleted, but its files were not: " + deleted.Message);
    }

    public Task<SharedSessionUploadResult> UploadSessionStreamAsync(
        SharedSessionTeam team,
        SessionViewModel session,
        string archiveFilePath,
        string accessStatus = null,
        CancellationToken cancellationToken = default,
        Guid sessionRowId = default)
    {
        ArgumentNullException.ThrowIfNull(session);
        // Both public overloads reduce their session to a SharedSessionUploadSource and forward to
        // the private worker.
        return UploadSessionStreamAsync(team, SharedSessionUploadSource.FromSessionViewModel(session), archiveFilePath, accessStatus, sessionRowId, cancellationToken);
    }

    public Task<SharedSessionUploadResult> UploadSessionStreamAsync(
        SharedSessionTeam team,
        global::AppSessionSnapshot session,
        string archiveFilePath,
        string accessStatus = null,
        CancellationToken cancellationToken = default,
        Guid sessionRowId = default)
    {
        ArgumentNullException.ThrowIfNull(session);
        return UploadSessionStreamAsync(team, SharedSessionUploadSource.FromSnapshot(session), archiveFilePath, accessStatus, sessionRowId, cancellationToken);
    }

    /// <summary>
    /// Uploads each file of the exported archive under "{team}/{row}/files/", then the manifest,
    /// then inserts the session row (or updates it when a row id is given).
    /// </summary>
    private async Task<SharedSessionUploadResult> UploadSessionStreamAsync(
        SharedSessionTeam team,
        SharedSessionUploadSource source,
        string archiveFilePath,
        string? accessStatus,
        Guid sessionRowId,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(team);
        if (Account is not { } account)
        {
            return SharedSessionUploadResult.Failure(SignInRequiredMessage);
        }

        // Live sessions are refused before anything is read or uploaded.
        if (source.IsLive)
        {
            return SharedSessionUploadResult.Failure(SharedSessionResultMessages.StreamingSessionShareBlocked);
        }

        // The access status must normalize to one of the listed levels. The normalized value is
        // what the row and the analytics event store.
        if (!CloudSessionAccessStatus.TryNormalize(accessStatus, out var normalizedAccessStatus))
        {
            return SharedSessionUploadResult.Failure("accessLevel must be one of: team, authenticated, public.");
        }

        // Without a given row id a new one is made here, so the storage paths and the row share
        // the same id.
        var rowId = sessionRowId == Guid.Empty ? Guid.NewGuid() : sessionRowId;
        IReadOnlyList<ArchiveEntryDescriptor> descriptors;
        try
        {
            // Descriptors come from the archive reader. The zip is then opened again to read each
            // entry's bytes.
            descriptors = SharedSessionArchiveDescriptorReader.Read(archiveFilePath, team.TeamId, rowId);
            using var archive = ZipFile.OpenRead(archiveFilePath);
            // Directory entries, which have an empty Name, are skipped. Paths are normalized so
            // they match the descriptors' EntryPath, and duplicate paths keep the first entry.
            var entries = archive.Entries
                .Where(entry => !string.IsNullOrWhiteSpace(entry.Name))
                .GroupBy(entry => SharedSessionStoragePaths.NormalizeArchiveEntryPath(entry.FullName))
                .ToDictionary(group => group.Key, group => group.First());
            foreach (var descriptor in descriptors)
            {
                // Each entry is read fully into memory before upload. StorageRequest adds x-upsert
                // when content is given, so sharing into the same row again replaces the objects.
                using var content = new ByteArrayContent(await ReadEntryAsync(entries[descriptor.EntryPath], cancellationToken));
                content.Headers.ContentType = new MediaTypeHeaderValue(descriptor.ContentType);
                var uploaded = await SendAsync(StorageRequest(HttpMethod.Post, SharedSessionCloudConstants.SessionBucketName, descriptor.StoragePath, account, content), cancellationToken);
                // The first failed upload ends the share, with the entry path in the message.
                if (!uploaded.IsSuccess)
                {
                    return SharedSessionUploadResult.Failure($"Unable to upload {descriptor.EntryPath}: {uploaded.Message}");
                }
            }
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            // Only archive read errors are caught here. HTTP failures arrive as results, not as
            // exceptions.
            return SharedSessionUploadResult.Failure("Unable to read the session archive: " + exception.Message);
        }

        // The manifest is written only after every entry is in storage, so it never lists a file
        // whose upload failed.
        var manifest = SharedSessionManifestFactory.Create(team, account, rowId, source, descriptors);
        var manifestPath = SharedSessionStoragePaths.BuildManifestStoragePath(team.TeamId, rowId);
        using var manifestContent = new ByteArrayContent(JsonSerializer.SerializeToUtf8Bytes(manifest, JsonUtil.Compact));
        manifestContent.Headers.ContentType = new MediaTypeHeaderValue(SharedSessionCloudConstants.StreamManifestContentType);
        var manifestUploaded = await SendAsync(StorageRequest(HttpMethod.Post, SharedSessionCloudConstants.SessionBucketName, manifestPath, account, manifestContent), cancellationToken);
        if (!manifestUploaded.IsSuccess)
        {
            return SharedSessionUploadResult.Failure("Unable to upload the session manifest: " + manifestUploaded.Message);
        }

        // ArchiveByteSize is the local zip's size, while StreamByteSize is the sum of the
        // descriptor sizes.
        var row = CreateSessionRow(team, account, rowId, source, manifest, descriptors, normalizedAccessStatus, manifestPath, new FileInfo(archiveFilePath).Length);
        // Without a given row id the row is inserted. With one, that row is patched with the same
        // full body.
        var saved = await SendJsonAsync<SessionRow[]>(sessionRowId == Guid.Empty
            ? Rest(HttpMethod.Post, SessionsTable, "select=*", account, row)
            : Rest(HttpMethod.Patch, SessionsTable, $"id={Eq(rowId)}&select=*", account, row), cancellationToken);
        if (!saved.IsSuccess || saved.Value is not [var savedRow, ..])
        {
            return SharedSessionUploadResult.Failure(saved.IsSuccess ? "The shared session row was not saved." : saved.Message);
        }

        // Analytics are captured only after the row is saved.
        analyticsService.Capture(nameof(SharedSessionCloudService), "team_session_shared", new Dictionary<string, object>(StringComparer.Ordinal)
        {
            ["accessStatus"] = normalizedAccessStatus,
            ["fileCount"] = descriptors.Count,
            ["streamByteSize"] = row.StreamByteSize,
        });
        return SharedSessionUploadResult.Success(SharedSessionRowMapper.ToSummary(savedRow));
    }

    private static SessionRow CreateSessionRow(
        SharedSessionTeam team,
        AccountAuthenticationProfile account,
        Guid rowId,
        SharedSessionUploadSource source,
        SharedSessionStreamManifest manifest,
        IReadOnlyList<ArchiveEntryDescriptor> descriptors,
        string accessStatus,
        string manifestPath,
        long archiveByteSize)
    {
        // One timestamp serves as both UploadedAt and UpdatedAt.
        var now = DateTimeOffset.UtcNow;
        // Device fields stay null when the source has no device profile.
        var device = source.DeviceProfile?.Device;
        // DurationMs truncates, so 1.9 ms becomes 1. AuthorUserId is null when the account's user
        // id is not a Guid. IsEmulator takes IsVirtual when present and IsEmulator otherwise.
        // StoragePath is the "{team}/{row}/files" prefix of the entry objects.
        return new SessionRow
        {
            Id = rowId,
            TeamId = team.TeamId,
            UploadedByUserId = account.UserId,
            Title = manifest.SessionName,
            Description = source.Notes ?? string.Empty,
            AccessStatus = accessStatus,
            AppId = source.AppId,
            AppName = source.AppDisplayName,
            SessionId = source.SessionId,
            StorageBucket = SharedSessionCloudConstants.SessionBucketName,
            StoragePath = $"{team.TeamId:D}/{rowId:D}/files",
            StorageLayout = SharedSessionCloudConstants.StreamLayout,
            ArchiveContentType = SharedSessionCloudConstants.StreamManifestContentType,
            ManifestStoragePath = manifestPath,
            ArchiveByteSize = archiveByteSize,
            StreamByteSize = descriptors.Sum(descriptor => descriptor.ByteSize),
            StreamFileCount = descriptors.Count,
            CapturedStartAt = source.CreatedUtc,
            CapturedEndAt = source.LastUpdatedUtc,
            UploadedAt = now,
            UpdatedAt = now,
            DurationMs = (long)source.Duration.TotalMilliseconds,
            LogCount = source.LogCount,
            ScreenshotCount = source.ScreenshotCount,
            VisualTreeSnapshotCount = source.VisualTreeSnapshotCount,
            ArtifactSnapshotCount = source.ArtifactSnapshotCount,
            ArtifactFileCount = source.ArtifactFileCount,
            ArtifactByteSize = source.ArtifactByteSize,
            AnnotationCount = source.AnnotationCount,
            AnalysisCount = source.AnalysisCount,
            MetricSampleCount = source.MetricSampleCount,
            MetricChannelCount = source.MetricChannelCount,
            AuthorUserId = Guid.TryParse(account.UserId, out var authorUserId) ? authorUserId : null,
            AuthorEmail = manifest.Author?.Email,
            AuthorName = manifest.Author?.Name,
            AuthorCompany = manifest.Author?.Company,
            PlatformKey = source.PlatformKey,
            OperatingSystem = source.OperatingSystemDisplay,
            AppVersion = source.DeviceProfile?.App?.VersionName,
            SdkName = source.DeviceProfile?.Sdk?.Name,
            SdkVersion = source.DeviceProfile?.Sdk?.Version,
            SdkLanguage = source.DeviceProfile?.Sdk?.Language,
            DeviceModel = device?.Model,
            DeviceOsName = device?.OsName,
            IsEmulator = device?.IsVirtual ?? device?.IsEmulator,
            Tags = source.Tags.ToArray(),
        };
    }

    /// <summary>
    /// Rebuilds the session zip from the manifest's files; it is written next to the target and
    /// moved there only when every file arrived.
    /// </summary>
    public async Task<SharedSessionDownloadResult> DownloadSessionStreamArchiveAsync(
        SharedSessionSummary session,
        string archiveFilePath,
        CancellationToken cancellationToken = default,
        IProgress<SharedSessionDownloadProgress> progress = null)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentException.ThrowIfNullOrWhiteSpace(archiveFilePath);
        if (Account is not { } account)
        {
            return SharedSessionDownloadResult.Failure(SignInRequiredMessage);
        }

        // Sessions that the summary does not mark as streamable are refused before any request is
        // made.
        if (!session.IsStreamable)
        {
            return SharedSessionDownloadResult.Failure($"Shared sessions stored as '{session.StorageLayout}' cannot be opened by this Studio.");
        }

        // A missing or unreadable manifest fails the download before any file is written.
        var manifest = await SendJsonAsync<SharedSessionStreamManifest>(StorageRequest(HttpMethod.Get, session.StorageBucket, ResolveManifestPath(session), account), cancellationToken);
        if (!manifest.IsSuccess || manifest.Value is null)
        {
            return SharedSessionDownloadResult.Failure("Unable to download the session manifest: " + manifest.Message);
        }

        // Negative manifest sizes count as zero, so sizes 100, -1 and 50 give a total of 150.
        var totalBytes = manifest.Value.Files.Sum(file => Math.Max(0L, file.ByteSize));
        var transferredBytes = 0L;
        // Progress starts at zero of the manifest total before the first file.
        progress?.Report(SharedSessionDownloadProgress.Create(0, totalBytes));
        // The zip is built at "<target>.partial", so an existing archive at the target stays
        // intact until the move.
        var partialPath = archiveFilePath + ".partial";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(archiveFilePath))!);
            // Leaving this using block closes the zip before the move below. An early return
            // inside the block also closes it, and finally then removes the partial file.
            using (var archive = ZipFile.Open(partialPath, ZipArchiveMode.Create))
            {
                foreach (var file in manifest.Value.Files)
                {
                    var entryPath = SharedSessionStoragePaths.NormalizeArchiveEntryPath(file.EntryPath);
                    // A manifest path that normalizes to blank or fails the unsafe-path check
                    // aborts the whole download.
                    if (string.IsNullOrWhiteSpace(entryPath) || SharedSessionStoragePaths.IsUnsafeArchiveEntryPath(entryPath))
                    {
                        return SharedSessionDownloadResult.Failure($"The session manifest names an unsafe file: {file.EntryPath}");
                    }

                    // Files are downloaded one at a time, each fully into memory.
                    var content = await SendAsync(StorageRequest(HttpMethod.Get, session.StorageBucket, file.StoragePath, account), cancellationToken);
                    if (!content.IsSuccess)
                    {
                        return SharedSessionDownloadResult.Failure($"Unable to download {entryPath}: {content.Message}");
                    }

                    // Each manifest file becomes one zip entry at its normalized path.
                    await using (var entryStream = archive.CreateEntry(entryPath).Open())
                    {
                        await entryStream.WriteAsync(content.Value!, cancellationToken);
                    }

                    // Progress counts the bytes actually received, which can differ from the
                    // manifest's sizes.
                    transferredBytes += content.Value!.Length;
                    progress?.Report(SharedSessionDownloadProgress.Create(transferredBytes, totalBytes));
                }
            }

            // Overwrite replaces any earlier file at the target.
            File.Move(partialPath, archiveFilePath, overwrite: true);
            return SharedSessionDownloadResult.Success(archiveFilePath);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Only IO and access errors become failures. The caller's cancellation propagates, and
            // finally still removes the partial file.
            return SharedSessionDownloadResult.Failure("Unable to write the session archive: " + exception.Message);
        }
        finally
        {
            // File.Delete does not throw for a missing file, so this also runs without error after
            // a successful move.
            File.Delete(partialPath);
        }
    }

    public async Task<SharedSessionAttachmentListResult> LoadSessionAttachmentsAsync(Guid sessionId, CancellationToken cancellationToken = default)
    {
        // Shares LoadAttachmentStateAsync with uploads, which also supplies the team's normalized
        // limits.
        var state = await LoadAttachmentStateAsync(sessionId, cancellationToken);
        return state.IsSuccess
            ? SharedSessionAttachmentListResult.Success(state.Attachments, state.Limits)
            : SharedSessionAttachmentListResult.Failure(state.Message);
    }

    /// <summary>
    /// The file must fit the team's per-file limit and, with the session's other attachments, its
    /// total limit.
    /// </summary>
    public async Task<SharedSessionAttachmentUploadResult> UploadSessionAttachmentAsync(
        Guid sessionId,
        string name,
        string notes,
        string filePath,
        CancellationToken cancellationToken = default)
    {
        // The local file is checked before any request is sent.
        if (!File.Exists(filePath))
        {
            return SharedSessionAttachmentUploadResult.Failure($"The file {filePath} was not found.");
        }

        var state = await LoadAttachmentStateAsync(sessionId, cancellationToken);
        if (!state.IsSuccess)
        {
            return SharedSessionAttachmentUploadResult.Failure(state.Message);
        }

        var byteSize = new FileInfo(filePath).Length;
        // Example: a per-file limit of 10 MB, a total limit of 20 MB and 15 MB of existing
        // attachments. A 6 MB file passes this check, but 15 + 6 = 21 MB fails the next one.
        if (byteSize > state.Limits.MaxFileBytes)
        {
            return SharedSessionAttachmentUploadResult.Failure($"Attachments can be at most {FormatMegabytes(state.Limits.MaxFileBytes)} each.");
        }

        if (state.Attachments.Sum(attachment => attachment.ByteSize) + byteSize > state.Limits.MaxTotalBytes)
        {
            return SharedSessionAttachmentUploadResult.Failure($"A session's attachments can take at most {FormatMegabytes(state.Limits.MaxTotalBytes)} together.");
        }

        // This is non-null here because a successful state is built only inside the signed-in
        // branch.
        var account = state.Account!;
        var attachmentId = Guid.NewGuid();
        var fileName = FileNameUtil.Sanitize(Path.GetFileName(filePath));
        // The fresh attachment id keeps two uploads with the same file name in separate objects.
        // The stored name is sanitized, while OriginalFileName keeps the raw name.
        var storagePath = $"{state.TeamId:D}/{sessionId:D}/{attachmentId:D}/{fileName}";
        // The content type is looked up from the extension with the ASP.NET Core provider. Unknown
        // extensions get application/octet-stream.
        var contentType = new FileExtensionContentTypeProvider().TryGetContentType(fileName, out var knownType) ? knownType : "application/octet-stream";
        // The whole file is read into memory for one storage POST.
        using var content = new ByteArrayContent(await File.ReadAllBytesAsync(filePath, cancellationToken));
        content.Headers.ContentType = new MediaTypeHeaderValue(contentType);
        var uploaded = await SendAsync(StorageRequest(HttpMethod.Post, SharedSessionCloudConstants.SessionAttachmentBucketName, storagePath, account, content), cancellationToken);
        if (!uploaded.IsSuccess)
        {
            return SharedSessionAttachmentUploadResult.Failure(uploaded.Message);
        }

        var row = new SessionAttachmentRow
        {
            Id = attachmentId,
            SessionId = sessionId,
            TeamId = state.TeamId,
            UploadedByUserId = account.UserId,
            Name = SharedSessionText.FirstNonEmpty(name, fileName),
            Notes = SharedSessionText.Normalize(notes),
            StorageBucket = SharedSessionCloudConstants.SessionAttachmentBucketName,
            StoragePath = storagePath,
            ContentType = contentType,
            OriginalFileName = Path.GetFileName(filePath),
            ByteSize = byteSize,
            CreatedAt = DateTimeOffset.UtcNow,
            UpdatedAt = DateTimeOffset.UtcNow,
        };
        // The row is inserted after the object upload and records the team id resolved from the
        // session.
        var saved = await SendJsonAsync<SessionAttachmentRow[]>(Rest(HttpMethod.Post, AttachmentsTable, "select=*", account, row), cancellationToken);
        return saved.IsSuccess && saved.Value is [var savedRow, ..]
            ? SharedSessionAttachmentUploadResult.Success(SharedSessionRowMapper.ToAttachment(savedRow))
            : SharedSessionAttachmentUploadResult.Failure(saved.IsSuccess ? "The attachment was not saved." : saved.Message);
    }

    public async Task<SharedSessionAttachmentDownloadResult> DownloadSessionAttachmentAsync(
        SharedSessionAttachment attachment,
        string filePath,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(attachment);
        if (Account is not { } account)
        {
            return SharedSessionAttachmentDownloadResult.Failure(SignInRequiredMessage);
        }

        var content = await SendAsync(StorageRequest(HttpMethod.Get, attachment.StorageBucket, attachment.StoragePath, account), cancellationToken);
        if (!content.IsSuccess)
        {
            return SharedSessionAttachmentDownloadResult.Failure(content.Message);
        }

        try
        {
            // The target folder is created as needed, and an existing file is overwritten.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(filePath))!);
            await File.WriteAllBytesAsync(filePath, content.Value!, cancellationToken);
            return SharedSessionAttachmentDownloadResult.Success(filePath);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return SharedSessionAttachmentDownloadResult.Failure("Unable to save the attachment: " + exception.Message);
        }
    }

    public async Task<SessionAiOperationResult> DeleteSessionAttachmentAsync(
        SharedSessionAttachment attachment,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(attachment);
        if (Account is not { } account)
        {
            return SessionAiOperationResult.Failure(SignInRequiredMessage);
        }

        // The row is removed first. An empty result stops here, before the storage object is
        // touched.
        var rows = await SendJsonAsync<SessionAttachmentRow[]>(Rest(HttpMethod.Delete, AttachmentsTable, $"id={Eq(attachment.Id)}&select=id", account), cancellationToken);
        if (!rows.IsSuccess || rows.Value is not [_, ..])
        {
            return SessionAiOperationResult.Failure(rows.IsSuccess ? "The attachment was not found." : rows.Message);
        }

        // The single path goes into the bulk-delete body.
        var deleted = await DeleteObjectsAsync(attachment.StorageBucket, [attachment.StoragePath], account, cancellationToken);
        return deleted.IsSuccess
            ? SessionAiOperationResult.Success("Attachment deleted.")
            : SessionAiOperationResult.Failure("The attachment was removed, but its file was not: " + deleted.Message);
    }

    private async Task<AttachmentState> LoadAttachmentStateAsync(Guid sessionId, CancellationToken cancellationToken)
    {
        if (Account is not { } account)
        {
            return AttachmentState.Failure(SignInRequiredMessage);
        }

        // Three reads run in order: the session row, its team row, then the session's attachments,
        // oldest first.
        var team = await LoadSessionTeamAsync(sessionId, account, cancellationToken);
        if (!team.IsSuccess)
        {
            return AttachmentState.Failure(team.Message);
        }

        var rows = await SendJsonAsync<SessionAttachmentRow[]>(Rest(HttpMethod.Get, AttachmentsTable, $"session_id={Eq(sessionId)}&select=*&order=created_at.asc", account), cancellationToken);
        return rows.IsSuccess
            ? new AttachmentState(true, string.Empty, account, team.Value!.Id,
                rows.Value!.Select(SharedSessionRowMapper.ToAttachment).ToArray(),
                new SharedSessionAttachmentLimits(team.Value.SessionAttachmentMaxFileBytes, team.Value.SessionAttachmentMaxTotalBytes).Normalize())
            : AttachmentState.Failure(rows.Message);
    }

    /// <summary>
    /// The team row of the shared session, read through the session's team id.
    /// </summary>
    private async Task<JsonResponse<TeamRow>> LoadSessionTeamAsync(Guid sessionId, AccountAuthenticationProfile account, CancellationToken cancellationToken)
    {
        // The team is found through the stored session row, not taken from the caller.
        var sessions = await SendJsonAsync<SessionRow[]>(Rest(HttpMethod.Get, SessionsTable, $"id={Eq(sessionId)}&select=*", account), cancellationToken);
        if (!sessions.IsSuccess || sessions.Value is not [var session, ..])
        {
            return JsonResponse<TeamRow>.Failure(sessions.IsSuccess ? "The shared session was not found." : sessions.Message);
        }

        // A session whose team row cannot be read fails with its own message.
        var teams = await SendJsonAsync<TeamRow[]>(Rest(HttpMethod.Get, TeamsTable, $"id={Eq(session.TeamId)}&select=*", account), cancellationToken);
        return teams.IsSuccess && teams.Value is [var team, ..]
            ? JsonResponse<TeamRow>.Success(team)
            : JsonResponse<TeamRow>.Failure(teams.IsSuccess ? "The shared session's team was not found." : teams.Message);
    }

    public async Task<SessionAiReadStateLoadResult> LoadSessionAiReadStateAsync(
        Guid sessionId,
        CancellationToken cancellationToken = default,
        bool forceRefresh = false)
    {
        if (Account is not { } account)
        {
            return SessionAiReadStateLoadResult.Failure(SignInRequiredMessage);
        }

        // Capabilities are fetched on first use or when forceRefresh is set. A failed fetch leaves
        // the earlier cache unchanged.
        if (cachedAiCapabilities is null || forceRefresh)
        {
            // The edge function is called with an empty JSON object as its body.
            var capabilities = await SendJsonAsync<SessionAiCapabilities>(Function("session-ai-capabilities", new Dictionary<string, object?>(), account), cancellationToken);
            if (!capabilities.IsSuccess || capabilities.Value is null)
            {
                return SessionAiReadStateLoadResult.Failure(capabilities.Message);
            }

            cachedAiCapabilities = capabilities.Value;
        }

        // Runs are listed newest first, archived ones included.
        var runs = await SendJsonAsync<SessionAiExtractionSummary[]>(Rest(HttpMethod.Get, AiExtractionsTable, $"session_id={Eq(sessionId)}&select=*&order=created_at.desc", account), cancellationToken);
        return runs.IsSuccess
            ? SessionAiReadStateLoadResult.Success(cachedAiCapabilities, runs.Value!)
            : SessionAiReadStateLoadResult.Failure(runs.Message);
    }

    public async Task<SessionAiExtractionCreateResult> CreateSessionAiExtractionAsync(
        CreateSessionAiExtractionRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (Account is not { } account)
        {
            return SessionAiExtractionCreateResult.Failure(SignInRequiredMessage);
        }

        // The session must already be a shared row. Its stored team id, not one from the caller,
        // goes into the run.
        var sessions = await SendJsonAsync<SessionRow[]>(Rest(HttpMethod.Get, SessionsTable, $"id={Eq(request.SessionId)}&select=*", account), cancellationToken);
        if (!sessions.IsSuccess || sessions.Value is not [var session, ..])
        {
            return SessionAiExtractionCreateResult.Failure(sessions.IsSuccess ? "Share this session to a team before running cloud AI analysis." : sessions.Message);
        }

        // Normalizing here turns a blank kind into "analysis" and stores kinds lower-cased.
        var kind = SessionAiExtractionKind.Normalize(request.Kind);
        var body = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["session_id"] = request.SessionId,
            ["team_id"] = session.TeamId,
            ["kind"] = kind,
            ["mode"] = request.Mode,
            ["provider"] = request.Provider,
            ["model"] = request.Model,
            ["source_parts"] = request.SourceParts,
            ["prompt_instructions"] = request.PromptInstructions,
            ["status"] = "queued",
            ["created_by_user_id"] = account.UserId,
        };
        // The run is only inserted as "queued". A separate InvokeSessionAiExtractionAsync call
        // later sends its id to the session-ai-extract function.
        var saved = await SendJsonAsync<SessionAiExtractionSummary[]>(Rest(HttpMethod.Post, AiExtractionsTable, "select=*", account, body), cancellationToken);
        if (!saved.IsSuccess || saved.Value is not [var run, ..])
        {
            return SessionAiExtractionCreateResult.Failure(saved.IsSuccess ? "The analysis run was not created." : saved.Message);
        }

        // Analytics fire after the run row is stored, using the normalized kind.
        analyticsService.Capture(nameof(SharedSessionCloudService), "session_analysis_requested", new Dictionary<string, object>(StringComparer.Ordinal)
        {
            ["kind"] = kind,
            ["provider"] = request.Provider,
            ["sourcePartCount"] = request.SourceParts.Count,
        });
        return SessionAiExtractionCreateResult.Success(run);
    }

    public async Task<SessionAiOperationResult> InvokeSessionAiExtractionAsync(Guid runId, CancellationToken cancellationToken = default)
    {
        if (Account is not { } account)
        {
            return SessionAiOperationResult.Failure(SignInRequiredMessage);
        }

        // The call waits for the function's response, and analytics record either outcome.
        var result = await SendAsync(Function("session-ai-extract", new Dictionary<string, object?> { ["run_id"] = runId }, account), cancellationToken);
        analyticsService.Capture(nameof(SharedSessionCloudService), result.IsSuccess ? "session_analysis_completed" : "session_analysis_failed");
        return result.IsSuccess
            ? SessionAiOperationResult.Success("Hosted AI analysis completed.")
            : SessionAiOperationResult.Failure(result.Message);
    }

    public async Task<SessionAiOperationResult> ArchiveSessionAiExtractionAsync(Guid runId, bool shouldArchive, CancellationToken cancellationToken = default)
    {
        if (Account is not { } account)
        {
            return SessionAiOperationResult.Failure(SignInRequiredMessage);
        }

        // Archiving stamps the current time; restoring clears it with null.
        var body = new Dictionary<string, object?> { ["archived_at"] = shouldArchive ? DateTimeOffset.UtcNow : null };
        // select=id returns only ids. An empty array means no run matched.
        var rows = await SendJsonAsync<SessionAiExtractionSummary[]>(Rest(HttpMethod.Patch, AiExtractionsTable, $"id={Eq(runId)}&select=id", account, body), cancellationToken);
        return rows.IsSuccess && rows.Value is [_, ..]
            ? SessionAiOperationResult.Success(shouldArchive ? "Analysis run archived." : "Analysis run restored.")
            : SessionAiOperationResult.Failure(rows.IsSuccess ? "The analysis run was not found." : rows.Message);
    }

    private Task<JsonResponse<byte[]>> DeleteObjectsAsync(string bucket, IReadOnlyList<string> paths, AccountAuthenticationProfile account, CancellationToken cancellationToken)
    {
        // One DELETE on the bucket, with a JSON "prefixes" list, removes all the given objects in
        // a single request.
        var request = CreateRequest(HttpMethod.Delete, $"/storage/v1/object/{Uri.EscapeDataString(bucket)}", account);
        request.Content = JsonBody(new Dictionary<string, object?> { ["prefixes"] = paths });
        return SendAsync(request, cancellationToken);
    }

    /// <summary>
    /// The stored manifest path wins. Otherwise the conventional path is rebuilt from the team and
    /// row ids.
    /// </summary>
    private static string ResolveManifestPath(SharedSessionSummary session) =>
        SharedSessionText.FirstNonEmpty(session.ManifestStoragePath, SharedSessionStoragePaths.BuildManifestStoragePath(session.TeamId, session.Id));

    private HttpRequestMessage Rest(HttpMethod method, string table, string query, AccountAuthenticationProfile account, object? body = null)
    {
        var request = CreateRequest(method, $"/rest/v1/{table}?{query}", account);
        // return=representation makes PostgREST send back the affected rows. Callers use an empty
        // array to tell a missed match from success.
        request.Headers.TryAddWithoutValidation("Prefer", "return=representation");
        if (body is not null)
        {
            request.Content = JsonBody(body);
        }

        return request;
    }

    private HttpRequestMessage StorageRequest(HttpMethod method, string bucket, string path, AccountAuthenticationProfile account, HttpContent? content = null)
    {
        // Segments are escaped one by one so the slashes keep separating folders. For example,
        // "team/row/files/a b.json" keeps its slashes and its last segment becomes "a%20b.json".
        var escapedPath = string.Join('/', path.Split('/').Select(Uri.EscapeDataString));
        var request = CreateRequest(method, $"/storage/v1/object/{Uri.EscapeDataString(bucket)}/{escapedPath}", account);
        if (content is not null)
        {
            // x-upsert is added with any upload body, so posting to an existing path replaces that
            // object.
            request.Headers.TryAddWithoutValidation("x-upsert", "true");
            request.Content = content;
        }

        return request;
    }

    private HttpRequestMessage Function(string name, object body, AccountAuthenticationProfile account)
    {
        var request = CreateRequest(HttpMethod.Post, $"/functions/v1/{name}", account);
        request.Content = JsonBody(body);
        return request;
    }

    /// <summary>
    /// The base URL and key are read on every call, like the lead capture service does.
    /// </summary>
    private static HttpRequestMessage CreateRequest(HttpMethod method, string relativeUri, AccountAuthenticationProfile account)
    {
        // Trailing slashes are trimmed so that joining with relative paths that start with '/'
        // does not produce a double slash.
        var baseUrl = SharedSessionText.FirstNonEmpty(Environment.GetEnvironmentVariable(SupabaseUrlEnvironmentVariable), DefaultSupabaseUrl).TrimEnd('/');
        var publishableKey = SharedSessionText.FirstNonEmpty(
            Environment.GetEnvironmentVariable(SupabasePublishableKeyEnvironmentVariable),
            Environment.GetEnvironmentVariable(SupabaseAnonKeyEnvironmentVariable),
            DefaultSupabasePublishableKey);
        var request = new HttpRequestMessage(method, new Uri(baseUrl + relativeUri));
        request.Headers.TryAddWithoutValidation("apikey", publishableKey);
        // Every request carries the account's access token as a bearer token next to the apikey
        // header.
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", account.AccessToken);
        return request;
    }

    /// <summary>
    /// Bodies use the JsonUtil.Compact options, the same ones SendJsonAsync uses to read responses.
    /// </summary>
    private static StringContent JsonBody(object body) =>
        new(JsonSerializer.Serialize(body, JsonUtil.Compact), Encoding.UTF8, "application/json");

    private async Task<JsonResponse<T>> SendJsonAsync<T>(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var response = await SendAsync(request, cancellationToken);
        if (!response.IsSuccess)
        {
            return JsonResponse<T>.Failure(response.Message);
        }

        try
        {
            // A JSON null body deserializes to null and becomes a failure with an empty message.
            return JsonSerializer.Deserialize<T>(response.Value, JsonUtil.Compact) is { } value
                ? JsonResponse<T>.Success(value)
                : JsonResponse<T>.Failure(string.Empty);
        }
        catch (JsonException exception)
        {
            // Malformed or empty bodies end up here instead of throwing to the caller.
            return JsonResponse<T>.Failure("Unable to read the Supabase response: " + exception.Message);
        }
    }

    /// <summary>
    /// Sends and disposes the request. Network failures and timeouts become failures; only the
    /// caller's cancellation is thrown.
    /// </summary>
    private async Task<JsonResponse<byte[]>> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // The request is disposed here whatever the outcome, so callers hand over ownership of it.
        using (request)
        {
            try
            {
                using var response = await httpClient.SendAsync(request, cancellationToken);
                var content = await response.Content.ReadAsByteArrayAsync(cancellationToken);
                // Non-success statuses keep the body text for CreateFailureMessage.
                return response.IsSuccessStatusCode
                    ? JsonResponse<byte[]>.Success(content)
                    : JsonResponse<byte[]>.Failure(CreateFailureMessage(response, Encoding.UTF8.GetString(content)));
            }
            catch (Exception exception) when (exception is HttpRequestException || (exception is OperationCanceledException && !cancellationToken.IsCancellationRequested))
            {
                return JsonResponse<byte[]>.Failure("Unable to reach Supabase: " + exception.Message);
            }
        }
    }

    private static string CreateFailureMessage(HttpResponseMessage response, string body)
    {
        var detail = body.Trim();
        try
        {
            // Example: '{"error":"x","message":"Not allowed"}' gives "Not allowed", because
            // "message" is tried before "error".
            if (JsonNode.Parse(detail) is JsonObject error)
            {
                detail = new[] { "message", "msg", "error_description", "error" }
                    .Select(key => ReadString(error, key))
                    .FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? detail;
            }
        }
        catch (JsonException)
        {
        }

        // Bodies that are not JSON are kept as text. A blank body falls back to the reason phrase.
        detail = string.IsNullOrWhiteSpace(detail) ? response.ReasonPhrase ?? string.Empty : detail;
        if (detail.Length > MaximumErrorBodyLength)
        {
            // For example, a 700-character detail becomes its first 500 characters plus "...".
            detail = detail[..MaximumErrorBodyLength] + "...";
        }

        // Example result: "Supabase returned 404 NotFound: ...", with the numeric code followed by
        // the enum name.
        return $"Supabase returned {(int)response.StatusCode} {response.StatusCode}: {detail}";
    }

    private static async Task<byte[]> ReadEntryAsync(ZipArchiveEntry entry, CancellationToken cancellationToken)
    {
        // The entry is copied into a buffer so that its bytes can back a ByteArrayContent.
        await using var stream = entry.Open();
        using var buffer = new MemoryStream();
        await stream.CopyToAsync(buffer, cancellationToken);
        return buffer.ToArray();
    }

    /// <summary>
    /// PostgREST equality filter. A Guid in "D" form needs no escaping.
    /// </summary>
    private static string Eq(Guid value) => "eq." + value.ToString("D");

    /// <summary>
    /// String values are URI-escaped, so characters such as '&amp;' cannot split the query.
    /// </summary>
    private static string Eq(string value) => "eq." + Uri.EscapeDataString(value);

    /// <summary>
    /// A missing key, a null, or a non-string value such as a number yields an empty string.
    /// </summary>
    private static string ReadString(JsonObject values, string key) =>
        values[key] is JsonValue value && value.TryGetValue<string>(out var text) ? text : string.Empty;

    /// <summary>
    /// Example: 1572864 bytes gives "1.5 MB" and 10485760 gives "10 MB". The decimal separator
    /// follows the current culture.
    /// </summary>
    private static string FormatMegabytes(long bytes) => $"{bytes / (1024d * 1024d):0.#} MB";

    private sealed record AttachmentState(
        bool IsSuccess,
        string Message,
        AccountAuthenticationProfile? Account,
        Guid TeamId,
        IReadOnlyList<SharedSessionAttachment> Attachments,
        SharedSessionAttachmentLimits Limits)
    {
        /// <summary>
        /// Failures carry an empty list, Guid.Empty and the default limits, so callers read only
        /// the message.
        /// </summary>
        public static AttachmentState Failure(string message) =>
            new(false, message, null, Guid.Empty, [], SharedSessionAttachmentLimits.Default);
    }
}
