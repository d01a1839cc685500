/*
 * Adapts dashboard and session state into the flags and status text bound by the export sheet. The
 * constructor subscribes to dashboard property changes and shared-team collection changes. Each of
 * these events re-raises change notifications for every derived property. Dispose must be called
 * to remove those handlers, which otherwise keep this object reachable from the dashboard.
 * LoadTeamsAsync only waits on the dashboard when no team is both loaded and selected, and it
 * marks the sheet as loading meanwhile. Share and export pass straight to the dashboard with this
 * session.
 */
using System.Collections.Specialized;
using Melreto.Host;
using Melreto.Studio.Mvvm;
using Melreto.Studio.ViewModels;

namespace Melreto.Studio.Pages;

internal sealed class SessionExportSheetViewModel : BaseViewModel, IDisposable
{
    private bool isLoadingTeams;
    private string teamLoadStatus = string.Empty;

    public SessionExportSheetViewModel(DashboardViewModel dashboard, SessionViewModel session)
    {
        Dashboard = dashboard ?? throw new ArgumentNullException(nameof(dashboard));
        Session = session ?? throw new ArgumentNullException(nameof(session));

        Dashboard.PropertyChanged += DashboardOnPropertyChanged;
        Dashboard.SharedTeams.CollectionChanged += SharedTeamsOnCollectionChanged;
    }

    public DashboardViewModel Dashboard { get; }

    public SessionViewModel Session { get; }

    public bool IsLoadingTeams
    {
        get => isLoadingTeams;
        private set
        {
            // Raises notifications only on a real change, including every computed property that
            // reads this flag.
            if (isLoadingTeams == value)
            {
                return;
            }

            isLoadingTeams = value;
            OnPropertyChanged(nameof(IsCloudShareBusy));
            OnPropertyChanged(nameof(IsTeamPickerEnabled));
            OnPropertyChanged(nameof(CanShareToCloud));
            OnPropertyChanged(nameof(CloudShareStatusText));
            OnPropertyChanged(nameof(IsLoadingTeams));
        }
    }

    public string TeamLoadStatus
    {
        get => teamLoadStatus;
        private set
        {
            if (string.Equals(teamLoadStatus, value, StringComparison.Ordinal))
            {
                return;
            }

            teamLoadStatus = value;
            OnPropertyChanged(nameof(CloudShareStatusText));
            OnPropertyChanged(nameof(TeamLoadStatus));
        }
    }

    public bool IsCloudShareBusy => IsLoadingTeams || Dashboard.IsSharingSession;

    /// <summary>
    /// For example, three teams loaded, a shareable session and nothing loading or sharing enables
    /// the picker; zero teams disables it.
    /// </summary>
    public bool IsTeamPickerEnabled => !IsCloudShareBusy && Dashboard.SharedTeams.Count > 0 && Session.CanShareToTeam;

    public bool CanShareToCloud =>
        Dashboard.CanShareSelectedSession
        && Dashboard.HasSelectedSharedTeam
        && !IsLoadingTeams
        && Session.CanShareToTeam;

    public string ShareToCloudButtonText => Dashboard.IsSharingSession ? "Sharing" : "Share to Cloud";

    public string CloudShareStatusText => BuildCloudShareStatusText();

    public async Task<OperationResult> LoadTeamsAsync(CancellationToken cancellationToken = default)
    {
        // Skips the dashboard call when teams exist and one is selected, only clearing any stale
        // load error.
        if (Dashboard.SharedTeams.Count > 0 && Dashboard.SelectedSharedTeam is not null)
        {
            TeamLoadStatus = string.Empty;
            NotifyComputedStateChanged();
            return OperationResult.Success("Teams are loaded.");
        }

        IsLoadingTeams = true;
        TeamLoadStatus = "Loading teams...";
        NotifyComputedStateChanged();

        try
        {
            var result = await Dashboard.EnsureSharedTeamsLoadedAsync(cancellationToken);
            // A failure message is kept so BuildCloudShareStatusText can show it; success clears
            // it.
            TeamLoadStatus = result.IsSuccess ? string.Empty : result.Message;
            return result;
        }
        finally
        {
            // Runs even when the await throws or is cancelled, so the sheet never stays stuck in
            // the loading state.
            IsLoadingTeams = false;
            NotifyComputedStateChanged();
        }
    }

    public Task<OperationResult> ShareToCloudAsync(CancellationToken cancellationToken = default)
    {
        return Dashboard.ShareSessionToTeamAsync(Session, cancellationToken);
    }

    public Task<OperationResult> ExportZipAsync(CancellationToken cancellationToken = default)
    {
        return Dashboard.ExportSessionArchiveAsync(Session, cancellationToken);
    }

    public void Dispose()
    {
        Dashboard.PropertyChanged -= DashboardOnPropertyChanged;
        Dashboard.SharedTeams.CollectionChanged -= SharedTeamsOnCollectionChanged;
    }

    /// <summary>
    /// Checks run in priority order: sharing progress, then loading, then live session, then load
    /// error, then selected team, then team count. For example, if nothing is sharing or loading,
    /// the session can be shared, there is no error and no team is selected, two loaded teams give
    /// "Choose a team before sharing."
    /// </summary>
    private string BuildCloudShareStatusText()
    {
        if (Dashboard.IsSharingSession)
        {
            return Dashboard.ShareSessionStatusText;
        }

        if (IsLoadingTeams)
        {
            return "Loading cloud teams...";
        }

        if (!Session.CanShareToTeam)
        {
            return "Live sessions can be shared after recording finishes.";
        }

        if (!string.IsNullOrWhiteSpace(TeamLoadStatus))
        {
            return TeamLoadStatus;
        }

        if (Dashboard.SelectedSharedTeam is { } team)
        {
            return $"Ready to share to {team.Name}.";
        }

        return Dashboard.SharedTeams.Count == 0
            ? "No teams are available for this account."
            : "Choose a team before sharing.";
    }

    private void DashboardOnPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        NotifyComputedStateChanged();
    }

    private void SharedTeamsOnCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        NotifyComputedStateChanged();
    }

    /// <summary>
    /// Re-raises all derived properties without checking which dashboard property changed, since
    /// each one reads dashboard state.
    /// </summary>
    private void NotifyComputedStateChanged()
    {
        OnPropertyChanged(nameof(IsLoadingTeams));
        OnPropertyChanged(nameof(TeamLoadStatus));
        OnPropertyChanged(nameof(IsCloudShareBusy));
        OnPropertyChanged(nameof(IsTeamPickerEnabled));
        OnPropertyChanged(nameof(CanShareToCloud));
        OnPropertyChanged(nameof(ShareToCloudButtonText));
        OnPropertyChanged(nameof(CloudShareStatusText));
    }
}
