/*
 * Holds the dashboard's state for cloud team sessions: the teams the account can see, the selected
 * team's sessions, a date-grouped copy of those sessions, and which session is selected or
 * uploading. Callers push data in through ReplaceSharedTeams, ReplaceSharedSessions,
 * AddOrReplaceSharedSession and RemoveSharedSession, and then raise change notifications for the
 * computed properties the UI binds to. Selection is stored as an id, so after each list change
 * SyncSelectedSharedSessionReference resolves it back to the current item or clears it.
 * Per-session flags (selected, manageable, uploading, app presentation) are set when a session
 * view model is created or reused. They are set again across the list when the replay source or
 * the known apps change.
 */
using System.Collections.ObjectModel;

using Melreto.Studio.Services;
using Melreto.Studio.Mvvm;
using Melreto.Studio.Utilities;

namespace Melreto.Studio.ViewModels;

internal sealed class DashboardTeamSessionsViewModel : BaseViewModel
{
    /// <summary>
    /// Source of truth for selection; selectedSharedSession below is only the resolved item for
    /// this id in SharedSessions.
    /// </summary>
    private Guid? selectedSharedSessionId;
    /// <summary>
    /// A session also counts as selected when this source has Kind "cloud" and a SourceId equal to
    /// the session id, so a replay opened elsewhere still highlights its row.
    /// </summary>
    private SessionReplaySource? selectedReplaySource;
    private SharedSessionViewModel? selectedSharedSession;
    private SharedSessionTeamViewModel? selectedSharedTeam;
    private bool isSharedTeamsLoading;
    private bool isSharedSessionsLoading;
    private bool isSharingSession;
    private bool isOpeningSharedSession;
    private string sharedSessionSearchText = string.Empty;
    private bool includeArchivedSharedSessions;
    private bool sharedTeamsLoaded;
    /// <summary>
    /// Keyed by trimmed AppId, case-insensitive; ApplyKnownApps replaces it as a whole.
    /// </summary>
    private IReadOnlyDictionary<string, global::KnownAppDefinition> knownAppById =
        new Dictionary<string, global::KnownAppDefinition>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Normalized user id; when blank, CanManageSession falls back to the team permission alone.
    /// </summary>
    private string currentUserId = string.Empty;
    /// <summary>
    /// Survives list replacement, so a session view model rebuilt by ReplaceSharedSessions still
    /// shows as uploading through ApplySharedSessionState.
    /// </summary>
    private readonly HashSet<Guid> uploadingSharedSessionIds = [];

    public ObservableCollection<SharedSessionTeamViewModel> SharedTeams { get; } = [];

    public ObservableCollection<SharedSessionViewModel> SharedSessions { get; } = [];

    public ObservableCollection<DashboardSharedSessionGroupViewModel> GroupedSharedSessions { get; } = [];

    public SharedSessionTeamViewModel? SelectedSharedTeam
    {
        get => selectedSharedTeam;
        set
        {
            // Returning early stops the three notifications at the end from firing when the same
            // team is assigned again.
            if (Equals(selectedSharedTeam, value))
            {
                return;
            }

            // Sessions belong to the previous team, so a real change drops the selection and
            // empties both lists; the new team's sessions arrive only through a later
            // ReplaceSharedSessions.
            if (SetProperty(ref selectedSharedTeam, value))
            {
                SelectSharedSession(null);
                SharedSessions.Clear();
                GroupedSharedSessions.Clear();
                NotifySharedSessionsChanged();
            }

            OnPropertyChanged(nameof(HasSelectedSharedTeam));
            OnPropertyChanged(nameof(ShareSessionStatusText));
            OnPropertyChanged(nameof(SharedSessionsStatusText));
        }
    }

    public bool HasSelectedSharedTeam => SelectedSharedTeam is not null;

    public SharedSessionViewModel? SelectedSharedSession => selectedSharedSession;

    public bool HasSelectedSharedSession => SelectedSharedSession is not null;

    public bool HasSharedTeams => SharedTeams.Count > 0;

    public bool HasSharedSessions => SharedSessions.Count > 0;

    public bool NoSharedSessions => !HasSharedSessions;

    public bool IsCloudSessionsRefreshing => IsSharedTeamsLoading || IsSharedSessionsLoading;

    public bool IsCloudSessionsRefreshIdle => !IsCloudSessionsRefreshing;

    /// <summary>
    /// When both loading flags are set, the teams message wins.
    /// </summary>
    public string CloudSessionsRefreshStatusText =>
        IsSharedTeamsLoading
            ? "Loading cloud teams..."
            : "Refreshing cloud sessions...";

    public bool IsSharedTeamsLoading
    {
        get => isSharedTeamsLoading;
        internal set
        {
            if (isSharedTeamsLoading == value)
            {
                return;
            }

            // Each loading flag feeds IsCloudSessionsRefreshing, its inverse, and both status
            // texts, so all of them are notified together.
            isSharedTeamsLoading = value;
            OnPropertyChanged(nameof(IsCloudSessionsRefreshing));
            OnPropertyChanged(nameof(IsCloudSessionsRefreshIdle));
            OnPropertyChanged(nameof(CloudSessionsRefreshStatusText));
            OnPropertyChanged(nameof(SharedSessionsStatusText));
            OnPropertyChanged(nameof(IsSharedTeamsLoading));
        }
    }

    public bool IsSharedSessionsLoading
    {
        get => isSharedSessionsLoading;
        internal set
        {
            if (isSharedSessionsLoading == value)
            {
                return;
            }

            isSharedSessionsLoading = value;
            OnPropertyChanged(nameof(IsCloudSessionsRefreshing));
            OnPropertyChanged(nameof(IsCloudSessionsRefreshIdle));
            OnPropertyChanged(nameof(CloudSessionsRefreshStatusText));
            OnPropertyChanged(nameof(SharedSessionsStatusText));
            OnPropertyChanged(nameof(IsSharedSessionsLoading));
        }
    }

    public bool IsSharingSession
    {
        get => isSharingSession;
        internal set
        {
            if (isSharingSession == value)
            {
                return;
            }

            isSharingSession = value;
            OnPropertyChanged(nameof(IsShareSessionIdle));
            OnPropertyChanged(nameof(ShareSessionStatusText));
            OnPropertyChanged(nameof(IsSharingSession));
        }
    }

    public bool IsShareSessionIdle => !IsSharingSession;

    public string ShareSessionStatusText =>
        SelectedSharedTeam is null
            ? "Preparing team share..."
            : $"Sharing session to {SelectedSharedTeam.Name}...";

    public bool IsOpeningSharedSession
    {
        get => isOpeningSharedSession;
        internal set
        {
            if (isOpeningSharedSession == value)
            {
                return;
            }

            isOpeningSharedSession = value;
            OnPropertyChanged(nameof(CanOpenSharedSession));
            OnPropertyChanged(nameof(SharedSessionsStatusText));
            OnPropertyChanged(nameof(IsOpeningSharedSession));
        }
    }

    public bool CanOpenSharedSession => !IsOpeningSharedSession;

    public string SharedSessionSearchText
    {
        get => sharedSessionSearchText;
        set
        {
            // Ordinal comparison, so a change in case alone still counts as an edit and notifies.
            if (string.Equals(sharedSessionSearchText, value, StringComparison.Ordinal))
            {
                return;
            }

            sharedSessionSearchText = value;
            OnPropertyChanged(nameof(SharedSessionSearchText));
        }
    }

    public bool IncludeArchivedSharedSessions
    {
        get => includeArchivedSharedSessions;
        set
        {
            if (includeArchivedSharedSessions == value)
            {
                return;
            }

            includeArchivedSharedSessions = value;
            OnPropertyChanged(nameof(SharedSessionsStatusText));
            OnPropertyChanged(nameof(IncludeArchivedSharedSessions));
        }
    }

    /// <summary>
    /// Checked in priority order: teams loading, then the selected team (sessions loading, opening,
    /// or plain label), then whether teams have loaded. Example: team "Ops" selected, archived
    /// included, nothing loading or opening gives "Ops team sessions, including archived".
    /// </summary>
    public string SharedSessionsStatusText
    {
        get
        {
            if (IsSharedTeamsLoading)
            {
                return "Loading teams...";
            }

            if (SelectedSharedTeam is not null)
            {
                var teamLabel = IncludeArchivedSharedSessions
                    ? $"{SelectedSharedTeam.Name} team sessions, including archived"
                    : $"{SelectedSharedTeam.Name} team sessions";
                
                if (IsSharedSessionsLoading)
                {
                    return $"Loading {SelectedSharedTeam.Name} team sessions...";
                }
                
                return IsOpeningSharedSession
                    ? $"Opening shared session for replay..."
                    : teamLabel;
            }

            // After ReplaceSharedTeams, reaching here with teams loaded means the list was empty,
            // because that method selects the first team whenever one exists.
            return SharedTeamsLoaded
                ? "No teams available for this account."
                : "Load teams to view team sessions.";
        }
    }

    public bool SharedTeamsLoaded
    {
        get => sharedTeamsLoaded;
        private set
        {
            if (sharedTeamsLoaded == value)
            {
                return;
            }

            sharedTeamsLoaded = value;
            OnPropertyChanged(nameof(SharedSessionsStatusText));
            OnPropertyChanged(nameof(SharedTeamsLoaded));
        }
    }

    /// <summary>
    /// Sorts teams by name (case-insensitive), wraps them in new view models, and keeps the
    /// previous selection by TeamId. If that team is gone it selects the first team, or null for an
    /// empty list.
    /// </summary>
    public void ReplaceSharedTeams(IReadOnlyList<SharedSessionTeam> teams, bool teamsLoaded)
    {
        // Captured before the collection is replaced, because the old view model instances are
        // discarded.
        var currentTeamId = SelectedSharedTeam?.TeamId;
        var orderedTeams = teams
            .OrderBy(team => team.Name, StringComparer.OrdinalIgnoreCase)
            .Select(team => new SharedSessionTeamViewModel(team))
            .ToArray();

        // Set first so the status text raised while the selection changes already knows whether
        // teams have loaded.
        SharedTeamsLoaded = teamsLoaded;
        ObservableCollectionSync.Replace(SharedTeams, orderedTeams);

        SelectedSharedTeam = SharedTeams.FirstOrDefault(team => team.TeamId == currentTeamId) ??
                             SharedTeams.FirstOrDefault();

        OnPropertyChanged(nameof(HasSharedTeams));
        OnPropertyChanged(nameof(SharedSessionsStatusText));
    }

    /// <summary>
    /// Rebuilds the session list newest first by CapturedStartAt, falling back to UploadedAt, with
    /// UploadedAt breaking ties. View models whose Id is already present are reused and updated in
    /// place, so existing bindings keep their instances.
    /// </summary>
    public void ReplaceSharedSessions(IReadOnlyList<SharedSessionSummary> sessions, string currentUserId)
    {
        // Stored before any view model is built, because CanManageSession reads it for each
        // session.
        this.currentUserId = SharedSessionText.Normalize(currentUserId);

        // GroupBy keeps the first view model when the current list holds duplicate ids, which
        // ToDictionary alone would reject.
        var existingById = SharedSessions
            .GroupBy(session => session.Id)
            .ToDictionary(group => group.Key, group => group.First());

        var orderedSessions = sessions
            .OrderByDescending(session => session.CapturedStartAt ?? session.UploadedAt)
            .ThenByDescending(session => session.UploadedAt)
            .Select(session => CreateOrUpdateSharedSessionViewModel(session, existingById))
            .ToArray();

        // Order matters: the list is replaced, then the selection is resolved (and cleared if its
        // session vanished), then the groups are rebuilt, and only then do notifications go out.
        ObservableCollectionSync.Replace(SharedSessions, orderedSessions);
        SyncSelectedSharedSessionReference();
        RebuildGroupedSharedSessions();
        NotifySharedSessionsChanged();
    }

    /// <summary>
    /// Does nothing for an unknown id; removing the selected session also clears the selection.
    /// </summary>
    public void RemoveSharedSession(Guid sessionId)
    {
        var existing = SharedSessions.FirstOrDefault(candidate => candidate.Id == sessionId);
        if (existing is null)
        {
            return;
        }

        SharedSessions.Remove(existing);

        if (selectedSharedSessionId == existing.Id)
        {
            SelectSharedSession(null);
        }

        RebuildGroupedSharedSessions();
        NotifySharedSessionsChanged();
    }

    /// <summary>
    /// A known id is updated in place and put back at its old index, since the one-entry dictionary
    /// makes CreateOrUpdate return the same instance. A new id is inserted at the top;
    /// SortSharedSessions then orders the list by GroupedAt and UploadedAt.
    /// </summary>
    public void AddOrReplaceSharedSession(SharedSessionSummary session)
    {
        var existing = SharedSessions.FirstOrDefault(candidate => candidate.Id == session.Id);
        if (existing is not null)
        {
            var index = SharedSessions.IndexOf(existing);
            SharedSessions[index] = CreateOrUpdateSharedSessionViewModel(
                session,
                new Dictionary<Guid, SharedSessionViewModel> { [existing.Id] = existing });
        }
        else
        {
            SharedSessions.Insert(0, CreateOrUpdateSharedSessionViewModel(
                session,
                new Dictionary<Guid, SharedSessionViewModel>()));
        }

        SortSharedSessions();
        SyncSelectedSharedSessionReference();
        RebuildGroupedSharedSessions();
        NotifySharedSessionsChanged();
    }

    /// <summary>
    /// Entries with a blank AppId are skipped, and duplicates after trimming keep the first
    /// definition; existing sessions then get their app presentation refreshed.
    /// </summary>
    public void ApplyKnownApps(IReadOnlyList<global::KnownAppDefinition> knownApps)
    {
        knownAppById = knownApps.Where(app => !string.IsNullOrWhiteSpace(app.AppId))
            .GroupBy(app => app.AppId.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);

        foreach (var sharedSession in SharedSessions)
        {
            ApplyAppPresentation(sharedSession);
        }
    }

    /// <summary>
    /// Only the per-row IsSelected flags are recomputed; SelectedSharedSession itself is left
    /// unchanged.
    /// </summary>
    public void SyncSelectedReplaySource(SessionReplaySource replaySource)
    {
        selectedReplaySource = replaySource;
        ApplySharedSessionSelectionState();
    }

    /// <summary>
    /// Passing null clears the selection; the id is then resolved against the current list.
    /// </summary>
    public void SelectSharedSession(SharedSessionViewModel? sharedSession)
    {
        selectedSharedSessionId = sharedSession?.Id;
        SyncSelectedSharedSessionReference();
    }

    /// <summary>
    /// Guid.Empty is ignored, and HashSet.Add returning false makes a repeated begin a no-op. No
    /// count is kept, so two begins followed by one end clear the flag.
    /// </summary>
    public void BeginUploadingSession(Guid sharedSessionId)
    {
        if (sharedSessionId == Guid.Empty || !uploadingSharedSessionIds.Add(sharedSessionId))
        {
            return;
        }

        ApplyUploadingState(sharedSessionId, isUploading: true);
    }

    public void EndUploadingSession(Guid sharedSessionId)
    {
        if (sharedSessionId == Guid.Empty || !uploadingSharedSessionIds.Remove(sharedSessionId))
        {
            return;
        }

        ApplyUploadingState(sharedSessionId, isUploading: false);
    }

    private void SyncSelectedSharedSessionReference()
    {
        var viewModel = selectedSharedSessionId is Guid id
            ? SharedSessions.FirstOrDefault(session => session.Id == id)
            : null;

        // An id whose session is no longer listed is dropped, so a later reload that contains it
        // again does not reselect it.
        if (selectedSharedSessionId is not null && viewModel is null)
        {
            selectedSharedSessionId = null;
        }

        // Notifies only when the resolved instance changes, not each time the list changes.
        if (!ReferenceEquals(selectedSharedSession, viewModel))
        {
            selectedSharedSession = viewModel;
            OnPropertyChanged(nameof(SelectedSharedSession));
            OnPropertyChanged(nameof(HasSelectedSharedSession));
        }

        // Row flags are refreshed even when the reference is unchanged, because list replacement
        // may have brought in new rows.
        ApplySharedSessionSelectionState();
    }

    private void ApplySharedSessionSelectionState()
    {
        foreach (var sharedSession in SharedSessions)
        {
            sharedSession.IsSelected = IsSelectedCloudSession(sharedSession.Id);
        }
    }

    private SharedSessionViewModel CreateSharedSessionViewModel(SharedSessionSummary session)
    {
        var viewModel = new SharedSessionViewModel(session);
        ApplySharedSessionState(viewModel);
        return viewModel;
    }

    /// <summary>
    /// Reuses the existing instance when its id is found, updating its summary and reapplying every
    /// derived flag; otherwise builds a fresh one.
    /// </summary>
    private SharedSessionViewModel CreateOrUpdateSharedSessionViewModel(
        SharedSessionSummary session,
        IReadOnlyDictionary<Guid, SharedSessionViewModel> existingById)
    {
        if (!existingById.TryGetValue(session.Id, out var existing))
        {
            return CreateSharedSessionViewModel(session);
        }

        existing.UpdateSummary(session);
        ApplySharedSessionState(existing);
        return existing;
    }

    /// <summary>
    /// Recomputes every per-session flag from the current shared state, so a created or reused view
    /// model ends up in the same state either way.
    /// </summary>
    private void ApplySharedSessionState(SharedSessionViewModel viewModel)
    {
        viewModel.IsSelected = IsSelectedCloudSession(viewModel.Id);
        viewModel.CanManage = CanManageSession(viewModel.Summary);
        viewModel.SetUploading(uploadingSharedSessionIds.Contains(viewModel.Id));
        ApplyAppPresentation(viewModel);
    }

    private void ApplyAppPresentation(SharedSessionViewModel viewModel)
    {
        // A blank or unknown app id gives a null definition, which SetAppPresentation receives as
        // is.
        var appId = SharedSessionText.Normalize(viewModel.Summary.AppId);
        global::KnownAppDefinition? definition = string.IsNullOrWhiteSpace(appId) ||
                                       !knownAppById.TryGetValue(appId, out var knownApp)
            ? null
            : knownApp;

        viewModel.SetAppPresentation(definition);
    }

    private void SortSharedSessions()
    {
        var sorted = SharedSessions
            .OrderByDescending(session => session.GroupedAt)
            .ThenByDescending(session => session.Summary.UploadedAt)
            .ToArray();

        ObservableCollectionSync.ReplaceIfChanged(SharedSessions, sorted);
    }

    private void RebuildGroupedSharedSessions()
    {
        // Groups by GroupLocalDate with the newest date first, takes each header from the group's
        // first session, and orders the members by GroupedAt, then UploadedAt.
        var groupedSessions = SharedSessions
            .GroupBy(session => session.GroupLocalDate)
            .OrderByDescending(group => group.Key)
            .Select(group => new SharedSessionGroupDefinition(
                group.First().GroupHeader,
                group.OrderByDescending(session => session.GroupedAt)
                    .ThenByDescending(session => session.Summary.UploadedAt)
                    .ToArray()))
            .ToArray();

        // Leaves the existing group view models alone when headers and members already match, so
        // the UI does not rebuild identical groups.
        if (GroupedSharedSessionsMatch(groupedSessions))
        {
            return;
        }

        GroupedSharedSessions.Clear();
        foreach (var group in groupedSessions)
        {
            GroupedSharedSessions.Add(new DashboardSharedSessionGroupViewModel(group.Header, group.Sessions));
        }
    }

    /// <summary>
    /// Compares group count, then each header (ordinal) and each member list by position.
    /// </summary>
    private bool GroupedSharedSessionsMatch(IReadOnlyList<SharedSessionGroupDefinition> groups)
    {
        if (GroupedSharedSessions.Count != groups.Count)
        {
            return false;
        }

        for (var index = 0; index < groups.Count; index++)
        {
            var currentGroup = GroupedSharedSessions[index];
            var definition = groups[index];
            if (!string.Equals(currentGroup.Header, definition.Header, StringComparison.Ordinal) ||
                !ObservableCollectionSync.Matches(currentGroup, definition.Sessions))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Allowed when the selected team grants manage rights, or when the uploader matches the
    /// current user case-insensitively; a blank current user never matches.
    /// </summary>
    private bool CanManageSession(SharedSessionSummary session)
    {
        return (SelectedSharedTeam?.CanManageSessions ?? false) ||
               (!string.IsNullOrWhiteSpace(currentUserId) &&
                string.Equals(session.UploadedByUserId, currentUserId, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The id is formatted in "D" form (hyphenated, no braces) and compared case-insensitively, so
    /// an upper-case SourceId still matches.
    /// </summary>
    private bool IsSelectedCloudSession(Guid sharedSessionId)
    {
        return selectedSharedSessionId == sharedSessionId ||
               (selectedReplaySource is not null &&
                string.Equals(selectedReplaySource.Kind, "cloud", StringComparison.OrdinalIgnoreCase) &&
                string.Equals(
                    selectedReplaySource.SourceId,
                    sharedSessionId.ToString("D"),
                    StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Visits every row with the id rather than stopping at the first. If the selected instance was
    /// touched, it raises SelectedSharedSession again so detail bindings re-read its uploading
    /// state.
    /// </summary>
    private void ApplyUploadingState(Guid sharedSessionId, bool isUploading)
    {
        var selectedSessionUpdated = false;
        foreach (var sharedSession in SharedSessions)
        {
            if (sharedSession.Id != sharedSessionId)
            {
                continue;
            }

            sharedSession.SetUploading(isUploading);
            selectedSessionUpdated |= ReferenceEquals(sharedSession, selectedSharedSession);
        }

        if (selectedSessionUpdated)
        {
            OnPropertyChanged(nameof(SelectedSharedSession));
        }
    }

    /// <summary>
    /// Raised after any change to the session list so the empty-state flags, the grouped list and
    /// the status text re-evaluate together.
    /// </summary>
    private void NotifySharedSessionsChanged()
    {
        OnPropertyChanged(nameof(HasSharedSessions));
        OnPropertyChanged(nameof(NoSharedSessions));
        OnPropertyChanged(nameof(GroupedSharedSessions));
        OnPropertyChanged(nameof(SharedSessionsStatusText));
    }

    /// <summary>
    /// Holds a computed group so it can be compared with the current groups before any group view
    /// model is created.
    /// </summary>
    private readonly record struct SharedSessionGroupDefinition(
        string Header,
        IReadOnlyList<SharedSessionViewModel> Sessions);
}
