/*
 * Draws a session timeline with SkiaSharp and turns pointer input into probe, marker, annotation
 * and range gestures. Each paint clears the surface, fills a rounded background, works out the
 * plot rectangle from the paddings and the visible time range, then draws back to front: lifecycle
 * sections, grid and labels, series, analysis events, lifecycle, snapshot and touch markers,
 * annotations, the annotation draft, the range selection and, last, the probe. Each handled touch
 * updates gesture state, reports a changed probe time through ProbeTimestampChanged and repaints.
 * Most bindable properties only repaint; SelectionScopeKey resets the interaction, and
 * ProbeTimestampUtc adopts an outside probe without reporting it back.
 */
using Melreto.Host.Rendering;
using Melreto.Infrastructure.IOC;
using Melreto.Studio.Theming;
using Melreto.Studio.ViewModels;
using SkiaSharp;
using SkiaSharp.Views.Maui;
using SkiaSharp.Views.Maui.Controls;

namespace Melreto.Studio.Controls;

/// <summary>
/// The session timeline: telemetry lines over time with the session's annotations, snapshots,
/// lifecycle changes, touches and analysis findings as markers. A press or drag moves the probe,
/// a right-drag requests an annotation, and with range selection enabled the handles pick a range.
/// </summary>
internal sealed partial class MetricsChartView
{
    private static readonly TimeSpan LiveFallbackVisibleWindow = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Fallback palette indexed by channel id modulo its five entries; for example, channel 7 takes
    /// index 2.
    /// </summary>
    private static readonly string[] DefaultSeriesColors = ["#FA441F", "#22C55E", "#EAB308", "#EF4444", "#A1A1AA"];
    private readonly TimeSpan minimumRangeSelectionDuration = TimeSpan.FromSeconds(1);
    /// <summary>
    /// Compared by reference when deciding whether to rebuild the prepared state, so a new list
    /// with the same ids still causes a rebuild.
    /// </summary>
    private IReadOnlyList<byte>? cachedVisibleChannelIds;

    public static readonly BindableProperty ChartStateProperty = CreateVisualProperty<HostMetricChartState?>(nameof(ChartState), null);
    public static readonly BindableProperty SelectionScopeKeyProperty = BindableProperty.Create(
        nameof(SelectionScopeKey), typeof(string), typeof(MetricsChartView), string.Empty, propertyChanged: OnSelectionScopeKeyChanged);
    public static readonly BindableProperty ProbeTimestampUtcProperty = BindableProperty.Create(
        nameof(ProbeTimestampUtc), typeof(DateTimeOffset?), typeof(MetricsChartView), null, propertyChanged: OnProbeTimestampUtcChanged);
    public static readonly BindableProperty AnnotationsProperty = CreateVisualProperty<IReadOnlyList<SessionAnnotation>>(nameof(Annotations), Array.Empty<SessionAnnotation>());
    public static readonly BindableProperty LifecycleTransitionsProperty = CreateVisualProperty<IReadOnlyList<SessionLifecycleTransition>>(nameof(LifecycleTransitions), Array.Empty<SessionLifecycleTransition>());
    public static readonly BindableProperty TouchesProperty = CreateVisualProperty<IReadOnlyList<SessionTouchInputRecord>>(nameof(Touches), Array.Empty<SessionTouchInputRecord>());
    public static readonly BindableProperty VisualTreeSnapshotsProperty = CreateVisualProperty<IReadOnlyList<SessionVisualTreeSnapshot>>(nameof(VisualTreeSnapshots), Array.Empty<SessionVisualTreeSnapshot>());
    public static readonly BindableProperty ArtifactSnapshotsProperty = CreateVisualProperty<IReadOnlyList<SessionArtifactSnapshot>>(nameof(ArtifactSnapshots), Array.Empty<SessionArtifactSnapshot>());
    public static readonly BindableProperty VisibleChannelIdsProperty = CreateVisualProperty<IReadOnlyList<byte>?>(nameof(VisibleChannelIds), null);
    public static readonly BindableProperty TelemetryAnalysisEventsProperty = CreateVisualProperty<IReadOnlyList<TelemetryAnalysisEventViewModel>>(nameof(TelemetryAnalysisEvents), Array.Empty<TelemetryAnalysisEventViewModel>());
    public static readonly BindableProperty ShowAnnotationsProperty = CreateVisualProperty(nameof(ShowAnnotations), false);
    public static readonly BindableProperty ShowLifecycleTransitionsProperty = CreateVisualProperty(nameof(ShowLifecycleTransitions), false);
    public static readonly BindableProperty ShowTouchInputProperty = CreateVisualProperty(nameof(ShowTouchInput), false);
    public static readonly BindableProperty ShowVisualTreeSnapshotsProperty = CreateVisualProperty(nameof(ShowVisualTreeSnapshots), false);
    public static readonly BindableProperty ShowArtifactSnapshotsProperty = CreateVisualProperty(nameof(ShowArtifactSnapshots), false);
    public static readonly BindableProperty SelectedAnnotationIdProperty = CreateVisualProperty(nameof(SelectedAnnotationId), string.Empty);
    public static readonly BindableProperty SelectedVisualTreeSnapshotIdProperty = CreateVisualProperty(nameof(SelectedVisualTreeSnapshotId), string.Empty);
    public static readonly BindableProperty SelectedArtifactSnapshotIdProperty = CreateVisualProperty(nameof(SelectedArtifactSnapshotId), string.Empty);
    public static readonly BindableProperty SelectedTelemetryAnalysisEventIdProperty = CreateVisualProperty(nameof(SelectedTelemetryAnalysisEventId), string.Empty);
    public static readonly BindableProperty IsRangeSelectionEnabledProperty = CreateVisualProperty(nameof(IsRangeSelectionEnabled), false);
    /// <summary>
    /// Two-way, so a finished range drag can write the new bounds back to the bound source.
    /// </summary>
    public static readonly BindableProperty HighlightedRangeStartUtcProperty = CreateVisualProperty<DateTimeOffset?>(nameof(HighlightedRangeStartUtc), null, BindingMode.TwoWay);
    public static readonly BindableProperty HighlightedRangeEndUtcProperty = CreateVisualProperty<DateTimeOffset?>(nameof(HighlightedRangeEndUtc), null, BindingMode.TwoWay);

    public MetricsChartView()
    {
        // Resolved through the process-wide Resolver, which must be initialised before the chart
        // is created; otherwise the constructor throws InvalidOperationException.
        themingService = Resolver.Resolve<IMutableThemingService>();
        // Without this, the canvas view does not deliver OnTouch.
        EnableTouchEvents = true;
        // Subscribed here; OnHandlerChanging removes the subscription when the handler goes away
        // and restores it when one is attached.
        themingService.ThemeApplied += HandleThemeApplied;
    }

    /// <summary>
    /// The probe time chosen on the chart; null when the probe was cleared.
    /// </summary>
    public event EventHandler<DateTimeOffset?>? ProbeTimestampChanged;

    public event EventHandler<TimelineAnnotationSelectionRequestedEventArgs>? AnnotationSelectionRequested;

    public event EventHandler<TimelineVisualTreeSnapshotSelectionRequestedEventArgs>? VisualTreeSnapshotSelectionRequested;

    public event EventHandler<TimelineArtifactSnapshotSelectionRequestedEventArgs>? ArtifactSnapshotSelectionRequested;

    public event EventHandler<TelemetryAnalysisSelectionRequestedEventArgs>? TelemetryAnalysisSelectionRequested;

    public event EventHandler<TimelineAnnotationRequestedEventArgs>? AnnotationRequested;

    public HostMetricChartState? ChartState { get => (HostMetricChartState?)GetValue(ChartStateProperty); set => SetValue(ChartStateProperty, value); }

    /// <summary>
    /// Names what the chart shows (the session id); a new key drops the probe and any gesture.
    /// </summary>
    public string SelectionScopeKey { get => (string)GetValue(SelectionScopeKeyProperty); set => SetValue(SelectionScopeKeyProperty, value); }

    public DateTimeOffset? ProbeTimestampUtc { get => (DateTimeOffset?)GetValue(ProbeTimestampUtcProperty); set => SetValue(ProbeTimestampUtcProperty, value); }

    public IReadOnlyList<SessionAnnotation> Annotations { get => (IReadOnlyList<SessionAnnotation>)GetValue(AnnotationsProperty); set => SetValue(AnnotationsProperty, value); }

    public IReadOnlyList<SessionLifecycleTransition> LifecycleTransitions { get => (IReadOnlyList<SessionLifecycleTransition>)GetValue(LifecycleTransitionsProperty); set => SetValue(LifecycleTransitionsProperty, value); }

    public IReadOnlyList<SessionTouchInputRecord> Touches { get => (IReadOnlyList<SessionTouchInputRecord>)GetValue(TouchesProperty); set => SetValue(TouchesProperty, value); }

    public IReadOnlyList<SessionVisualTreeSnapshot> VisualTreeSnapshots { get => (IReadOnlyList<SessionVisualTreeSnapshot>)GetValue(VisualTreeSnapshotsProperty); set => SetValue(VisualTreeSnapshotsProperty, value); }

    public IReadOnlyList<SessionArtifactSnapshot> ArtifactSnapshots { get => (IReadOnlyList<SessionArtifactSnapshot>)GetValue(ArtifactSnapshotsProperty); set => SetValue(ArtifactSnapshotsProperty, value); }

    /// <summary>
    /// The channels drawn; null draws them all.
    /// </summary>
    public IReadOnlyList<byte>? VisibleChannelIds { get => (IReadOnlyList<byte>?)GetValue(VisibleChannelIdsProperty); set => SetValue(VisibleChannelIdsProperty, value); }

    public IReadOnlyList<TelemetryAnalysisEventViewModel> TelemetryAnalysisEvents { get => (IReadOnlyList<TelemetryAnalysisEventViewModel>)GetValue(TelemetryAnalysisEventsProperty); set => SetValue(TelemetryAnalysisEventsProperty, value); }

    public bool ShowAnnotations { get => (bool)GetValue(ShowAnnotationsProperty); set => SetValue(ShowAnnotationsProperty, value); }

    public bool ShowLifecycleTransitions { get => (bool)GetValue(ShowLifecycleTransitionsProperty); set => SetValue(ShowLifecycleTransitionsProperty, value); }

    public bool ShowTouchInput { get => (bool)GetValue(ShowTouchInputProperty); set => SetValue(ShowTouchInputProperty, value); }

    public bool ShowVisualTreeSnapshots { get => (bool)GetValue(ShowVisualTreeSnapshotsProperty); set => SetValue(ShowVisualTreeSnapshotsProperty, value); }

    public bool ShowArtifactSnapshots { get => (bool)GetValue(ShowArtifactSnapshotsProperty); set => SetValue(ShowArtifactSnapshotsProperty, value); }

    public string SelectedAnnotationId { get => (string)GetValue(SelectedAnnotationIdProperty); set => SetValue(SelectedAnnotationIdProperty, value); }

    public string SelectedVisualTreeSnapshotId { get => (string)GetValue(SelectedVisualTreeSnapshotIdProperty); set => SetValue(SelectedVisualTreeSnapshotIdProperty, value); }

    public string SelectedArtifactSnapshotId { get => (string)GetValue(SelectedArtifactSnapshotIdProperty); set => SetValue(SelectedArtifactSnapshotIdProperty, value); }

    public string SelectedTelemetryAnalysisEventId { get => (string)GetValue(SelectedTelemetryAnalysisEventIdProperty); set => SetValue(SelectedTelemetryAnalysisEventIdProperty, value); }

    /// <summary>
    /// Shows the highlighted range with drag handles; dragging writes the range back.
    /// </summary>
    public bool IsRangeSelectionEnabled { get => (bool)GetValue(IsRangeSelectionEnabledProperty); set => SetValue(IsRangeSelectionEnabledProperty, value); }

    public DateTimeOffset? HighlightedRangeStartUtc { get => (DateTimeOffset?)GetValue(HighlightedRangeStartUtcProperty); set => SetValue(HighlightedRangeStartUtcProperty, value); }

    public DateTimeOffset? HighlightedRangeEndUtc { get => (DateTimeOffset?)GetValue(HighlightedRangeEndUtcProperty); set => SetValue(HighlightedRangeEndUtcProperty, value); }

    protected override void OnPaintSurface(SKPaintSurfaceEventArgs e)
    {
        base.OnPaintSurface(e);
        var canvas = e.Surface.Canvas;
        var theme = themingService.CurrentTheme;
        // Cleared to transparent so the area outside the rounded background shows whatever lies
        // behind the view.
        canvas.Clear(SKColors.Transparent);

        var surfaceBounds = ResolveSurfaceBounds(e.Info.Width, e.Info.Height);
        using (var backgroundPaint = new SKPaint { Style = SKPaintStyle.Fill, IsAntialias = true, Color = theme.ChartBackground.ToSkColor() })
        {
            canvas.DrawRoundRect(surfaceBounds, ChartCornerRadius, ChartCornerRadius, backgroundPaint);
        }

        var bounds = ResolvePlotBounds(surfaceBounds);
        // A plot one unit or less wide or high draws only the background.
        if (bounds.Width <= 1 || bounds.Height <= 1)
        {
            return;
        }

        var state = ChartState ?? HostMetricChartState.Empty;
        // With no metrics there is no prepared state; the grid then has no value labels, but
        // markers and the probe can still be drawn if a time range resolves.
        var preparedState = state.Metrics.Count > 0 ? GetPreparedState(state, bounds) : null;
        // With no visible range, nothing beyond the background is drawn.
        if (!TryResolveVisibleTimeRange(state, preparedState, out var visibleFromUtc, out var visibleToUtc))
        {
            return;
        }

        if (ShowLifecycleTransitions)
        {
            // Lifecycle sections are painted before the grid, so grid lines sit on top of them.
            DrawLifecycleBackgroundSections(canvas, bounds, theme, visibleFromUtc, visibleToUtc);
        }

        DrawGridAndAxes(canvas, bounds, theme, preparedState, visibleFromUtc, visibleToUtc);
        if (preparedState is not null)
        {
            DrawSeries(canvas, bounds, state, preparedState, visibleFromUtc, visibleToUtc);
        }

        DrawTelemetryAnalysisEvents(canvas, bounds, preparedState, theme, visibleFromUtc, visibleToUtc);
        if (ShowLifecycleTransitions)
        {
            DrawLifecycleTransitionMarkers(canvas, bounds, theme, visibleFromUtc, visibleToUtc);
        }

        if (ShowVisualTreeSnapshots)
        {
            DrawVisualTreeSnapshots(canvas, bounds, theme, visibleFromUtc, visibleToUtc);
        }

        if (ShowArtifactSnapshots)
        {
            DrawArtifactSnapshots(canvas, bounds, theme, visibleFromUtc, visibleToUtc);
        }

        if (ShowTouchInput)
        {
            DrawTouchInputMarkers(canvas, bounds, surfaceBounds, theme, visibleFromUtc, visibleToUtc);
        }

        DrawAnnotations(canvas, bounds, theme, visibleFromUtc, visibleToUtc);
        DrawAnnotationDraft(canvas, bounds, theme);
        // The range overlay is drawn after the annotations, so it dims everything outside the
        // range, while the probe, drawn after it, stays undimmed.
        if (IsRangeSelectionEnabled && TryResolveRangeSelectionGeometry(bounds, out var geometry))
        {
            DrawRangeSelection(canvas, bounds, theme, geometry);
        }

        DrawProbe(canvas, bounds, theme, visibleFromUtc, visibleToUtc);
    }

    protected override void OnTouch(SKTouchEventArgs e)
    {
        base.OnTouch(e);
        // Bounds are worked out with the same steps as in paint, so a pointer x lines up with what
        // was drawn.
        var bounds = ResolvePlotBounds(ResolveSurfaceBounds(CanvasSize.Width, CanvasSize.Height));
        var x = e.Location.X;
        switch (e.ActionType)
        {
            case SKTouchAction.Pressed:
                HandlePressed(e, bounds);
                break;
            case SKTouchAction.Moved:
                // When several gestures could apply, a range drag comes first, then a right-button
                // annotation draft, then a probe drag.
                if (IsRangeSelectionDragActive)
                {
                    UpdateRangeSelectionDrag(x, bounds);
                }
                else if (isSecondaryPointerPressed)
                {
                    UpdateAnnotationDraft(x, bounds);
                }
                else if (isPointerPressed)
                {
                    MoveProbe(x, bounds);
                }

                break;
            case SKTouchAction.Released:
                if (IsRangeSelectionDragActive)
                {
                    CompleteRangeSelectionDrag(x, bounds);
                }
                else if (isSecondaryPointerPressed)
                {
                    CompleteAnnotationDraft(x, bounds);
                }
                else if (isPointerPressed)
                {
                    // The release sets the final probe time, then probeX is dropped so later
                    // paints place the probe from its timestamp.
                    MoveProbe(x, bounds);
                    probeX = null;
                }

                // The primary-press flag is cleared on every release, whichever gesture ended.
                isPointerPressed = false;
                break;
            case SKTouchAction.Cancelled:
                // A cancel drops any drag, draft and pointer position but keeps the last probe
                // timestamp.
                CancelRangeSelectionDrag();
                CancelAnnotationDraft();
                isPointerPressed = false;
                probeX = null;
                break;
            default:
                // Other actions, such as hover or wheel, return unhandled and do not repaint.
                return;
        }

        e.Handled = true;
        // Runs after every handled action, so a probe change from a press, move or release is
        // reported once.
        EmitProbeTimestampIfChanged();
        InvalidateSurface();
    }

    private void HandlePressed(SKTouchEventArgs e, SKRect bounds)
    {
        var x = e.Location.X;
        var y = e.Location.Y;
        // A range-selection drag gets the first claim on a press, whatever the button.
        if (TryBeginRangeSelectionDrag(e, bounds))
        {
            return;
        }

        if (e.MouseButton == SKMouseButton.Right)
        {
            // The draft starts at the press point clamped into the plot.
            BeginAnnotationDraft(ClampToBounds(x, bounds), bounds);
            return;
        }

        // When markers overlap, analysis events win over snapshot markers and snapshot markers
        // over annotations; a hit ends the press without moving the probe.
        if (TrySelectTelemetryAnalysisEvent(x, y, bounds) || TrySelectSnapshotMarker(x, y, bounds) || TrySelectAnnotation(x, y, bounds))
        {
            return;
        }

        isPointerPressed = true;
        MoveProbe(x, bounds);
    }

    /// <summary>
    /// The drawn x is clamped to the plot, while the timestamp comes from the raw x, which
    /// MapToTimestamp clamps to the range ends; if no range resolves, only the line moves and the
    /// old timestamp stays.
    /// </summary>
    private void MoveProbe(float x, SKRect bounds)
    {
        probeX = ClampToBounds(x, bounds);
        if (TryMapToTimestamp(x, bounds, out var timestampUtc))
        {
            selectedProbeTimestampUtc = timestampUtc;
        }
    }

    private void EmitProbeTimestampIfChanged()
    {
        // Nullable.Equals treats two nulls as equal, so clearing an already clear probe raises
        // nothing.
        if (Nullable.Equals(lastEmittedProbeTimestampUtc, selectedProbeTimestampUtc))
        {
            return;
        }

        lastEmittedProbeTimestampUtc = selectedProbeTimestampUtc;
        ProbeTimestampChanged?.Invoke(this, selectedProbeTimestampUtc);
    }

    private HostMetricChartPreparedState GetPreparedState(HostMetricChartState state, SKRect bounds)
    {
        // Width in whole units, rounded up, and at least 1; a plot 300.4 wide gives 301, so
        // Prepare is asked for 301 × RenderSamplesPerPixel samples.
        var width = Math.Max(1, (int)MathF.Ceiling(bounds.Width));
        var visibleChannelIds = VisibleChannelIds;
        // The state is rebuilt only when the chart state instance, the channel list instance or
        // the whole-unit width changes, so repaints for probes and markers reuse it.
        if (cachedPreparedState is null
            || !ReferenceEquals(cachedChartState, state)
            || !ReferenceEquals(cachedVisibleChannelIds, visibleChannelIds)
            || cachedPreparedStateWidth != width)
        {
            cachedPreparedState = HostMetricChartPreparedState.Prepare(state, width * RenderSamplesPerPixel, visibleChannelIds, LiveFallbackVisibleWindow);
            cachedChartState = state;
            cachedVisibleChannelIds = visibleChannelIds;
            cachedPreparedStateWidth = width;
        }

        return cachedPreparedState;
    }

    /// <summary>
    /// Insets the canvas by SurfacePadding on each side; on a canvas narrower than twice the
    /// padding, right equals left and the width is zero instead of negative.
    /// </summary>
    private static SKRect ResolveSurfaceBounds(float width, float height) =>
        new(SurfacePadding, SurfacePadding, Math.Max(SurfacePadding, width - SurfacePadding), Math.Max(SurfacePadding, height - SurfacePadding));

    /// <summary>
    /// The same Max guard keeps the plot from turning inside out when the surface is smaller than
    /// the paddings.
    /// </summary>
    private static SKRect ResolvePlotBounds(SKRect surfaceBounds) => new(
        surfaceBounds.Left + LeftPadding,
        surfaceBounds.Top + TopPadding,
        Math.Max(surfaceBounds.Left + LeftPadding, surfaceBounds.Right - RightPadding),
        Math.Max(surfaceBounds.Top + TopPadding, surfaceBounds.Bottom - BottomPadding));

    private void DrawGridAndAxes(
        SKCanvas canvas,
        SKRect bounds,
        IColorSet theme,
        HostMetricChartPreparedState? preparedState,
        DateTimeOffset visibleFromUtc,
        DateTimeOffset visibleToUtc)
    {
        using var gridPaint = new SKPaint { Style = SKPaintStyle.Stroke, StrokeWidth = 1f, IsAntialias = true, Color = theme.ChartAxis.ToSkColor().WithAlpha(70) };
        using var textPaint = new SKPaint { IsAntialias = true, Color = theme.TextSecondary.ToSkColor() };
        using var font = new SKFont { Size = ChartTextSize };
        // FPS series get value labels on the left, and all other series get megabyte labels on the
        // right; either side is skipped when no such series is shown.
        var hasFps = preparedState?.Series.Any(series => series.IsFpsChannel) == true;
        var hasOther = preparedState?.Series.Any(series => !series.IsFpsChannel) == true;
        for (var line = 0; line <= GridLines; line++)
        {
            var ratio = line / (double)GridLines;
            var y = bounds.Bottom - (float)ratio * bounds.Height;
            canvas.DrawLine(bounds.Left, y, bounds.Right, y, gridPaint);
            if (hasFps)
            {
                var text = $"{preparedState!.MaxFpsDisplayValue * ratio:0}";
                // Right-aligned 8 units left of the plot; adding a third of the text size lowers
                // the baseline so the digits sit roughly centred on the line.
                canvas.DrawText(text, bounds.Left - 8f - font.MeasureText(text, textPaint), y + ChartTextSize / 3f, font, textPaint);
            }

            if (hasOther)
            {
                // Values are treated as bytes and shown as whole megabytes.
                canvas.DrawText($"{preparedState!.MaxMemoryDisplayValue * ratio / BytesPerMegabyte:0} MB", bounds.Right + 8f, y + ChartTextSize / 3f, font, textPaint);
            }
        }

        for (var tick = 0; tick <= GridLines; tick++)
        {
            // Evenly spaced ticks, both range ends included; multiplying before dividing keeps the
            // tick arithmetic in whole ticks without losing the fraction early.
            var timestampUtc = visibleFromUtc.AddTicks((visibleToUtc - visibleFromUtc).Ticks * tick / GridLines);
            var text = timestampUtc.ToLocalTime().ToString("HH:mm:ss");
            var width = font.MeasureText(text, textPaint);
            // Each time label is centred on its tick, then clamped so it runs at most half a side
            // padding past the plot.
            var x = ClampToRange(MapToX(timestampUtc, visibleFromUtc, visibleToUtc, bounds.Left, bounds.Right) - width / 2f, bounds.Left - LeftPadding / 2f, bounds.Right + RightPadding / 2f - width);
            canvas.DrawText(text, x, bounds.Bottom + ChartTextSize + 4f, font, textPaint);
        }
    }

    private static void DrawSeries(
        SKCanvas canvas,
        SKRect bounds,
        HostMetricChartState state,
        HostMetricChartPreparedState preparedState,
        DateTimeOffset visibleFromUtc,
        DateTimeOffset visibleToUtc)
    {
        using var linePaint = new SKPaint { Style = SKPaintStyle.Stroke, StrokeWidth = 2f, IsAntialias = true, StrokeJoin = SKStrokeJoin.Round };
        canvas.Save();
        // MapToX is not clamped, so samples outside the visible range are cut off by this clip
        // instead of drawing over the margins.
        canvas.ClipRect(bounds);
        foreach (var series in preparedState.Series)
        {
            // FPS series scale against the FPS maximum, and every other series against the memory
            // maximum.
            var maxDisplayValue = series.IsFpsChannel ? preparedState.MaxFpsDisplayValue : preparedState.MaxMemoryDisplayValue;
            using var path = new SKPath();
            foreach (var sample in series.VisibleSamples)
            {
                var point = new SKPoint(
                    MapToX(sample.CapturedAtUtc, visibleFromUtc, visibleToUtc, bounds.Left, bounds.Right),
                    MapToY(sample.Value, maxDisplayValue, bounds.Top, bounds.Bottom));
                if (path.IsEmpty)
                {
                    path.MoveTo(point);
                }
                else
                {
                    path.LineTo(point);
                }
            }

            linePaint.Color = ResolveSeriesColor(state.Channels, series.ChannelId);
            // A path holding only a MoveTo draws nothing, so a single sample becomes a 3-unit dot;
            // the style is set back to stroke for the next series.
            if (series.VisibleSamples.Length == 1)
            {
                linePaint.Style = SKPaintStyle.Fill;
                canvas.DrawCircle(path.LastPoint, 3f, linePaint);
                linePaint.Style = SKPaintStyle.Stroke;
                continue;
            }

            canvas.DrawPath(path, linePaint);
        }

        canvas.Restore();
    }

    /// <summary>
    /// The channel's own colour, else the legend's palette by channel id.
    /// </summary>
    private static SKColor ResolveSeriesColor(IReadOnlyDictionary<byte, SessionMetricChannel> channels, byte channelId) =>
        channels.TryGetValue(channelId, out var channel) && SKColor.TryParse(channel.ColorHex, out var color)
            ? color
            : SKColor.Parse(DefaultSeriesColors[channelId % DefaultSeriesColors.Length]);

    private void DrawVisualTreeSnapshots(
        SKCanvas canvas,
        SKRect bounds,
        IColorSet theme,
        DateTimeOffset visibleFromUtc,
        DateTimeOffset visibleToUtc)
    {
        using var guidePaint = new SKPaint { Style = SKPaintStyle.Stroke, StrokeWidth = 1.25f, IsAntialias = true, Color = theme.InfoForeground.ToSkColor().WithAlpha(110), PathEffect = SKPathEffect.CreateDash([3f, 6f], 0f) };
        using var markerPaint = new SKPaint { Style = SKPaintStyle.Fill, IsAntialias = true };
        using var outlinePaint = new SKPaint { Style = SKPaintStyle.Stroke, StrokeWidth = 1.5f, IsAntialias = true, Color = theme.PanelBackground.ToSkColor() };
        // A null list is treated as empty.
        foreach (var snapshot in VisualTreeSnapshots ?? [])
        {
            // Snapshots outside the visible range, ends included, are skipped;
            // BuildSnapshotMarkerHitTargets applies the same test, so only drawn markers can be
            // hit.
            if (snapshot.CapturedAtUtc < visibleFromUtc || snapshot.CapturedAtUtc > visibleToUtc)
            {
                continue;
            }

            var x = MapToX(snapshot.CapturedAtUtc, visibleFromUtc, visibleToUtc, bounds.Left, bounds.Right);
            // Ids are matched without regard to case, and the selected snapshot is drawn in the
            // accent colour.
            var isSelected = string.Equals(snapshot.SnapshotId, SelectedVisualTreeSnapshotId, StringComparison.OrdinalIgnoreCase);
            markerPaint.Color = isSelected ? theme.Accent.ToSkColor() : theme.InfoForeground.ToSkColor();
            canvas.DrawLine(x, bounds.Top, x, bounds.Bottom, guidePaint);
            canvas.DrawCircle(x, bounds.Top + VisualTreeSnapshotMarkerTopInset, VisualTreeSnapshotMarkerRadius, markerPaint);
            // The panel-coloured outline is drawn over the fill, which separates neighbouring
            // markers.
            canvas.DrawCircle(x, bounds.Top + VisualTreeSnapshotMarkerTopInset, VisualTreeSnapshotMarkerRadius, outlinePaint);
        }
    }

    /// <summary>
    /// Dims the chart outside the highlighted range and draws its handles.
    /// </summary>
    private void DrawRangeSelection(SKCanvas canvas, SKRect bounds, IColorSet theme, RangeSelectionGeometry geometry)
    {
        // Both sides outside the range are covered with the chart background at partial opacity.
        using var dimPaint = new SKPaint { Style = SKPaintStyle.Fill, Color = theme.ChartBackground.ToSkColor().WithAlpha(150) };
        canvas.DrawRect(new SKRect(bounds.Left, bounds.Top, geometry.RangeStartX, bounds.Bottom), dimPaint);
        canvas.DrawRect(new SKRect(geometry.RangeEndX, bounds.Top, bounds.Right, bounds.Bottom), dimPaint);
        DrawRangeSelectionHandles(canvas, bounds, theme, geometry.RangeStartX, geometry.RangeEndX);
    }

    private void DrawProbe(SKCanvas canvas, SKRect bounds, IColorSet theme, DateTimeOffset visibleFromUtc, DateTimeOffset visibleToUtc)
    {
        // The chart's own probe time wins over the bound ProbeTimestampUtc.
        var probeTimestampUtc = selectedProbeTimestampUtc ?? ProbeTimestampUtc;
        float x;
        // During a drag, the pointer x is used even when no timestamp could be mapped; otherwise
        // the probe is drawn only when its time lies inside the visible range.
        if (probeX is { } pointerX)
        {
            x = pointerX;
        }
        else if (probeTimestampUtc is { } timestampUtc && timestampUtc >= visibleFromUtc && timestampUtc <= visibleToUtc)
        {
            x = MapToX(timestampUtc, visibleFromUtc, visibleToUtc, bounds.Left, bounds.Right);
        }
        else
        {
            return;
        }

        using var probePaint = new SKPaint { Style = SKPaintStyle.Stroke, StrokeWidth = 1.5f, IsAntialias = true, Color = theme.ChartProbe.ToSkColor() };
        using var labelBackgroundPaint = new SKPaint { Style = SKPaintStyle.Fill, IsAntialias = true, Color = theme.ChartTooltipBackground.ToSkColor() };
        using var labelPaint = new SKPaint { IsAntialias = true, Color = theme.ChartProbe.ToSkColor() };
        using var font = new SKFont { Size = ChartTextSize * 0.8f };
        canvas.DrawLine(x, bounds.Top, x, bounds.Bottom, probePaint);
        // The label time is read back from x, so during a drag it shows the time under the
        // pointer, to the millisecond.
        var text = MapToTimestamp(x, bounds, visibleFromUtc, visibleToUtc).ToLocalTime().ToString("HH:mm:ss.fff");
        var width = font.MeasureText(text, labelPaint) + 12f;
        // The label is kept inside the plot horizontally and placed in the band above it.
        var left = ClampToRange(x - width / 2f, bounds.Left, bounds.Right - width);
        var labelRect = new SKRect(left, bounds.Top - TopPadding + 2f, left + width, bounds.Top - 2f);
        canvas.DrawRoundRect(labelRect, 5f, 5f, labelBackgroundPaint);
        canvas.DrawText(text, labelRect.Left + 6f, labelRect.MidY + font.Size / 3f, font, labelPaint);
    }

    /// <summary>
    /// Yields hit areas lazily, only for marker kinds that are shown and only for visible
    /// snapshots, using the same insets and radii as drawing.
    /// </summary>
    private IEnumerable<SnapshotMarkerHitTarget> BuildSnapshotMarkerHitTargets(SKRect bounds, DateTimeOffset visibleFromUtc, DateTimeOffset visibleToUtc)
    {
        if (ShowVisualTreeSnapshots)
        {
            foreach (var snapshot in VisualTreeSnapshots ?? [])
            {
                if (snapshot.CapturedAtUtc >= visibleFromUtc && snapshot.CapturedAtUtc <= visibleToUtc)
                {
                    yield return BuildSnapshotMarkerHitTarget(SnapshotTimelineMarkerKind.VisualTree, snapshot.SnapshotId, snapshot.CapturedAtUtc, bounds.Top + VisualTreeSnapshotMarkerTopInset, VisualTreeSnapshotMarkerRadius, bounds, visibleFromUtc, visibleToUtc);
                }
            }
        }

        if (ShowArtifactSnapshots)
        {
            foreach (var snapshot in ArtifactSnapshots ?? [])
            {
                if (snapshot.CapturedAtUtc >= visibleFromUtc && snapshot.CapturedAtUtc <= visibleToUtc)
                {
                    yield return BuildSnapshotMarkerHitTarget(SnapshotTimelineMarkerKind.Artifact, snapshot.SnapshotId, snapshot.CapturedAtUtc, bounds.Top + ArtifactSnapshotMarkerTopInset, ArtifactSnapshotMarkerRadius, bounds, visibleFromUtc, visibleToUtc);
                }
            }
        }
    }

    private static SnapshotMarkerHitTarget BuildSnapshotMarkerHitTarget(
        SnapshotTimelineMarkerKind kind,
        string snapshotId,
        DateTimeOffset capturedAtUtc,
        float y,
        float radius,
        SKRect bounds,
        DateTimeOffset visibleFromUtc,
        DateTimeOffset visibleToUtc)
    {
        var x = MapToX(capturedAtUtc, visibleFromUtc, visibleToUtc, bounds.Left, bounds.Right);
        // A square that reaches SnapshotMarkerHitPadding beyond the marker's radius on each side.
        var reach = radius + SnapshotMarkerHitPadding;
        return new SnapshotMarkerHitTarget(kind, snapshotId, new SKRect(x - reach, y - reach, x + reach, y + reach), capturedAtUtc);
    }

    /// <summary>
    /// Ascending by squared distance from the point to each hit box's centre, so the nearest target
    /// sorts first.
    /// </summary>
    private static int CompareSnapshotMarkerHitTargets(SnapshotMarkerHitTarget left, SnapshotMarkerHitTarget right, SKPoint point) =>
        DistanceSquaredToCenter(left.HitBounds, point).CompareTo(DistanceSquaredToCenter(right.HitBounds, point));

    private bool TryMapToTimestamp(float x, SKRect bounds, out DateTimeOffset timestampUtc)
    {
        timestampUtc = default;
        var state = ChartState ?? HostMetricChartState.Empty;
        // Works out the visible range the same way paint does, so a pointer maps against the
        // window that is on screen.
        var preparedState = state.Metrics.Count > 0 ? GetPreparedState(state, bounds) : null;
        if (!TryResolveVisibleTimeRange(state, preparedState, out var visibleFromUtc, out var visibleToUtc))
        {
            return false;
        }

        timestampUtc = MapToTimestamp(x, bounds, visibleFromUtc, visibleToUtc);
        return true;
    }

    private DateTimeOffset MapToTimestamp(float x, SKRect bounds, DateTimeOffset visibleFromUtc, DateTimeOffset visibleToUtc)
    {
        // The ratio is clamped to 0 through 1; with a plot from 100 to 300, x 250 gives 0.75 of
        // the span and x 50 gives the range start.
        var ratio = bounds.Width <= 0 ? 0d : Math.Clamp((x - bounds.Left) / bounds.Width, 0d, 1d);
        return visibleFromUtc.AddTicks((long)((visibleToUtc - visibleFromUtc).Ticks * ratio));
    }

    /// <summary>
    /// Not clamped: times outside the range map outside the plot.
    /// </summary>
    private static float MapToX(DateTimeOffset timestampUtc, DateTimeOffset visibleFromUtc, DateTimeOffset visibleToUtc, float left, float right)
    {
        var spanTicks = (visibleToUtc - visibleFromUtc).Ticks;
        // An empty or inverted range maps every time to the left edge; otherwise, for 10:00:00 to
        // 10:01:00 over 100 to 400, 10:00:30 maps to 250.
        return spanTicks <= 0
            ? left
            : left + (float)((timestampUtc - visibleFromUtc).Ticks / (double)spanTicks) * (right - left);
    }

    /// <summary>
    /// Zero at the bottom, the display maximum at the top; values beyond stay on the plot.
    /// </summary>
    private static float MapToY(double value, double maxDisplayValue, float top, float bottom)
    {
        // A non-positive maximum puts every value on the bottom line; with a maximum of 60, top 20
        // and bottom 220, a value of 30 maps to 120 and 90 is clamped to the top.
        var ratio = maxDisplayValue <= 0 ? 0d : Math.Clamp(value / maxDisplayValue, 0d, 1d);
        return bottom - (float)ratio * (bottom - top);
    }

    /// <summary>
    /// Returns the minimum when the range is inverted, where Math.Clamp would throw.
    /// </summary>
    private static float ClampToRange(float value, float minimum, float maximum) =>
        maximum < minimum ? minimum : Math.Clamp(value, minimum, maximum);

    private static DateTimeOffset ClampToTimeRange(DateTimeOffset value, DateTimeOffset minimum, DateTimeOffset maximum) =>
        value < minimum ? minimum : value > maximum ? maximum : value;

    private static float ClampToBounds(float x, SKRect bounds) => ClampToRange(x, bounds.Left, bounds.Right);

    private static float DistanceSquaredToCenter(SKRect rect, SKPoint point)
    {
        var dx = rect.MidX - point.X;
        var dy = rect.MidY - point.Y;
        // Squared distance keeps the same order as the true distance without a square root.
        return dx * dx + dy * dy;
    }

    /// <summary>
    /// Smooth at 50 FPS and above, strained from the critical threshold up, critical below it.
    /// </summary>
    private static SKColor GetFpsColor(long fps, IColorSet theme) => fps switch
    {
        >= 50 => theme.SuccessForegroundStrong.ToSkColor(),
        >= 30 => theme.WarningForegroundStrong.ToSkColor(),
        _ => theme.PerformanceCritical.ToSkColor(),
    };

    /// <summary>
    /// Colours are read from the current theme on each paint, so a repaint is enough.
    /// </summary>
    private void HandleThemeApplied(object? sender, ThemeAppliedEventArgs e) => InvalidateSurface();

    protected override void OnHandlerChanging(HandlerChangingEventArgs args)
    {
        // On detach the subscription is removed so the theming service's event stops referencing
        // the view.
        if (args.NewHandler is null)
        {
            themingService.ThemeApplied -= HandleThemeApplied;
        }
        else if (args.OldHandler is null)
        {
            // The constructor already subscribed, so removing first leaves exactly one
            // subscription on the first attach and restores one after a detach.
            themingService.ThemeApplied -= HandleThemeApplied;
            themingService.ThemeApplied += HandleThemeApplied;
        }

        base.OnHandlerChanging(args);
    }

    private static void OnSelectionScopeKeyChanged(BindableObject bindable, object? oldValue, object? newValue)
    {
        var chart = (MetricsChartView)bindable;
        // Resetting both probe fields together means the reset itself reports nothing; the next
        // probe chosen on the chart is reported.
        chart.selectedProbeTimestampUtc = null;
        chart.lastEmittedProbeTimestampUtc = null;
        chart.probeX = null;
        chart.isPointerPressed = false;
        chart.ClearAnnotationDraft();
        chart.CancelRangeSelectionDrag();
        chart.InvalidateSurface();
    }

    /// <summary>
    /// A probe set from outside becomes the chart's own, so it is not reported back.
    /// </summary>
    private static void OnProbeTimestampUtcChanged(BindableObject bindable, object? oldValue, object? newValue)
    {
        var chart = (MetricsChartView)bindable;
        // Both fields take the new value so EmitProbeTimestampIfChanged sees no difference; a null
        // clears the chart's probe.
        chart.selectedProbeTimestampUtc = (DateTimeOffset?)newValue;
        chart.lastEmittedProbeTimestampUtc = (DateTimeOffset?)newValue;
        chart.InvalidateSurface();
    }

    /// <summary>
    /// One-way by default, and every change just repaints.
    /// </summary>
    private static BindableProperty CreateVisualProperty<T>(string name, T defaultValue, BindingMode bindingMode = BindingMode.OneWay) =>
        BindableProperty.Create(name, typeof(T), typeof(MetricsChartView), defaultValue, bindingMode, propertyChanged: (bindable, _, _) => ((MetricsChartView)bindable).InvalidateSurface());
}
