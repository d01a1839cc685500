/*
 * Connects the dashboard to the cloud team service, both for uploading local sessions and for the
 * team-session mode. Team, session and busy state lives in the TeamSessions object; the dashboard
 * re-exposes it under the same property names, and TeamSessionsOnPropertyChanged forwards each of
 * its change notifications. Most operations set a busy flag in TeamSessions, call the cloud
 * service, and clear the flag in a finally block. Sharing first exports the session to a temporary
 * zip archive and then uploads it. Opening downloads an archive and imports it locally as a cloud
 * replay. In both cases the temporary file is deleted afterwards. Hosted AI runs reload their read
 * state from the service before and after each change.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using Melreto.Host;
using Melreto.Infrastructure.IOC;
using Melreto.Studio.Services;
using Melreto.Studio.Web;

namespace Melreto.Studio.ViewModels;

/// <summary>
/// Sharing local sessions to a cloud team and the team-session mode: browse, open (download and
/// import), open in the browser, archive and delete.
/// </summary>
internal sealed partial class DashboardViewModel
{
    /// <summary>
    /// Team, shared-session and busy state of the team mode; its property changes are raised again
    /// on the dashboard.
    /// </summary>
    public DashboardTeamSessionsViewModel TeamSessions { get; } = new();

    /// <summary>
    /// These pass-through properties exist so views can bind to the dashboard directly. They raise
    /// change notifications only because TeamSessionsOnPropertyChanged re-raises TeamSessions
    /// changes under the same names.
    /// </summary>
    public ObservableCollection<SharedSessionTeamViewModel> SharedTeams => TeamSessions.SharedTeams;

    public ObservableCollection<SharedSessionViewModel> SharedSessions => TeamSessions.SharedSessions;

    public SharedSessionTeamViewModel? SelectedSharedTeam
    {
        get => TeamSessions.SelectedSharedTeam;
        set => TeamSessions.SelectedSharedTeam = value;
    }

    public bool HasSelectedSharedTeam => TeamSessions.HasSelectedSharedTeam;

    public bool IsSharedTeamsLoading => TeamSessions.IsSharedTeamsLoading;

    public bool IsSharingSession => TeamSessions.IsSharingSession;

    public string ShareSessionStatusText => TeamSessions.ShareSessionStatusText;

    /// <summary>
    /// This value depends on both the busy flag and the primary selection. It is therefore
    /// re-raised when IsSharingSession changes and when ApplySelection replaces the primary
    /// session.
    /// </summary>
    public bool CanShareSelectedSession => !IsSharingSession && SelectedSession?.CanShareToTeam == true;

    public SharedSessionViewModel? SelectedSharedSession => TeamSessions.SelectedSharedSession;

    public bool IsOpeningSharedSession => TeamSessions.IsOpeningSharedSession;

    public void SelectSharedSession(SharedSessionViewModel? sharedSession) => TeamSessions.SelectSharedSession(sharedSession);

    /// <summary>
    /// Loads the account's teams unless they are already loaded.
    /// </summary>
    public async Task<OperationResult> EnsureSharedTeamsLoadedAsync(CancellationToken cancellationToken = default)
    {
        // Loading is skipped only when teams were loaded and at least one came back. A loaded but
        // empty team list is fetched again on every call.
        if (TeamSessions.SharedTeamsLoaded && SharedTeams.Count > 0)
        {
            return OperationResult.Success("Teams are loaded.");
        }

        // The loading flag is cleared in the finally block, so it drops after a failed result, a
        // cancellation or an exception.
        TeamSessions.IsSharedTeamsLoading = true;
        try
        {
            var result = await sharedSessionCloudService.LoadTeamsAsync(cancellationToken);
            if (!result.IsSuccess)
            {
                return OperationResult.Failure(result.Message);
            }

            // Teams are replaced only on success, so a failed reload keeps the previous list.
            TeamSessions.ReplaceSharedTeams(result.Teams, teamsLoaded: true);
            return OperationResult.Success($"Loaded {FormatCount(result.Teams.Count, "team")}.");
        }
        finally
        {
            TeamSessions.IsSharedTeamsLoading = false;
        }
    }

    /// <summary>
    /// Exports the session to a temporary archive and uploads it to the selected team.
    /// </summary>
    public async Task<OperationResult> ShareSessionToTeamAsync(SessionViewModel session, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(session);
        // The team is read once, so the success message names the team the upload started against.
        var team = SelectedSharedTeam;
        if (team is null)
        {
            return OperationResult.Failure("Choose a team before sharing.");
        }

        if (!session.CanShareToTeam)
        {
            return OperationResult.Failure(SharedSessionResultMessages.StreamingSessionShareBlocked);
        }

        // A fresh Guid gives each share its own temporary file, so overlapping shares never write
        // to the same path.
        var archivePath = Path.Combine(Path.GetTempPath(), $"melreto-share-{Guid.NewGuid():N}.zip");
        TeamSessions.IsSharingSession = true;
        try
        {
            var export = await sessionDataSource.ExportSessionArchiveAsync(session.SessionId, archivePath, cancellationToken);
            if (!export.IsSuccess)
            {
                return export;
            }

            // The upload counts as successful only when it also returns a summary; a success
            // without one is reported as a failure with the service's message.
            var upload = await sharedSessionCloudService.UploadSessionStreamAsync(team.Team, session, archivePath, cancellationToken: cancellationToken);
            if (!upload.IsSuccess || upload.Summary is null)
            {
                return OperationResult.Failure(upload.Message);
            }

            session.MarkCloudSynced(upload.Summary);
            // The selected team is checked again after the awaits. The session is added to the
            // visible list only if the user is still looking at the team that received it.
            if (SelectedSharedTeam?.TeamId == upload.Summary.TeamId)
            {
                TeamSessions.AddOrReplaceSharedSession(upload.Summary);
            }

            return OperationResult.Success($"Shared session to {team.Name}.");
        }
        finally
        {
            TeamSessions.IsSharingSession = false;
            // The temporary archive is removed whether the export or upload succeeded, failed or
            // threw. File.Delete does nothing when the export never created the file.
            File.Delete(archivePath);
        }
    }

    /// <summary>Loads the hosted AI capabilities and runs of a shared session into it.</summary>
    public async Task LoadSessionAiReadStateAsync(SessionViewModel session)
    {
        // Sessions without a parseable, non-empty cloud id have no hosted state, so the method
        // returns without touching the session's loading state.
        if (!Guid.TryParse(session.CloudSyncedSessionId, out var cloudSessionId) || cloudSessionId == Guid.Empty)
        {
            return;
        }

        session.BeginCloudAiLoading();
        try
        {
            // forceRefresh asks the service for current state rather than anything it may hold
            // from an earlier read.
            var result = await sharedSessionCloudService.LoadSessionAiReadStateAsync(cloudSessionId, forceRefresh: true);
            if (result.IsSuccess)
            {
                session.ApplyCloudAiReadState(result.Capabilities, result.Extractions);
            }
            else
            {
                session.SetCloudAiMessage(result.Message);
            }
        }
        finally
        {
            // The loading flag is always cleared, so the session never stays in the loading state
            // after an exception.
            session.EndCloudAiLoading();
        }
    }

    /// <summary>Shares the session first when it is not yet in the cloud, then creates and invokes the hosted AI run.</summary>
    public async Task<OperationResult> RunSessionAiExtractionAsync(SessionViewModel session)
    {
        if (!session.IsCloudSyncedForAnalysis)
        {
            // A session not yet in the cloud is shared to the selected team first. If loading
            // teams fails, that failure is returned and no upload is tried.
            var share = (await EnsureSharedTeamsLoadedAsync()) is { IsSuccess: false } teams ? teams : await ShareSessionToTeamAsync(session);
            if (!share.IsSuccess)
            {
                return share;
            }
        }

        // The read state is reloaded before building the request, so the request is checked
        // against the capabilities just returned by the service.
        await LoadSessionAiReadStateAsync(session);
        if (!session.TryBuildCloudAiExtractionRequest(out var request, out var message))
        {
            return OperationResult.Failure(message);
        }

        session.BeginCloudAiSubmitting();
        try
        {
            var created = await sharedSessionCloudService.CreateSessionAiExtractionAsync(request);
            // The run is invoked only after it was created; a failed creation is carried through
            // as the invoke result so one message path handles both.
            var invoked = created.IsSuccess
                ? await sharedSessionCloudService.InvokeSessionAiExtractionAsync(created.Extraction!.Id)
                : SessionAiOperationResult.Failure(created.Message);
            // The state is reloaded whether or not the invocation succeeded, so the run list shows
            // the new run's outcome.
            await LoadSessionAiReadStateAsync(session);
            return invoked.IsSuccess ? OperationResult.Success("Hosted AI analysis finished.") : OperationResult.Failure(invoked.Message);
        }
        finally
        {
            session.EndCloudAiSubmitting();
        }
    }

    /// <summary>
    /// The run's archive state is flipped: an archived run is restored, any other is archived. The
    /// read state is then reloaded to show the change.
    /// </summary>
    public async Task<OperationResult> ArchiveSessionAiExtractionAsync(SessionViewModel session, SessionAiExtractionRunViewModel run)
    {
        var result = await sharedSessionCloudService.ArchiveSessionAiExtractionAsync(run.Extraction.Id, !run.IsArchived);
        await LoadSessionAiReadStateAsync(session);
        return result.IsSuccess ? OperationResult.Success(result.Message) : OperationResult.Failure(result.Message);
    }

    /// <summary>
    /// Reloads the selected team's sessions with the current search text and archive filter.
    /// </summary>
    public async Task<OperationResult> RefreshSharedSessionsAsync()
    {
        // The team list is loaded first, because the selected team below comes from that list.
        var teams = await EnsureSharedTeamsLoadedAsync();
        if (!teams.IsSuccess)
        {
            return teams;
        }

        var team = SelectedSharedTeam;
        if (team is null)
        {
            return OperationResult.Failure("No teams are available for this account.");
        }

        TeamSessions.IsSharedSessionsLoading = true;
        try
        {
            // The query uses the current search text and archive filter held in TeamSessions.
            var result = await sharedSessionCloudService.LoadSessionsAsync(
                team.Team,
                TeamSessions.SharedSessionSearchText,
                includeArchived: TeamSessions.IncludeArchivedSharedSessions);
            if (!result.IsSuccess)
            {
                return OperationResult.Failure(result.Message);
            }

            // The current user id is passed on together with the sessions.
            TeamSessions.ReplaceSharedSessions(result.Sessions, result.CurrentUserId);
            return OperationResult.Success($"Loaded {FormatCount(result.Sessions.Count, "cloud session")} from {team.Name}.");
        }
        finally
        {
            TeamSessions.IsSharedSessionsLoading = false;
        }
    }

    /// <summary>
    /// Downloads the shared session's archive and imports it as a read-only cloud replay.
    /// </summary>
    public async Task<SharedSessionOpenResult> OpenSharedSessionAsync(SharedSessionViewModel sharedSession)
    {
        ArgumentNullException.ThrowIfNull(sharedSession);
        // Only one open runs at a time. The flag is set before the first await, so a second call
        // made on the same thread while a download runs is refused.
        if (IsOpeningSharedSession)
        {
            return new SharedSessionOpenResult(false, "Another shared session is opening.", null);
        }

        // The temporary name comes from the shared session's id; the guard above keeps two opens
        // from using one path at the same moment.
        var archivePath = Path.Combine(Path.GetTempPath(), $"melreto-open-{sharedSession.Id:N}.zip");
        TeamSessions.IsOpeningSharedSession = true;
        try
        {
            var download = await sharedSessionCloudService.DownloadSessionStreamArchiveAsync(sharedSession.Summary, archivePath);
            if (!download.IsSuccess)
            {
                return new SharedSessionOpenResult(false, download.Message, null);
            }

            // The source records the origin as "cloud" with the shared session's id and the team
            // name. The same object is attached to the import and passed to TeamSessions.
            var replaySource = new SessionReplaySource
            {
                Kind = "cloud",
                SourceId = sharedSession.Id.ToString("D"),
                Detail = $"Shared to {SelectedSharedTeam?.Name ?? "a team"}"
            };
            // The import reads the path reported by the download result.
            var import = await sessionDataSource.ImportSessionArchiveAsync(download.ArchiveFilePath, replaySource: replaySource);
            if (!import.IsSuccess || import.ImportedSession is null)
            {
                return new SharedSessionOpenResult(false, import.Message, null);
            }

            TeamSessions.SyncSelectedReplaySource(replaySource);
            log.Event("session_import_completed", ("sessionId", import.ImportedSession.SessionId), ("source", "cloud"));
            return new SharedSessionOpenResult(
                true,
                $"Opened '{sharedSession.Title}' as a read-only replay.",
                import.ImportedSession.SessionId);
        }
        finally
        {
            TeamSessions.IsOpeningSharedSession = false;
            // The downloaded archive is removed on every exit path, including a failed import.
            File.Delete(archivePath);
        }
    }

    public Task<OperationResult> OpenSharedSessionInBrowserAsync(SharedSessionViewModel sharedSession)
    {
        ArgumentNullException.ThrowIfNull(sharedSession);
        // The path is resolved against the web client's base URI; both ids use the hyphenated "D"
        // format.
        return OpenWebClientAsync($"teams/{sharedSession.Summary.TeamId:D}/sessions/{sharedSession.Id:D}", "the shared session");
    }

    public Task<OperationResult> OpenPortalAsync()
        => OpenWebClientAsync(SelectedSharedTeam is { } team ? $"teams/{team.TeamId:D}/sessions" : string.Empty, "the team portal");

    public async Task<OperationResult> ArchiveSharedSessionAsync(SharedSessionViewModel sharedSession, bool shouldArchive)
    {
        ArgumentNullException.ThrowIfNull(sharedSession);
        var result = await sharedSessionCloudService.ArchiveSessionAsync(sharedSession.Summary, shouldArchive);
        if (!result.IsSuccess)
        {
            return OperationResult.Failure(result.Message);
        }

        // An archived session leaves the list unless archived sessions are shown.
        if (shouldArchive && !TeamSessions.IncludeArchivedSharedSessions)
        {
            TeamSessions.RemoveSharedSession(sharedSession.Id);
        }
        else if (result.Summary is not null)
        {
            TeamSessions.AddOrReplaceSharedSession(result.Summary);
        }

        return OperationResult.Success(shouldArchive ? "Archived cloud session." : "Restored cloud session.");
    }

    public async Task<OperationResult> DeleteSharedSessionAsync(SharedSessionViewModel sharedSession)
    {
        ArgumentNullException.ThrowIfNull(sharedSession);
        var result = await sharedSessionCloudService.DeleteSessionAsync(sharedSession.Summary);
        if (!result.IsSuccess)
        {
            return OperationResult.Failure(result.Message);
        }

        TeamSessions.RemoveSharedSession(sharedSession.Id);
        return OperationResult.Success("Deleted cloud session.");
    }

    /// <summary>
    /// Opens a page of the Studio web client in the system browser.
    /// </summary>
    private static async Task<OperationResult> OpenWebClientAsync(string relativePath, string description)
    {
        try
        {
            // The configuration is resolved on each call. A failure to resolve it, to build the
            // URI or to launch the browser ends in the catch below as a failure result.
            var uri = new Uri(Resolver.Resolve<IWebClientConfiguration>().BaseUri, relativePath);
            return await Launcher.Default.OpenAsync(uri)
                ? OperationResult.Success($"Opened {description} in the browser.")
                : OperationResult.Failure($"Unable to open {description} in the browser.");
        }
        catch (Exception exception)
        {
            return OperationResult.Failure($"Unable to open {description}: {exception.Message}");
        }
    }

    /// <summary>
    /// Every TeamSessions property is re-raised under its own name, matching the pass-through
    /// properties above. A null name becomes the empty string, which in the INotifyPropertyChanged
    /// convention marks all properties as changed.
    /// </summary>
    private void TeamSessionsOnPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        OnPropertyChanged(e.PropertyName ?? string.Empty);
        if (e.PropertyName is nameof(DashboardTeamSessionsViewModel.IsSharingSession))
        {
            OnPropertyChanged(nameof(CanShareSelectedSession));
        }

        // The sidebar texts read TeamSessions state only in team mode, so they are refreshed only
        // then.
        if (IsTeamSessionsMode)
        {
            NotifySidebarTextChanged();
        }
    }
}

/// <summary>
/// ImportedSessionId names the local replay copy when the open succeeded.
/// </summary>
internal sealed record SharedSessionOpenResult(bool IsSuccess, string Message, string? ImportedSessionId);
