/*
 * A content view that shows a hint label, a host for caller-supplied live artifact content and a
 * nested replay artifacts view, each driven by bindable properties. Every property change runs
 * ApplyState, which rewrites all child state at once, so the order in which properties are set
 * does not matter. The private Handle methods re-raise the nested replay view's requests with this
 * view as sender, so a parent can subscribe here.
 */
namespace Melreto.Studio.Controls;

using Melreto.Studio.ViewModels;

/// <summary>
/// Wraps the entry a replay view asks to act on; HandleReplayEntryRequested forwards the same
/// instance unchanged.
/// </summary>
internal sealed class DashboardSessionArtifactEntryRequestedEventArgs(SessionArtifactEntryViewModel entry) : EventArgs
{
    public SessionArtifactEntryViewModel Entry { get; } = entry;
}

/// <summary>
/// Wraps the snapshot a replay view asks to act on; HandleReplaySnapshotRequested forwards it
/// unchanged.
/// </summary>
internal sealed class DashboardSessionArtifactSnapshotRequestedEventArgs(SessionArtifactSnapshotViewModel snapshot) : EventArgs
{
    public SessionArtifactSnapshotViewModel Snapshot { get; } = snapshot;
}

internal sealed partial class DashboardSessionArtifactsDetailView : ContentView
{
    /// <summary>
    /// No default is given, so it starts null, and ApplyState passes that null straight to the
    /// nested replay view.
    /// </summary>
    public static readonly BindableProperty SessionProperty = BindableProperty.Create(
        nameof(Session),
        typeof(SessionViewModel),
        typeof(DashboardSessionArtifactsDetailView),
        propertyChanged: HandleStatePropertyChanged);

    /// <summary>
    /// ApplyState shows a null value as empty label text.
    /// </summary>
    public static readonly BindableProperty HintTextProperty = BindableProperty.Create(
        nameof(HintText),
        typeof(string),
        typeof(DashboardSessionArtifactsDetailView),
        string.Empty,
        propertyChanged: HandleStatePropertyChanged);

    /// <summary>
    /// Defaults to false, so the live host stays hidden until a caller turns it on; this flag is
    /// independent of the replay flag, so both areas can be visible at once.
    /// </summary>
    public static readonly BindableProperty IsLiveArtifactsVisibleProperty = BindableProperty.Create(
        nameof(IsLiveArtifactsVisible),
        typeof(bool),
        typeof(DashboardSessionArtifactsDetailView),
        false,
        propertyChanged: HandleStatePropertyChanged);

    public static readonly BindableProperty IsReplayArtifactsVisibleProperty = BindableProperty.Create(
        nameof(IsReplayArtifactsVisible),
        typeof(bool),
        typeof(DashboardSessionArtifactsDetailView),
        false,
        propertyChanged: HandleStatePropertyChanged);

    /// <summary>
    /// The caller's view is hosted as is; this view does not create or change it.
    /// </summary>
    public static readonly BindableProperty LiveArtifactsContentProperty = BindableProperty.Create(
        nameof(LiveArtifactsContent),
        typeof(View),
        typeof(DashboardSessionArtifactsDetailView),
        propertyChanged: HandleStatePropertyChanged);

    public DashboardSessionArtifactsDetailView()
    {
        InitializeComponent();
        // Property defaults do not fire propertyChanged, so this call pushes the initial state to
        // the children. It must follow InitializeComponent, which creates the named children.
        ApplyState();
    }

    public event EventHandler<DashboardSessionArtifactSnapshotRequestedEventArgs>? SnapshotRequested;
    public event EventHandler<DashboardSessionArtifactEntryRequestedEventArgs>? EntryRequested;
    public event EventHandler? PreviewSelectedEntryRequested;
    public event EventHandler? OpenSelectedEntryExternallyRequested;
    public event EventHandler? RevealSelectedEntryRequested;

    public SessionViewModel? Session
    {
        get => (SessionViewModel?)GetValue(SessionProperty);
        set => SetValue(SessionProperty, value);
    }

    public string? HintText
    {
        get => (string?)GetValue(HintTextProperty);
        set => SetValue(HintTextProperty, value);
    }

    public bool IsLiveArtifactsVisible
    {
        get => (bool)GetValue(IsLiveArtifactsVisibleProperty);
        set => SetValue(IsLiveArtifactsVisibleProperty, value);
    }

    public bool IsReplayArtifactsVisible
    {
        get => (bool)GetValue(IsReplayArtifactsVisibleProperty);
        set => SetValue(IsReplayArtifactsVisibleProperty, value);
    }

    public View? LiveArtifactsContent
    {
        get => (View?)GetValue(LiveArtifactsContentProperty);
        set => SetValue(LiveArtifactsContentProperty, value);
    }

    /// <summary>
    /// Passes straight through to the nested replay view, which picks the snapshot from its own
    /// selection.
    /// </summary>
    public void ScrollSelectedSnapshotIntoView(bool animated)
    {
        replayArtifactsDetailView.ScrollSelectedSnapshotIntoView(animated);
    }

    /// <summary>
    /// Shared callback for all five properties; it ignores the old and new values and reapplies the
    /// whole state.
    /// </summary>
    private static void HandleStatePropertyChanged(BindableObject bindable, object oldValue, object newValue)
    {
        ((DashboardSessionArtifactsDetailView)bindable).ApplyState();
    }

    private void ApplyState()
    {
        hintLabel.Text = HintText ?? string.Empty;

        // Assigns only when a different view is supplied, so changes to the other properties leave
        // the hosted content alone.
        if (!ReferenceEquals(liveArtifactsContentHost.Content, LiveArtifactsContent))
        {
            liveArtifactsContentHost.Content = LiveArtifactsContent;
        }

        liveArtifactsContentHost.IsVisible = IsLiveArtifactsVisible;
        replayArtifactsDetailView.Session = Session;
        replayArtifactsDetailView.IsVisible = IsReplayArtifactsVisible;
    }

    private void HandleReplaySnapshotRequested(object? sender, DashboardSessionArtifactSnapshotRequestedEventArgs e)
    {
        // Reuses the incoming args object and swaps only the sender.
        SnapshotRequested?.Invoke(this, e);
    }

    private void HandleReplayEntryRequested(object? sender, DashboardSessionArtifactEntryRequestedEventArgs e)
    {
        EntryRequested?.Invoke(this, e);
    }

    private void HandleReplayPreviewSelectedEntryRequested(object? sender, EventArgs e)
    {
        // Sends EventArgs.Empty rather than the incoming args, with this view as sender.
        PreviewSelectedEntryRequested?.Invoke(this, EventArgs.Empty);
    }

    private void HandleReplayOpenSelectedEntryExternallyRequested(object? sender, EventArgs e)
    {
        OpenSelectedEntryExternallyRequested?.Invoke(this, EventArgs.Empty);
    }

    private void HandleReplayRevealSelectedEntryRequested(object? sender, EventArgs e)
    {
        RevealSelectedEntryRequested?.Invoke(this, EventArgs.Empty);
    }
}
