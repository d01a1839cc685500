using System.ComponentModel;
using Melreto.Studio.Logs;
using Melreto.Studio.Pages;
using Melreto.Studio.ViewModels;

namespace Melreto.Studio.Controls;

/// <summary>
/// A session's log in the native log table, filtered by the criteria of the log filters sheet.
/// A click moves the replay to the entry; a double click opens the entry's details.
/// </summary>
internal sealed partial class SessionLogPanelView : ContentView
{
    public static readonly BindableProperty SessionProperty = BindableProperty.Create(
        nameof(Session), typeof(SessionViewModel), typeof(SessionLogPanelView), propertyChanged: OnSessionChanged);

    public static readonly BindableProperty TitleTextProperty = CreateStateProperty(nameof(TitleText), "Logs");
    public static readonly BindableProperty EmptyStateTextProperty = CreateStateProperty(nameof(EmptyStateText), "No session logs.");
    public static readonly BindableProperty ViewportHeightProperty = CreateStateProperty(nameof(ViewportHeight), 320d);

    /// <summary>
    /// One filtered source serves the view for its whole life. The log view gets it once in the
    /// constructor, and a session change only swaps what it filters.
    /// </summary>
    private readonly FilteredLogSource filteredLogs = new();
    /// <summary>
    /// This field is not reset when Session changes, so the "Filters On" label carries over to a
    /// new session.
    /// </summary>
    private LogFilterCriteria criteria = LogFilterCriteria.None;

    public SessionLogPanelView()
    {
        InitializeComponent();
        sessionLogView.LogSource = filteredLogs;
        // This runs before any Session is set. The filter button starts disabled and the
        // empty-state label shows, because HasNoLogs falls back to true.
        ApplyState();
    }

    public SessionViewModel? Session { get => (SessionViewModel?)GetValue(SessionProperty); set => SetValue(SessionProperty, value); }

    public string TitleText { get => (string)GetValue(TitleTextProperty); set => SetValue(TitleTextProperty, value); }

    public string EmptyStateText { get => (string)GetValue(EmptyStateTextProperty); set => SetValue(EmptyStateTextProperty, value); }

    public double ViewportHeight { get => (double)GetValue(ViewportHeightProperty); set => SetValue(ViewportHeightProperty, value); }

    private static void OnSessionChanged(BindableObject bindable, object? oldValue, object? newValue)
    {
        var panel = (SessionLogPanelView)bindable;
        if (oldValue is SessionViewModel oldSession)
        {
            oldSession.PropertyChanged -= panel.SessionOnPropertyChanged;
        }

        if (newValue is SessionViewModel newSession)
        {
            newSession.PropertyChanged += panel.SessionOnPropertyChanged;
        }

        // The source is swapped before ApplyState, so the position and probe range below are
        // mapped against the new session's log. A null session passes a null source.
        panel.filteredLogs.SetSource((newValue as SessionViewModel)?.LogSource);
        panel.ApplyState();
    }

    private void SessionOnPropertyChanged(object? sender, PropertyChangedEventArgs e) => ApplyState();

    private void ApplyState()
    {
        var session = Session;
        titleLabel.Text = TitleText;
        filterButton.Text = criteria.HasAnyFilter ? "Filters On" : "Filters";
        filterButton.IsEnabled = session is not null;
        viewportHost.HeightRequest = ViewportHeight;
        // The session's position and range are in source terms. They are mapped into the filtered
        // list before they reach the log view.
        sessionLogView.Position = filteredLogs.MapSourceIndex(session?.SelectedLogPosition);
        sessionLogView.ProbeRange = filteredLogs.MapProbeRange(session?.SelectedLogRange);
        sessionLogView.LogEntryScrollMode = session?.LogScrollMode ?? LogScrollMode.TrackLatest;
        sessionLogView.LogTimeFormat = session?.LogTimeFormat ?? LogTimeFormat.Local;
        emptyStateLabel.Text = EmptyStateText;
        emptyStateLabel.IsVisible = session?.HasNoLogs ?? true;
    }

    private async void FilterButtonOnClicked(object? sender, EventArgs e)
    {
        if (Session is { } session)
        {
            // The sheet gets the current criteria and ApplyCriteria as its callback, and the
            // panel's criteria change only through that callback. The sheet is pushed without
            // animation.
            await Navigation.PushModalAsync(new SessionLogFiltersPage(session, criteria, ApplyCriteria), false);
        }
    }

    private void ApplyCriteria(LogFilterCriteria nextCriteria)
    {
        criteria = nextCriteria;
        filteredLogs.SetCriteria(nextCriteria);
        ApplyState();
    }

    private void LogViewOnLogEntryClicked(object? sender, LogEntrySelectionEventArgs e) => Session?.FocusReplayAtLogEntry(e.LogEntry);

    private async void LogViewOnLogEntryDoubleClicked(object? sender, LogEntrySelectionEventArgs e)
    {
        if (Session is { } session)
        {
            await Navigation.PushModalAsync(new SessionLogEntryDetailsPage(session, e.LogEntry, e.LogSource, sessionLogView.LogTimeFormat), false);
        }
    }

    /// <summary>
    /// Every state property shares this one handler, which reruns the whole ApplyState.
    /// </summary>
    private static BindableProperty CreateStateProperty<T>(string name, T defaultValue) =>
        BindableProperty.Create(name, typeof(T), typeof(SessionLogPanelView), defaultValue, propertyChanged: (bindable, _, _) => ((SessionLogPanelView)bindable).ApplyState());
}
