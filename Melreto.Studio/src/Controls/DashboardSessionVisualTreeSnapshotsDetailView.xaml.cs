/*
 * Mirrors a bound SessionViewModel's visual-tree snapshots. It subscribes to the session's
 * property changes and, on each one, refreshes the tab list, the selected snapshot's labels and
 * screenshot, and the empty state. Tab taps go out as SnapshotRequested, and node selections from
 * the screenshot view are passed on, so the host moves the selection and this view redraws from
 * it.
 */
using System.ComponentModel;
using Melreto.Studio.ViewModels;

namespace Melreto.Studio.Controls;

/// <summary>
/// A session's recorded visual-tree snapshots: the snapshot tabs, the selected snapshot's title,
/// time and summaries, and its elements drawn over its screenshot.
/// </summary>
internal sealed partial class DashboardSessionVisualTreeSnapshotsDetailView : ContentView
{
    public static readonly BindableProperty SessionProperty = BindableProperty.Create(
        nameof(Session), typeof(SessionViewModel), typeof(DashboardSessionVisualTreeSnapshotsDetailView), propertyChanged: OnSessionChanged);

    public DashboardSessionVisualTreeSnapshotsDetailView()
    {
        InitializeComponent();
        // Runs once before any session is set, so the empty-state label shows and the screenshot
        // view is hidden.
        ApplyState();
    }

    public event EventHandler<DashboardSessionVisualTreeSnapshotRequestedEventArgs>? SnapshotRequested;

    public event EventHandler<VisualTreeNodeSelectionRequestedEventArgs>? NodeSelectionRequested;

    public SessionViewModel? Session { get => (SessionViewModel?)GetValue(SessionProperty); set => SetValue(SessionProperty, value); }

    private static void OnSessionChanged(BindableObject bindable, object? oldValue, object? newValue)
    {
        var view = (DashboardSessionVisualTreeSnapshotsDetailView)bindable;
        if (oldValue is SessionViewModel oldSession)
        {
            oldSession.PropertyChanged -= view.SessionOnPropertyChanged;
        }

        if (newValue is SessionViewModel newSession)
        {
            newSession.PropertyChanged += view.SessionOnPropertyChanged;
        }

        view.ApplyState();
    }

    private void SessionOnPropertyChanged(object? sender, PropertyChangedEventArgs e) => ApplyState();

    private void ApplyState()
    {
        var session = Session;
        // Tabs, canvas nodes and overlay rectangles are reassigned only when the tab collection is
        // a different instance, so other property changes do not reset them.
        if (!ReferenceEquals(BindableLayout.GetItemsSource(snapshotTabsHost), session?.VisualTreeSnapshotTabs))
        {
            BindableLayout.SetItemsSource(snapshotTabsHost, session?.VisualTreeSnapshotTabs);
            screenshotView.Nodes = session?.SelectedVisualTreeSnapshotCanvasNodes;
            screenshotView.OverlayRects = session?.SelectedVisualTreeSnapshotOverlayRects;
        }

        snapshotTabsScroll.IsVisible = session?.ShowVisualTreeSnapshotTabs ?? false;
        titleLabel.Text = session?.SelectedVisualTreeSnapshotTitle;
        timeLabel.Text = session?.SelectedVisualTreeSnapshotTimeDisplay;
        detailSummaryLabel.Text = session?.SelectedVisualTreeSnapshotDetailSummary;
        screenshotSummaryLabel.Text = session?.SelectedVisualTreeSnapshotScreenshotSummary;
        payloadSummaryLabel.Text = session?.SelectedVisualTreeSnapshotPayloadSummary;
        // An empty path is passed when there is no session or no image path.
        screenshotView.ScreenshotPath = session?.SelectedVisualTreeSnapshotImagePath ?? string.Empty;
        emptyStateLabel.Text = session?.VisualTreeSnapshotInteractionHint;
        // No session counts as having no snapshots.
        emptyStateLabel.IsVisible = session?.HasNoVisualTreeSnapshots ?? true;
        // The screenshot view and the empty-state label are always shown opposite to each other.
        screenshotView.IsVisible = !emptyStateLabel.IsVisible;
    }

    private void SnapshotTabOnTapped(object? sender, TappedEventArgs e)
    {
        // A tap whose sender is not bound to a visual-tree snapshot view model raises nothing.
        if (sender is BindableObject { BindingContext: SessionVisualTreeSnapshotViewModel snapshot })
        {
            SnapshotRequested?.Invoke(this, new DashboardSessionVisualTreeSnapshotRequestedEventArgs(snapshot));
        }
    }

    /// <summary>
    /// Passes the screenshot view's request on unchanged, with this view as the sender.
    /// </summary>
    private void ScreenshotViewOnNodeSelectionRequested(object? sender, VisualTreeNodeSelectionRequestedEventArgs e) =>
        NodeSelectionRequested?.Invoke(this, e);
}
