/*
 * Keeps a telemetry panel in step with a session view model. Changes to Session, TitleText or
 * ChartHeight, and every PropertyChanged from the observed session, all lead to ApplyState.
 * ApplyState rebuilds the title, loading indicator, analysis buttons, chart inputs and legend from
 * the current session. With no session it uses empty collections, false flags and empty ids. The
 * panel listens to the session only while it has a platform handler, tracked by observedSession
 * and isObservedSessionSubscribed. Chart, legend and button interactions are re-raised as the
 * panel's own events, except probe timestamp changes, which are written straight back to the
 * session.
 */
using System;
using System.ComponentModel;
using Melreto.Studio.ViewModels;
using Melreto.Host.Rendering;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;

namespace Melreto.Studio.Controls;

/// <summary>
/// Hosts the shared telemetry legend, command bar, loading affordance, and chronological chart.
/// </summary>
internal sealed partial class SessionTelemetryPanelView : ContentView
{
    /// <summary>
    /// Identifies the session whose telemetry and activity timeline should be rendered.
    /// </summary>
    public static readonly BindableProperty SessionProperty =
        BindableProperty.Create(
            nameof(Session),
            typeof(SessionViewModel),
            typeof(SessionTelemetryPanelView),
            propertyChanged: HandleSessionPropertyChanged);

    /// <summary>
    /// Identifies the header title displayed above the chart.
    /// </summary>
    public static readonly BindableProperty TitleTextProperty =
        BindableProperty.Create(
            nameof(TitleText),
            typeof(string),
            typeof(SessionTelemetryPanelView),
            "Telemetry",
            propertyChanged: HandleStatePropertyChanged);

    /// <summary>
    /// Identifies the fixed chart height.
    /// </summary>
    public static readonly BindableProperty ChartHeightProperty =
        BindableProperty.Create(
            nameof(ChartHeight),
            typeof(double),
            typeof(SessionTelemetryPanelView),
            220d,
            propertyChanged: HandleStatePropertyChanged);

    /// <summary>
    /// The session that HandleObservedSessionPropertyChanged may be attached to. It is kept apart
    /// from Session so the handler can be removed when the platform handler goes away and added
    /// again on reattach.
    /// </summary>
    private SessionViewModel? observedSession;
    /// <summary>
    /// True only while the handler is attached to observedSession. It stops a second += from
    /// attaching the handler twice, which would run ApplyState twice per change and need two -= to
    /// remove.
    /// </summary>
    private bool isObservedSessionSubscribed;

    /// <summary>
    /// Initializes telemetry panel bindings and initial view state.
    /// </summary>
    public SessionTelemetryPanelView()
    {
        // The named controls used by ApplyState exist only after InitializeComponent. With Session
        // still null, the first pass shows the defaults: title "Telemetry", hidden buttons, an
        // empty chart.
        InitializeComponent();
        // Runs a first pass so the controls reflect the default property values before any session
        // is bound.
        ApplyState();
    }

    /// <summary>
    /// Raised when a telemetry legend item button requests selection or a visibility change.
    /// </summary>
    public event EventHandler<SessionTelemetryLegendItemTappedEventArgs>? LegendItemTapped;

    /// <summary>
    /// Raised when a chart annotation marker requests explicit session selection.
    /// </summary>
    public event EventHandler<TimelineAnnotationSelectionRequestedEventArgs>? AnnotationSelectionRequested;

    /// <summary>
    /// Raised when a chart visual-tree marker requests explicit session selection.
    /// </summary>
    public event EventHandler<TimelineVisualTreeSnapshotSelectionRequestedEventArgs>? VisualTreeSnapshotSelectionRequested;

    /// <summary>
    /// Raised when a chart artifact marker requests explicit session preview.
    /// </summary>
    public event EventHandler<TimelineArtifactSnapshotSelectionRequestedEventArgs>? ArtifactSnapshotSelectionRequested;

    /// <summary>
    /// Raised when the chart requests creation of a manual annotation.
    /// </summary>
    public event EventHandler<TimelineAnnotationRequestedEventArgs>? AnnotationRequested;

    /// <summary>
    /// Raised when chart telemetry-analysis marker selection changes.
    /// </summary>
    public event EventHandler<TelemetryAnalysisSelectionRequestedEventArgs>? TelemetryAnalysisSelectionRequested;

    /// <summary>
    /// Raised when an analysis command button requests activation or cancellation.
    /// </summary>
    public event EventHandler<TelemetryAnalysisToggleRequestedEventArgs>? TelemetryAnalysisToggleRequested;

    /// <summary>
    /// Gets or sets the session whose telemetry and timeline are displayed.
    /// </summary>
    public SessionViewModel? Session
    {
        get => (SessionViewModel?)GetValue(SessionProperty);
        set => SetValue(SessionProperty, value);
    }

    /// <summary>
    /// Gets or sets the header title.
    /// </summary>
    public string TitleText
    {
        get => (string)GetValue(TitleTextProperty);
        set => SetValue(TitleTextProperty, value);
    }

    /// <summary>
    /// Gets or sets the fixed chart height.
    /// </summary>
    public double ChartHeight
    {
        get => (double)GetValue(ChartHeightProperty);
        set => SetValue(ChartHeightProperty, value);
    }

    /// <summary>
    /// The subscription is moved to the new session first, then the panel is redrawn from it.
    /// Either value may be null, for example when the session is cleared.
    /// </summary>
    private static void HandleSessionPropertyChanged(
        BindableObject bindable,
        object? oldValue,
        object? newValue)
    {
        var panel = (SessionTelemetryPanelView)bindable;
        panel.UpdateObservedSession(
            oldValue as SessionViewModel,
            newValue as SessionViewModel);
        panel.ApplyState();
    }

    /// <summary>
    /// Title and height changes only need a redraw, because they don't affect which session is
    /// observed.
    /// </summary>
    private static void HandleStatePropertyChanged(
        BindableObject bindable,
        object? oldValue,
        object? newValue)
    {
        ((SessionTelemetryPanelView)bindable).ApplyState();
    }

    /// <inheritdoc />
    protected override void OnHandlerChanged()
    {
        // The base call comes first. After it, a null Handler means the view has been detached
        // from the platform.
        base.OnHandlerChanged();

        // While detached, the handler is removed so the session's event no longer holds a delegate
        // to this panel.
        if (Handler is null)
        {
            UnsubscribeFromObservedSession();
            return;
        }

        // On attach or reattach this re-hooks the current session. It does nothing if already
        // subscribed or if there is no session.
        SubscribeToObservedSession();
    }

    /// <summary>
    /// Called only from the Session change callback, with the old and new bound values.
    /// </summary>
    private void UpdateObservedSession(
        SessionViewModel? previousSession,
        SessionViewModel? currentSession)
    {
        // The handler is removed from the previous session whatever the flag says. This covers the
        // case where it was attached, and a detach may already have removed it.
        if (previousSession is not null)
        {
            previousSession.PropertyChanged -= HandleObservedSessionPropertyChanged;
        }

        // The flag described the previous session, so it is reset before switching. Subscribe then
        // attaches to the new session only if a handler exists; otherwise OnHandlerChanged
        // attaches it later.
        isObservedSessionSubscribed = false;
        observedSession = currentSession;
        SubscribeToObservedSession();
    }

    private void SubscribeToObservedSession()
    {
        // All three guards must pass: attached to the platform, a session present, and not already
        // subscribed.
        if (Handler is null
            || observedSession is null
            || isObservedSessionSubscribed)
        {
            return;
        }

        observedSession.PropertyChanged += HandleObservedSessionPropertyChanged;
        isObservedSessionSubscribed = true;
    }

    private void UnsubscribeFromObservedSession()
    {
        // Nothing to undo when the handler was never attached or no session is held.
        if (!isObservedSessionSubscribed
            || observedSession is null)
        {
            return;
        }

        observedSession.PropertyChanged -= HandleObservedSessionPropertyChanged;
        isObservedSessionSubscribed = false;
    }

    /// <summary>
    /// Any property name, including null or empty, triggers a full ApplyState; there is no
    /// filtering by name.
    /// </summary>
    private void HandleObservedSessionPropertyChanged(
        object? sender,
        PropertyChangedEventArgs e)
    {
        ApplyState();
    }

    /// <summary>
    /// Reads the whole state once into locals, then pushes each value to a control. It is called
    /// for every change, so chart properties are assigned only when they differ; this avoids
    /// redundant chart property sets.
    /// </summary>
    private void ApplyState()
    {
        var currentSession = Session;
        // Each session value falls back to a neutral default, so the chart always receives
        // non-null collections when there is no session.
        var chartState = currentSession?.MetricChart
            ?? HostMetricChartState.Empty;
        var annotations = currentSession?.AnnotationRecords
            ?? Array.Empty<SessionAnnotation>();
        var lifecycleTransitions = currentSession?.LifecycleTransitionRecords
            ?? Array.Empty<SessionLifecycleTransition>();
        var touches = currentSession?.TouchRecords
            ?? Array.Empty<SessionTouchInputRecord>();
        var visualTreeSnapshots = currentSession?.VisualTreeSnapshotRecords
            ?? Array.Empty<SessionVisualTreeSnapshot>();
        var artifactSnapshots = currentSession?.ArtifactSnapshotRecords
            ?? Array.Empty<SessionArtifactSnapshot>();
        // Unlike the other collections, this stays null when there is no session, and that null is
        // passed through to the chart.
        var visibleChannelIds = currentSession?.VisibleMetricChartChannelIds;
        var showLifecycleTransitions = currentSession?.ShowMetricChartLifecycleTransitions ?? false;
        var showTouchInput = currentSession?.ShowMetricChartTouchInput ?? false;
        var showVisualTreeSnapshots = currentSession?.ShowMetricChartVisualTreeSnapshots ?? false;
        var showArtifactSnapshots = currentSession?.ShowMetricChartArtifactSnapshots ?? false;
        var selectedAnnotationId = currentSession?.SelectedAnnotationId ?? string.Empty;
        var selectedVisualTreeSnapshotId = currentSession?.SelectedVisualTreeSnapshotId ?? string.Empty;
        var selectedArtifactSnapshotId = currentSession?.SelectedArtifactSnapshotId ?? string.Empty;
        var selectedTelemetryAnalysisEventId = currentSession?.SelectedTelemetryAnalysisEventId ?? string.Empty;
        var telemetryAnalysisEvents = currentSession?.VisibleTelemetryAnalysisEvents
            ?? Array.Empty<TelemetryAnalysisEventViewModel>();
        var canToggleFpsTelemetryAnalysis = currentSession?.CanToggleFpsTelemetryAnalysis ?? false;
        var canToggleMemoryTelemetryAnalysis = currentSession?.CanToggleMemoryTelemetryAnalysis ?? false;
        var isTelemetryAnalysisRunning = currentSession?.IsTelemetryAnalysisRunning ?? false;
        var showFpsAnalysis = currentSession?.ShowMetricChartFpsAnalysis ?? false;
        var showMemoryAnalysis = currentSession?.ShowMetricChartMemoryAnalysis ?? false;
        var isSessionContentLoading = currentSession?.IsSessionContentLoading ?? false;
        var probeTimestampUtc = currentSession?.TimelineProbeUtc;

        // A blank or whitespace title falls back to "Telemetry"; otherwise it is trimmed, so "
        // CPU " shows as "CPU".
        titleLabel.Text = string.IsNullOrWhiteSpace(TitleText)
            ? "Telemetry"
            : TitleText.Trim();
        sessionContentLoadingIndicator.IsVisible = isSessionContentLoading;
        sessionContentLoadingIndicator.IsRunning = isSessionContentLoading;
        // Visibility follows availability, but the button is enabled only when no analysis is
        // running. For example, with FPS available and an analysis running, the button stays
        // visible but disabled.
        ApplyTelemetryAnalysisButtonState(
            fpsTelemetryAnalysisButton,
            canToggleFpsTelemetryAnalysis,
            canToggleFpsTelemetryAnalysis && !isTelemetryAnalysisRunning,
            showFpsAnalysis,
            currentSession?.FpsTelemetryAnalysisActionDescription ?? "Analyze FPS drops");
        ApplyTelemetryAnalysisButtonState(
            memoryTelemetryAnalysisButton,
            canToggleMemoryTelemetryAnalysis,
            canToggleMemoryTelemetryAnalysis && !isTelemetryAnalysisRunning,
            showMemoryAnalysis,
            currentSession?.MemoryTelemetryAnalysisActionDescription ?? "Analyze memory spikes");

        // Only the chart's height is compared, but both the chart and its host get the new value,
        // so they stay the same size.
        if (metricsChart.HeightRequest != ChartHeight)
        {
            metricsChart.HeightRequest = ChartHeight;
            metricsChartHost.HeightRequest = ChartHeight;
        }

        // Chart state is compared with Equals, the collections below by reference, and the ids
        // ordinally. Each comparison decides whether a value is reassigned.
        if (!Equals(metricsChart.ChartState, chartState))
        {
            metricsChart.ChartState = chartState;
        }

        // The scope key is the session id, or empty when there is no session, so switching
        // sessions changes the key even when the ids on the chart are equal.
        if (!string.Equals(
            metricsChart.SelectionScopeKey,
            currentSession?.SessionId ?? string.Empty,
            StringComparison.Ordinal))
        {
            metricsChart.SelectionScopeKey = currentSession?.SessionId
                ?? string.Empty;
        }

        if (!Nullable.Equals(metricsChart.ProbeTimestampUtc, probeTimestampUtc))
        {
            metricsChart.ProbeTimestampUtc = probeTimestampUtc;
        }

        // Reference comparison means only a new collection instance is pushed. Items changed
        // inside the same instance are not reassigned here.
        if (!ReferenceEquals(metricsChart.Annotations, annotations))
        {
            metricsChart.Annotations = annotations;
        }

        if (!ReferenceEquals(metricsChart.LifecycleTransitions, lifecycleTransitions))
        {
            metricsChart.LifecycleTransitions = lifecycleTransitions;
        }

        if (!ReferenceEquals(metricsChart.Touches, touches))
        {
            metricsChart.Touches = touches;
        }

        if (!ReferenceEquals(metricsChart.VisualTreeSnapshots, visualTreeSnapshots))
        {
            metricsChart.VisualTreeSnapshots = visualTreeSnapshots;
        }

        if (!ReferenceEquals(metricsChart.ArtifactSnapshots, artifactSnapshots))
        {
            metricsChart.ArtifactSnapshots = artifactSnapshots;
        }

        if (!ReferenceEquals(metricsChart.VisibleChannelIds, visibleChannelIds))
        {
            metricsChart.VisibleChannelIds = visibleChannelIds;
        }

        if (!ReferenceEquals(
            metricsChart.TelemetryAnalysisEvents,
            telemetryAnalysisEvents))
        {
            metricsChart.TelemetryAnalysisEvents = telemetryAnalysisEvents;
        }

        // This flag is read directly from the session rather than from a local, with the same
        // false default.
        if (metricsChart.ShowAnnotations != (currentSession?.ShowMetricChartAnnotations ?? false))
        {
            metricsChart.ShowAnnotations = currentSession?.ShowMetricChartAnnotations ?? false;
        }

        if (metricsChart.ShowLifecycleTransitions != showLifecycleTransitions)
        {
            metricsChart.ShowLifecycleTransitions = showLifecycleTransitions;
        }

        if (metricsChart.ShowTouchInput != showTouchInput)
        {
            metricsChart.ShowTouchInput = showTouchInput;
        }

        if (metricsChart.ShowVisualTreeSnapshots != showVisualTreeSnapshots)
        {
            metricsChart.ShowVisualTreeSnapshots = showVisualTreeSnapshots;
        }

        if (metricsChart.ShowArtifactSnapshots != showArtifactSnapshots)
        {
            metricsChart.ShowArtifactSnapshots = showArtifactSnapshots;
        }

        // The selected ids default to an empty string, so for no session or no selection the chart
        // is set to empty, never null.
        if (!string.Equals(
            metricsChart.SelectedAnnotationId,
            selectedAnnotationId,
            StringComparison.Ordinal))
        {
            metricsChart.SelectedAnnotationId = selectedAnnotationId;
        }

        if (!string.Equals(
            metricsChart.SelectedVisualTreeSnapshotId,
            selectedVisualTreeSnapshotId,
            StringComparison.Ordinal))
        {
            metricsChart.SelectedVisualTreeSnapshotId = selectedVisualTreeSnapshotId;
        }

        if (!string.Equals(
            metricsChart.SelectedArtifactSnapshotId,
            selectedArtifactSnapshotId,
            StringComparison.Ordinal))
        {
            metricsChart.SelectedArtifactSnapshotId = selectedArtifactSnapshotId;
        }

        if (!string.Equals(
            metricsChart.SelectedTelemetryAnalysisEventId,
            selectedTelemetryAnalysisEventId,
            StringComparison.Ordinal))
        {
            metricsChart.SelectedTelemetryAnalysisEventId = selectedTelemetryAnalysisEventId;
        }

        // The legend items source is replaced only when the session exposes a different collection
        // instance. It becomes null when there is no session.
        if (!ReferenceEquals(
            BindableLayout.GetItemsSource(legendItemsHost),
            currentSession?.TelemetryLegendItems))
        {
            BindableLayout.SetItemsSource(
                legendItemsHost,
                currentSession?.TelemetryLegendItems);
        }

        // The controls row is shown if the legend or either analysis button is available. For
        // example, with no legend items and only memory analysis available, the row is still
        // visible.
        legendItemsHost.IsVisible = currentSession?.HasTelemetryLegendItems ?? false;
        telemetryControlsRow.IsVisible = legendItemsHost.IsVisible
            || canToggleFpsTelemetryAnalysis
            || canToggleMemoryTelemetryAnalysis;
    }

    /// <summary>
    /// Sets every visual property on each call, so a button's look depends only on the current
    /// arguments. Colours use dynamic resource keys, so they follow later resource changes.
    /// </summary>
    private static void ApplyTelemetryAnalysisButtonState(
        TextButtonView button,
        bool isAvailable,
        bool isEnabled,
        bool isSelected,
        string semanticDescription)
    {
        button.IsVisible = isAvailable;
        button.IsEnabled = isEnabled;
        button.SemanticDescription = semanticDescription;
        // The tooltip repeats the semantic description, so both show the session's action text or
        // the default label.
        ToolTipProperties.SetText(button, semanticDescription);
        button.TextFontFamily = "Outfit";
        // A selected analysis is shown in bold with the selection colours; otherwise it uses the
        // regular action colours.
        button.TextFontAttributes = isSelected ? FontAttributes.Bold : FontAttributes.None;
        button.SetDynamicResource(
            VisualElement.BackgroundColorProperty,
            isSelected ? "SelectionBackground" : "ActionBackground");
        button.SetDynamicResource(
            Border.StrokeProperty,
            isSelected ? "SelectionBorder" : "ActionBorder");
        button.SetDynamicResource(
            TextButtonView.TextColorProperty,
            isSelected ? "ActionInfoForeground" : "TextEnabled");
    }

    /// <summary>
    /// The tapped element's binding context must be a legend item view model. Taps on anything else
    /// are ignored.
    /// </summary>
    private void HandleLegendItemTapped(object? sender, TappedEventArgs e)
    {
        if (sender is BindableObject element
            && element.BindingContext is SessionTelemetryLegendItemViewModel legendItem)
        {
            LegendItemTapped?.Invoke(
                this,
                new SessionTelemetryLegendItemTappedEventArgs(legendItem));
        }
    }

    private void HandleMetricsChartProbeTimestampChanged(
        object? sender,
        DateTimeOffset? timestampUtc)
    {
        // The probe time goes back to the session rather than to an event. If the session then
        // raises PropertyChanged, ApplyState reads TimelineProbeUtc back and the Nullable.Equals
        // check skips an unchanged value.
        Session?.SetTimelineProbeTimestamp(timestampUtc);
    }

    private void HandleMetricsChartAnnotationSelectionRequested(
        object? sender,
        TimelineAnnotationSelectionRequestedEventArgs e)
    {
        // The chart's event arguments are forwarded unchanged, with this panel as the sender.
        AnnotationSelectionRequested?.Invoke(this, e);
    }

    private void HandleMetricsChartVisualTreeSnapshotSelectionRequested(
        object? sender,
        TimelineVisualTreeSnapshotSelectionRequestedEventArgs e)
    {
        VisualTreeSnapshotSelectionRequested?.Invoke(this, e);
    }

    private void HandleMetricsChartArtifactSnapshotSelectionRequested(
        object? sender,
        TimelineArtifactSnapshotSelectionRequestedEventArgs e)
    {
        ArtifactSnapshotSelectionRequested?.Invoke(this, e);
    }

    private void HandleMetricsChartTelemetryAnalysisSelectionRequested(
        object? sender,
        TelemetryAnalysisSelectionRequestedEventArgs e)
    {
        TelemetryAnalysisSelectionRequested?.Invoke(this, e);
    }

    private void HandleMetricsChartAnnotationRequested(
        object? sender,
        TimelineAnnotationRequestedEventArgs e)
    {
        AnnotationRequested?.Invoke(this, e);
    }

    private void HandleFpsTelemetryAnalysisClicked(object? sender, EventArgs e)
    {
        // Checked again at click time: a null session or a false flag drops the click without
        // raising the event.
        if (Session?.CanToggleFpsTelemetryAnalysis != true)
        {
            return;
        }

        // Handlers receive only the analysis kind and must look at the session themselves to
        // decide between starting and cancelling.
        TelemetryAnalysisToggleRequested?.Invoke(
            this,
            new TelemetryAnalysisToggleRequestedEventArgs(TelemetryAnalysisKind.FpsDrop));
    }

    private void HandleMemoryTelemetryAnalysisClicked(object? sender, EventArgs e)
    {
        // The same guard as the FPS button: no session or no permission to toggle means no event.
        if (Session?.CanToggleMemoryTelemetryAnalysis != true)
        {
            return;
        }

        TelemetryAnalysisToggleRequested?.Invoke(
            this,
            new TelemetryAnalysisToggleRequestedEventArgs(
                TelemetryAnalysisKind.MemorySpike));
    }
}
