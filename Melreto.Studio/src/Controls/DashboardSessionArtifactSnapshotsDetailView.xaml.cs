/*
 * Mirrors a bound SessionViewModel: it subscribes to the session's property changes and, on each
 * one, refreshes the tab and column lists, the empty state and the action buttons for the selected
 * entry. Taps on tabs and entries, and the preview, open and reveal buttons, go out as events, so
 * the host changes the selection and this view redraws from the session's new state. The host can
 * also ask it to scroll the selected tab into view.
 */
using System.ComponentModel;
using Melreto.Studio.ViewModels;

namespace Melreto.Studio.Controls;

/// <summary>
/// A replayed session's artifact snapshots: the snapshot tabs, the folder columns of the selected
/// snapshot and the preview, open and reveal actions for the selected entry.
/// </summary>
internal sealed partial class DashboardSessionArtifactSnapshotsDetailView : ContentView
{
    public static readonly BindableProperty SessionProperty = BindableProperty.Create(
        nameof(Session), typeof(SessionViewModel), typeof(DashboardSessionArtifactSnapshotsDetailView), propertyChanged: OnSessionChanged);

    public DashboardSessionArtifactSnapshotsDetailView()
    {
        InitializeComponent();
        // Runs once before any session is set, so the empty state shows and every action is
        // disabled from the start.
        ApplyState();
    }

    public event EventHandler<DashboardSessionArtifactSnapshotRequestedEventArgs>? SnapshotRequested;

    public event EventHandler<DashboardSessionArtifactEntryRequestedEventArgs>? EntryRequested;

    public event EventHandler? PreviewSelectedEntryRequested;

    public event EventHandler? OpenSelectedEntryExternallyRequested;

    public event EventHandler? RevealSelectedEntryRequested;

    public SessionViewModel? Session { get => (SessionViewModel?)GetValue(SessionProperty); set => SetValue(SessionProperty, value); }

    /// <summary>
    /// Scrolls to the first tab whose snapshot is selected, and does nothing when no tab is
    /// selected.
    /// </summary>
    public void ScrollSelectedSnapshotIntoView(bool animated)
    {
        var selectedTab = snapshotTabsHost.Children
            .OfType<Element>()
            .FirstOrDefault(tab => tab.BindingContext is SessionArtifactSnapshotViewModel { IsSelected: true });
        if (selectedTab is Element tab)
        {
            // The scroll is started without being awaited.
            _ = snapshotTabsScroll.ScrollToAsync(tab, ScrollToPosition.MakeVisible, animated);
        }
    }

    private static void OnSessionChanged(BindableObject bindable, object? oldValue, object? newValue)
    {
        var view = (DashboardSessionArtifactSnapshotsDetailView)bindable;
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
        // The tab and column layouts are rebound only when the session's tab collection is a
        // different instance, so the many property changes that leave it alone do not rebuild
        // either layout.
        if (!ReferenceEquals(BindableLayout.GetItemsSource(snapshotTabsHost), session?.ArtifactSnapshotTabs))
        {
            BindableLayout.SetItemsSource(snapshotTabsHost, session?.ArtifactSnapshotTabs);
            BindableLayout.SetItemsSource(columnsHost, session?.SelectedArtifactColumns);
        }

        snapshotTabsScroll.IsVisible = session?.ShowArtifactSnapshotTabs ?? false;
        // No session counts as having no snapshots.
        emptyStateLabel.IsVisible = session?.HasNoArtifactSnapshots ?? true;
        var entry = session?.SelectedArtifactEntry;
        // Each action is enabled by the selected entry's own flag; with no entry selected, all
        // three are disabled.
        previewButton.IsEnabled = entry?.CanPreview ?? false;
        openButton.IsEnabled = entry?.CanOpenExternally ?? false;
        revealButton.IsEnabled = entry?.CanReveal ?? false;
        // The label falls back to "Reveal" when no entry is selected or the entry gives no text.
        revealButton.Text = entry?.RevealActionText ?? "Reveal";
    }

    private void SnapshotTabOnTapped(object? sender, TappedEventArgs e)
    {
        // Taps whose sender is not bound to a snapshot view model raise nothing; the same holds
        // for entry taps below.
        if (sender is BindableObject { BindingContext: SessionArtifactSnapshotViewModel snapshot })
        {
            SnapshotRequested?.Invoke(this, new DashboardSessionArtifactSnapshotRequestedEventArgs(snapshot));
        }
    }

    private void EntryOnTapped(object? sender, TappedEventArgs e)
    {
        if (sender is BindableObject { BindingContext: SessionArtifactEntryViewModel entry })
        {
            EntryRequested?.Invoke(this, new DashboardSessionArtifactEntryRequestedEventArgs(entry));
        }
    }

    private void PreviewButtonOnClicked(object? sender, EventArgs e) => PreviewSelectedEntryRequested?.Invoke(this, EventArgs.Empty);

    private void OpenButtonOnClicked(object? sender, EventArgs e) => OpenSelectedEntryExternallyRequested?.Invoke(this, EventArgs.Empty);

    private void RevealButtonOnClicked(object? sender, EventArgs e) => RevealSelectedEntryRequested?.Invoke(this, EventArgs.Empty);
}
