/*
 * Holds the dashboard's local session list and keeps it in sync with the session data source. Each
 * data-source change rebuilds the filtered list, regroups it by creation day and prunes the
 * selection. Filters, sidebar mode and selection state are fields here. Each change raises
 * property notifications for the derived texts bound by the view. Initialize subscribes to the
 * data sources and must come before the list fills; Shutdown unsubscribes and cancels any content
 * load. Automatic cleanup builds a plan from the saved preferences and deletes what the plan
 * names.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using Melreto.Host;
using Melreto.Studio.Logging;
using Melreto.Studio.Mvvm;
using Melreto.Studio.Preferences;
using Melreto.Studio.Services;
using Melreto.Studio.Utilities;

namespace Melreto.Studio.ViewModels;

/// <summary>
/// The dashboard: the local session list with its filters and selection, the operations on local
/// sessions, and the team (cloud) session mode, which it runs through DashboardTeamSessionsViewModel.
/// </summary>
internal sealed partial class DashboardViewModel : BaseViewModel
{
    private static readonly ILogger log = Logger.Create();
    private readonly ISessionDataSource sessionDataSource;
    private readonly IKnownAppsDataSource knownAppsDataSource;
    private readonly IStudioPickerService pickerService;
    private readonly IUserPreferences userPreferences;
    private readonly ISharedSessionCloudService sharedSessionCloudService;
    /// <summary>
    /// Ordinal set of selected ids. ApplySelection always adds the primary id, so SelectedSession
    /// is part of the set whenever it is not null.
    /// </summary>
    private readonly HashSet<string> selectedSessionIds = new(StringComparer.Ordinal);
    /// <summary>
    /// The latest data-source snapshot in list order; RefreshSessions replaces it, and selection,
    /// counts and groups all read from it.
    /// </summary>
    private IReadOnlyList<SessionViewModel> allSessions = [];
    private DashboardSessionFilterCriteria currentFilterCriteria = DashboardSessionFilterCriteria.None;
    private DashboardSessionSidebarMode sidebarMode = DashboardSessionSidebarMode.Local;
    private SessionViewModel? selectedSession;
    /// <summary>
    /// The anchor for Shift range selection. ApplySelection keeps it only while it is selected and
    /// otherwise falls back to the primary id.
    /// </summary>
    private string? selectionAnchorSessionId;
    /// <summary>
    /// Shared by content loading, bulk delete and Shutdown, which cancel it.
    /// </summary>
    private CancellationTokenSource? contentLoadCancellation;
    private bool isSessionInfoExpanded;
    private bool initialized;

    public DashboardViewModel(
        ISessionDataSource sessionDataSource,
        IKnownAppsDataSource knownAppsDataSource,
        IStudioPickerService pickerService,
        IUserPreferences userPreferences,
        ISharedSessionCloudService sharedSessionCloudService)
    {
        this.sessionDataSource = sessionDataSource ?? throw new ArgumentNullException(nameof(sessionDataSource));
        this.knownAppsDataSource = knownAppsDataSource ?? throw new ArgumentNullException(nameof(knownAppsDataSource));
        this.pickerService = pickerService ?? throw new ArgumentNullException(nameof(pickerService));
        this.userPreferences = userPreferences ?? throw new ArgumentNullException(nameof(userPreferences));
        this.sharedSessionCloudService = sharedSessionCloudService ?? throw new ArgumentNullException(nameof(sharedSessionCloudService));
        // This handler stays attached for the object's lifetime. The data-source handlers are
        // attached and detached by Initialize and Shutdown instead.
        TeamSessions.PropertyChanged += TeamSessionsOnPropertyChanged;
    }

    /// <summary>
    /// Local sessions that pass the current filters, live first, then the most recently updated.
    /// </summary>
    public ReplaceRangeObservableCollection<SessionViewModel> FilteredSessions { get; } = new();

    /// <summary>
    /// FilteredSessions grouped by the local day each session was created.
    /// </summary>
    public ObservableCollection<DashboardSessionGroupViewModel> GroupedSessions { get; } = [];

    public DashboardSessionFilterCriteria CurrentFilterCriteria => currentFilterCriteria;

    public bool HasActiveFilters => currentFilterCriteria.HasAnyFilter;

    public string FilterSummary => currentFilterCriteria.BuildSummary();

    public SessionViewModel? SelectedSession => selectedSession;

    public int SelectedSessionCount => selectedSessionIds.Count;

    public bool HasMultipleSelectedSessions => selectedSessionIds.Count > 1;

    public bool IsSessionInfoExpanded => isSessionInfoExpanded;

    public bool IsLocalSessionsMode => sidebarMode == DashboardSessionSidebarMode.Local;

    public bool IsTeamSessionsMode => sidebarMode == DashboardSessionSidebarMode.Team;

    public string SessionSidebarTitle => IsTeamSessionsMode ? "Team Sessions" : "Sessions";

    public string SessionSidebarStatusText
    {
        get
        {
            if (IsTeamSessionsMode)
            {
                return TeamSessions.SharedSessionsStatusText;
            }

            // Example: 12 stored sessions, filters leaving 3, and 2 selected give "3 of 12
            // sessions · 2 selected"; without filters it would read "12 sessions · 2 selected".
            var text = HasActiveFilters
                ? $"{FilteredSessions.Count} of {FormatCount(allSessions.Count, "session")}"
                : FormatCount(allSessions.Count, "session");
            return selectedSessionIds.Count > 1 ? $"{text} · {selectedSessionIds.Count} selected" : text;
        }
    }

    public string EmptyStateMessage
    {
        get
        {
            if (IsTeamSessionsMode)
            {
                return TeamSessions.HasSelectedSharedTeam
                    ? "No cloud sessions found for this team."
                    : TeamSessions.SharedSessionsStatusText;
            }

            // The empty-list text tells an empty store apart from a store whose sessions are all
            // hidden by filters.
            return allSessions.Count == 0
                ? "No sessions yet. Pair an app and run it to capture a session."
                : "No sessions match the current filters.";
        }
    }

    /// <summary>
    /// Call once after the session data source is initialized; applies the automatic cleanup when
    /// it is turned on.
    /// </summary>
    public void Initialize()
    {
        // A second call is ignored. Shutdown clears the flag, so a later Initialize subscribes
        // again.
        if (initialized)
        {
            return;
        }

        initialized = true;
        sessionDataSource.Changed += SessionDataSourceOnChanged;
        knownAppsDataSource.Changed += KnownAppsDataSourceOnChanged;
        // Known apps are applied before the first refresh so team data has them from the start.
        TeamSessions.ApplyKnownApps(knownAppsDataSource.GetSnapshot());
        RefreshSessions();
        // Cleanup runs after the first refresh and only when the preference is on; its result is
        // logged, not returned.
        if (userPreferences.SessionAutoCleanupEnabled)
        {
            var result = ApplySessionAutoCleanup();
            log.Info($"dashboard_auto_cleanup_on_start success={result.IsSuccess} message=\"{result.Message}\"");
        }
    }

    public void Shutdown()
    {
        if (!initialized)
        {
            return;
        }

        initialized = false;
        sessionDataSource.Changed -= SessionDataSourceOnChanged;
        knownAppsDataSource.Changed -= KnownAppsDataSourceOnChanged;
        contentLoadCancellation?.Cancel();
    }

    public void ApplyFilters(DashboardSessionFilterCriteria criteria)
    {
        // A null criteria value is treated as no filters.
        currentFilterCriteria = criteria ?? DashboardSessionFilterCriteria.None;
        OnPropertyChanged(nameof(CurrentFilterCriteria));
        OnPropertyChanged(nameof(HasActiveFilters));
        OnPropertyChanged(nameof(FilterSummary));
        RefreshSessions();
    }

    public void ClearFilters() => ApplyFilters(DashboardSessionFilterCriteria.None);

    /// <summary>
    /// The draft offers the known apps, and dates and durations bounded by the stored sessions.
    /// </summary>
    public DashboardSessionFilterDraftViewModel CreateFilterDraft(DashboardSessionFilterCriteria criteria)
    {
        var today = DateOnly.FromDateTime(DateTime.Now);
        var createdDates = allSessions.Select(session => DateOnly.FromDateTime(session.CreatedUtc.LocalDateTime)).ToArray();
        // The longest duration is rounded up and never below 1. A longest session of 42.3 minutes
        // gives 43; no sessions gives 1, and both date bounds become today.
        var longestMinutes = allSessions.Count == 0 ? 0d : allSessions.Max(session => session.Duration.TotalMinutes);
        return new DashboardSessionFilterDraftViewModel(
            criteria ?? DashboardSessionFilterCriteria.None,
            knownAppsDataSource.GetSnapshot(),
            Math.Max(1d, Math.Ceiling(longestMinutes)),
            createdDates.Length == 0 ? today : createdDates.Min(),
            createdDates.Length == 0 ? today : createdDates.Max());
    }

    public SessionCleanupOptionsDraftViewModel CreateCleanupOptionsDraft()
    {
        // Cache sizes are refreshed before taking the snapshot, so the draft shows current sizes.
        sessionDataSource.RefreshSessionCacheSizes();
        return new SessionCleanupOptionsDraftViewModel(userPreferences, sessionDataSource.GetSnapshot());
    }

    /// <summary>
    /// Deletes the sessions that the saved cleanup preferences select (age first, then size); does
    /// nothing while automatic cleanup is off. Pinned and live sessions are kept.
    /// </summary>
    public OperationResult ApplySessionAutoCleanup()
    {
        if (!userPreferences.SessionAutoCleanupEnabled)
        {
            return OperationResult.Success("Automatic session cleanup is off.");
        }

        sessionDataSource.RefreshSessionCacheSizes();
        var plan = SessionCleanupPolicy.BuildPlan(
            sessionDataSource.GetSnapshot(),
            SessionCleanupPreferenceDefaults.NormalizeRetentionDays(userPreferences.SessionAutoCleanupRetentionDays),
            SessionCleanupPreferenceDefaults.NormalizeMaximumCacheBytes(userPreferences.SessionAutoCleanupMaximumCacheBytes),
            DateTimeOffset.UtcNow);
        if (plan.DeleteCount == 0)
        {
            return OperationResult.Success("No sessions needed cleanup.");
        }

        // ToArray runs every planned delete, so each one is tried even after a failure; only the
        // failed results are kept.
        var failures = plan.SessionIds
            .Select(sessionId => sessionDataSource.DeleteSession(sessionId))
            .Where(result => !result.IsSuccess)
            .ToArray();
        log.Info($"dashboard_auto_cleanup_applied deleteCount={plan.DeleteCount} failureCount={failures.Length}");
        return failures.Length == 0
            ? OperationResult.Success($"Cleaned up {FormatCount(plan.DeleteCount, "session")}.")
            : OperationResult.Failure($"Cleaned up {plan.DeleteCount - failures.Length} of {FormatCount(plan.DeleteCount, "session")}. {failures[0].Message}");
    }

    public void ShowLocalSessions() => SetSidebarMode(DashboardSessionSidebarMode.Local);

    public void ShowTeamSessions() => SetSidebarMode(DashboardSessionSidebarMode.Team);

    public void ToggleSessionInfoExpanded()
    {
        isSessionInfoExpanded = !isSessionInfoExpanded;
        OnPropertyChanged(nameof(IsSessionInfoExpanded));
    }

    private void SetSidebarMode(DashboardSessionSidebarMode mode)
    {
        // Choosing the current mode raises no notifications.
        if (sidebarMode == mode)
        {
            return;
        }

        sidebarMode = mode;
        OnPropertyChanged(nameof(IsLocalSessionsMode));
        OnPropertyChanged(nameof(IsTeamSessionsMode));
        NotifySidebarTextChanged();
    }

    private void SessionDataSourceOnChanged(object? sender, EventArgs e) => RefreshSessions();

    private void KnownAppsDataSourceOnChanged(object? sender, EventArgs e)
        => TeamSessions.ApplyKnownApps(knownAppsDataSource.GetSnapshot());

    /// <summary>
    /// Rebuilds the filtered list and its day groups from the data source; selected sessions that
    /// are gone are dropped from the selection.
    /// </summary>
    private void RefreshSessions()
    {
        allSessions = sessionDataSource.GetSnapshot();
        var filtered = allSessions.Where(MatchesFilters).ToArray();
        // Sessions keep the data source's order. The collection is handed to ReplaceIfChanged
        // rather than rebuilt unconditionally.
        ObservableCollectionSync.ReplaceIfChanged(FilteredSessions, filtered);
        var groups = filtered
            .GroupBy(session => session.CreatedDateGroupHeader, StringComparer.Ordinal)
            .Select(group => new DashboardSessionGroupViewModel(group.Key, group))
            .ToArray();
        // Groups are replaced only when their count, a header or a group's members differ, so an
        // unchanged list keeps its bound groups.
        if (GroupedSessions.Count != groups.Length
            || GroupedSessions.Zip(groups).Any(pair => pair.First.Header != pair.Second.Header
                || !ObservableCollectionSync.Matches(pair.First, pair.Second)))
        {
            ObservableCollectionSync.Replace(GroupedSessions, groups);
        }

        // Pruning checks against all sessions, not the filtered ones, so a selected session hidden
        // by a filter stays selected. If the primary is gone, no primary remains even when other
        // ids stay selected.
        var knownIds = allSessions.Select(session => session.SessionId).ToHashSet(StringComparer.Ordinal);
        var primaryId = selectedSession is not null && knownIds.Contains(selectedSession.SessionId)
            ? selectedSession.SessionId
            : null;
        ApplySelection(primaryId, selectedSessionIds.Where(knownIds.Contains).ToArray(), selectionAnchorSessionId);
        NotifySidebarTextChanged();
    }

    private bool MatchesFilters(SessionViewModel session)
    {
        var criteria = currentFilterCriteria;
        // App ids compare case-sensitively, platform keys below case-insensitively. An empty list
        // for either means no restriction.
        if (criteria.AppIds.Count > 0 && !criteria.AppIds.Contains(session.AppId, StringComparer.Ordinal))
            return false;

        if (criteria.PlatformKeys.Count > 0 && !criteria.PlatformKeys.Contains(session.PlatformKey, StringComparer.OrdinalIgnoreCase))
            return false;

        // Tag terms are comma separated and combined with OR; each matches a tag containing it.
        var terms = criteria.TagsQuery.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Example: the query "ui, net" keeps a session tagged "Network", because "net" is found in
        // the tag ignoring case.
        if (terms.Length > 0 && !terms.Any(term => session.SessionTags.Any(tag => tag.Contains(term, StringComparison.OrdinalIgnoreCase))))
            return false;

        var createdDate = DateOnly.FromDateTime(session.CreatedUtc.LocalDateTime);
        // The date range uses the local creation date and includes both ends.
        if (createdDate < criteria.StartDate || createdDate > criteria.EndDate)
            return false;

        var minutes = session.Duration.TotalMinutes;
        // Both duration bounds are inclusive: a session exactly at the minimum or the maximum
        // passes.
        return !(minutes < criteria.MinDurationMinutes) && !(minutes > criteria.MaxDurationMinutes);
    }

    private void NotifySidebarTextChanged()
    {
        OnPropertyChanged(nameof(SessionSidebarTitle));
        OnPropertyChanged(nameof(SessionSidebarStatusText));
        OnPropertyChanged(nameof(EmptyStateMessage));
    }

    /// <summary>
    /// Only a count of exactly 1 stays singular: 0 gives "0 sessions", 1 gives "1 session", 2 gives
    /// "2 sessions".
    /// </summary>
    private static string FormatCount(int count, string noun) => count == 1 ? $"1 {noun}" : $"{count} {noun}s";
}
