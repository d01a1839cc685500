/*
 * Draws a live-view header with a mode badge, a status line and three buttons. All four bindable
 * properties share one change callback, which reruns ApplyState. So the whole header is rebuilt
 * from the current values whenever any of them changes, and once at construction. Button clicks
 * are not acted on here; each is passed on as its own event for the hosting page to handle.
 */
namespace Melreto.Studio.Controls;

internal sealed partial class DashboardLiveViewHeaderView
{
    public static readonly BindableProperty StatusTextProperty = BindableProperty.Create(
        nameof(StatusText),
        typeof(string),
        typeof(DashboardLiveViewHeaderView),
        string.Empty,
        propertyChanged: HandleStatePropertyChanged);

    public static readonly BindableProperty IsLiveSessionProperty = BindableProperty.Create(
        nameof(IsLiveSession),
        typeof(bool),
        typeof(DashboardLiveViewHeaderView),
        false,
        propertyChanged: HandleStatePropertyChanged);

    public static readonly BindableProperty IsInspectorVisibleProperty = BindableProperty.Create(
        nameof(IsInspectorVisible),
        typeof(bool),
        typeof(DashboardLiveViewHeaderView),
        false,
        propertyChanged: HandleStatePropertyChanged);

    public static readonly BindableProperty CanRefreshTreeProperty = BindableProperty.Create(
        nameof(CanRefreshTree),
        typeof(bool),
        typeof(DashboardLiveViewHeaderView),
        false,
        propertyChanged: HandleStatePropertyChanged);

    public DashboardLiveViewHeaderView()
    {
        InitializeComponent();
        // This must run after InitializeComponent because it writes to the named XAML elements.
        // With the defaults (empty status, all flags false), the header starts in the Replay look
        // before any binding sets a value.
        ApplyState();
    }

    public event EventHandler? InspectorRequested;

    public event EventHandler? RefreshRequested;

    public event EventHandler? MoreRequested;

    public string StatusText
    {
        get => (string)GetValue(StatusTextProperty);
        set => SetValue(StatusTextProperty, value);
    }

    public bool IsLiveSession
    {
        get => (bool)GetValue(IsLiveSessionProperty);
        set => SetValue(IsLiveSessionProperty, value);
    }

    public bool IsInspectorVisible
    {
        get => (bool)GetValue(IsInspectorVisibleProperty);
        set => SetValue(IsInspectorVisibleProperty, value);
    }

    public bool CanRefreshTree
    {
        get => (bool)GetValue(CanRefreshTreeProperty);
        set => SetValue(CanRefreshTreeProperty, value);
    }

    /// <summary>
    /// The old and new values are ignored and everything is recomputed, so the order in which
    /// properties are assigned does not matter.
    /// </summary>
    private static void HandleStatePropertyChanged(BindableObject bindable, object oldValue, object newValue)
    {
        ((DashboardLiveViewHeaderView)bindable).ApplyState();
    }

    private void ApplyState()
    {
        // The inspector counts as active only during a live session: IsInspectorVisible true with
        // IsLiveSession false still shows Replay.
        var isInspectorActive = IsLiveSession && IsInspectorVisible;
        // Checks run in order: inspector active gives Annotations, otherwise live gives Streaming,
        // otherwise Replay. For example, live true and inspector false gives Streaming.
        modeLabel.Text = isInspectorActive ? "Annotations" : IsLiveSession ? "Streaming" : "Replay";
        // A null bound to StatusText is shown as an empty label.
        statusLabel.Text = StatusText ?? string.Empty;
        ApplyModeBadgeState(isInspectorActive, IsLiveSession);

        inspectorButton.IsEnabled = IsLiveSession;
        inspectorButton.Glyph = isInspectorActive ? "\uE224" : "\uE47C";
        inspectorButton.SemanticDescription = isInspectorActive
            ? "Close visual tree inspector."
            : "Inspect visual tree elements in the live app view.";
        // Visibility and enabled state come from different properties, so the refresh button can
        // be shown yet disabled.
        refreshButton.IsVisible = isInspectorActive;
        refreshButton.IsEnabled = CanRefreshTree;
    }

    private void ApplyModeBadgeState(bool isInspectorActive, bool isLiveSession)
    {
        // Resource keys are looked up dynamically, so a theme change recolours the badge; the
        // branches follow the same order as the mode text.
        modeBadge.SetDynamicResource(
            BackgroundColorProperty,
            isInspectorActive ? "SelectionBackground" : isLiveSession ? "SuccessBackground" : "InfoBackground");
        modeBadge.SetDynamicResource(
            Border.StrokeProperty,
            isInspectorActive ? "SelectionBorder" : isLiveSession ? "SuccessBorder" : "InfoBorder");
        modeLabel.SetDynamicResource(
            Label.TextColorProperty,
            isInspectorActive ? "TextEnabled" : isLiveSession ? "SuccessForegroundStrong" : "InfoForegroundStrong");
    }

    private void HandleInspectorButtonClicked(object? sender, EventArgs e)
    {
        // With no subscribers, the null-conditional call makes a click do nothing.
        InspectorRequested?.Invoke(this, EventArgs.Empty);
    }

    private void HandleRefreshButtonClicked(object? sender, EventArgs e)
    {
        RefreshRequested?.Invoke(this, EventArgs.Empty);
    }

    private void HandleMoreButtonClicked(object? sender, EventArgs e)
    {
        MoreRequested?.Invoke(this, EventArgs.Empty);
    }
}
