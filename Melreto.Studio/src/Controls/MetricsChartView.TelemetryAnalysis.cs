/*
 * Draws telemetry analysis events as rounded boxes with a focus dot over the metric chart, draws
 * touch input markers on a baseline below it, and turns taps on an analysis box into a selection
 * request. Both drawing and hit testing pass each event through
 * TryBuildTelemetryAnalysisMarkerLayout, so a tap region is the drawn box plus padding. That
 * layout finds the prepared series for the event's channel, binary-searches its visible samples
 * for the event's time span, picks a focus sample, and maps sample times and values into the chart
 * bounds. The binary searches expect each series' samples to be sorted ascending by CapturedAtUtc.
 */
using System.Collections.Generic;
using System.Linq;
using SkiaSharp;
using SkiaSharp.Views.Maui;
using SkiaSharp.Views.Maui.Controls;
using Melreto.Studio.Theming;
using Melreto.Studio.Utilities;
using Melreto.Studio.ViewModels;
using Melreto.Host.Rendering;

namespace Melreto.Studio.Controls;

internal sealed partial class MetricsChartView : SKCanvasView
{
    /// <summary>
    /// Draws each analysis event that overlaps the visible time range. The four paints are created
    /// once and recoloured for each event. An event is skipped when no layout can be built for it,
    /// for example when its channel has no prepared series or that series has no visible samples.
    /// </summary>
    private void DrawTelemetryAnalysisEvents(
        SKCanvas canvas,
        SKRect bounds,
        HostMetricChartPreparedState? preparedState,
        IColorSet theme,
        System.DateTimeOffset visibleFromUtc,
        System.DateTimeOffset visibleToUtc)
    {
        // A null event list is treated as empty. Without prepared series there are no samples to
        // anchor a box to, so nothing is drawn.
        var analysisEvents = TelemetryAnalysisEvents ?? [];
        if (analysisEvents.Count == 0 || preparedState is null || preparedState.Series.Count == 0)
        {
            return;
        }

        using var fillPaint = new SKPaint
        {
            Style = SKPaintStyle.Fill,
            IsAntialias = true,
        };
        using var strokePaint = new SKPaint
        {
            Style = SKPaintStyle.Stroke,
            StrokeWidth = 1.25f,
            IsAntialias = true,
        };
        using var markerPaint = new SKPaint
        {
            Style = SKPaintStyle.Fill,
            IsAntialias = true,
        };
        // A disk of radius 6 in the chart background colour at alpha 220 is drawn under the
        // smaller focus dot, so the dot stands apart from the series line beneath it.
        using var focusHaloPaint = new SKPaint
        {
            Style = SKPaintStyle.Fill,
            IsAntialias = true,
            Color = theme.ChartBackground.ToSkColor().WithAlpha(220),
        };

        // OrderBy on a bool sorts false before true, so the selected event is drawn last and ends
        // up on top. The other events follow StartUtc order, so a later event paints over an
        // earlier one it overlaps.
        foreach (var analysisEvent in analysisEvents
                     .Where(candidate => TelemetryAnalysisOverlaps(candidate, visibleFromUtc, visibleToUtc))
                     .OrderBy(candidate => string.Equals(candidate.EventId, SelectedTelemetryAnalysisEventId, System.StringComparison.Ordinal))
                     .ThenBy(candidate => candidate.StartUtc))
        {
            if (!TryBuildTelemetryAnalysisMarkerLayout(
                    analysisEvent,
                    preparedState,
                    bounds,
                    visibleFromUtc,
                    visibleToUtc,
                    out var layout))
            {
                continue;
            }

            var isSelected = string.Equals(
                analysisEvent.EventId,
                SelectedTelemetryAnalysisEventId,
                System.StringComparison.Ordinal);
            var markerColor = ResolveTelemetryAnalysisColor(analysisEvent, theme);
            // A selected event gets fill alpha 64 of 255 and the others 34. The selected box is
            // more opaque but still lets the line show through.
            fillPaint.Color = markerColor.WithAlpha(isSelected ? (byte)64 : (byte)34);
            strokePaint.Color = isSelected
                ? theme.AccentLight.ToSkColor()
                : markerColor.WithAlpha(235);
            strokePaint.StrokeWidth = isSelected ? 2.5f : 1.75f;
            markerPaint.Color = isSelected
                ? theme.AccentLight.ToSkColor()
                : markerColor;

            // The fill goes down before the stroke, so the outline stays visible over the tinted
            // area.
            canvas.DrawRoundRect(layout.Bounds, TelemetryAnalysisCornerRadius, TelemetryAnalysisCornerRadius, fillPaint);
            canvas.DrawRoundRect(layout.Bounds, TelemetryAnalysisCornerRadius, TelemetryAnalysisCornerRadius, strokePaint);
            canvas.DrawCircle(layout.FocusPoint.X, layout.FocusPoint.Y, 6f, focusHaloPaint);
            canvas.DrawCircle(layout.FocusPoint.X, layout.FocusPoint.Y, TelemetryAnalysisFocusRadius, markerPaint);
        }
    }

    /// <summary>
    /// Returns false when the point hits no box, which leaves the caller free to handle the tap
    /// another way. On a hit, the probe is pinned to the event's FocusUtc and probeX is cleared, so
    /// only the timestamp is left set. Then the selection request is raised with the event id.
    /// </summary>
    private bool TrySelectTelemetryAnalysisEvent(float x, float y, SKRect bounds)
    {
        if (!TryResolveTelemetryAnalysisHitTarget(x, y, bounds, out var hitTarget))
        {
            return false;
        }

        selectedProbeTimestampUtc = hitTarget.FocusUtc;
        probeX = null;
        TelemetryAnalysisSelectionRequested?.Invoke(
            this,
            new TelemetryAnalysisSelectionRequestedEventArgs(hitTarget.EventId));
        return true;
    }

    /// <summary>
    /// Rebuilds the prepared state and visible range from ChartState instead of taking them as
    /// parameters. Returns false when no range resolves or no inflated box contains the point.
    /// </summary>
    private bool TryResolveTelemetryAnalysisHitTarget(
        float x,
        float y,
        SKRect bounds,
        out TelemetryAnalysisHitTarget hitTarget)
    {
        hitTarget = default;

        // A null ChartState falls back to HostMetricChartState.Empty. With no metrics,
        // preparedState stays null and the outcome depends on TryResolveVisibleTimeRange.
        var state = ChartState ?? HostMetricChartState.Empty;
        var preparedState = state.Metrics.Count > 0
            ? GetPreparedState(state, bounds)
            : null;
        if (!TryResolveVisibleTimeRange(state, preparedState, out var visibleFromUtc, out var visibleToUtc))
        {
            return false;
        }

        var point = new SKPoint(x, y);
        TelemetryAnalysisHitTarget? matchedHitTarget = null;
        foreach (var candidateHitTarget in BuildTelemetryAnalysisHitTargets(bounds, visibleFromUtc, visibleToUtc))
        {
            if (!candidateHitTarget.HitBounds.Contains(point))
            {
                continue;
            }

            // A candidate replaces the current match only when the comparison is negative. On an
            // exact tie, the target yielded first is kept.
            if (!matchedHitTarget.HasValue ||
                CompareTelemetryAnalysisHitTargets(candidateHitTarget, matchedHitTarget.Value, point) < 0)
            {
                matchedHitTarget = candidateHitTarget;
            }
        }

        if (!matchedHitTarget.HasValue)
        {
            return false;
        }

        hitTarget = matchedHitTarget.Value;

        return true;
    }

    /// <summary>
    /// A lazy iterator, so the layouts are computed only while the caller enumerates it. Targets
    /// come out in the order of TelemetryAnalysisEvents, not in drawing order.
    /// CompareTelemetryAnalysisHitTargets is what resolves overlaps.
    /// </summary>
    private IEnumerable<TelemetryAnalysisHitTarget> BuildTelemetryAnalysisHitTargets(
        SKRect bounds,
        System.DateTimeOffset visibleFromUtc,
        System.DateTimeOffset visibleToUtc)
    {
        var state = ChartState ?? HostMetricChartState.Empty;
        var preparedState = state.Metrics.Count > 0
            ? GetPreparedState(state, bounds)
            : null;
        if (preparedState is null || preparedState.Series.Count == 0)
        {
            yield break;
        }

        var visibleAnalysisEvents = (TelemetryAnalysisEvents ?? [])
            .Where(analysisEvent => TelemetryAnalysisOverlaps(analysisEvent, visibleFromUtc, visibleToUtc));
        foreach (var analysisEvent in visibleAnalysisEvents)
        {
            if (!TryBuildTelemetryAnalysisMarkerLayout(
                    analysisEvent,
                    preparedState,
                    bounds,
                    visibleFromUtc,
                    visibleToUtc,
                    out var layout))
            {
                continue;
            }

            var hitBounds = layout.Bounds;
            // Inflate grows every side by the padding. A box 40 wide with a padding of 4 becomes
            // 48 wide, which makes small boxes easier to hit.
            hitBounds.Inflate(TelemetryAnalysisHitPadding, TelemetryAnalysisHitPadding);
            yield return new TelemetryAnalysisHitTarget(
                analysisEvent.EventId,
                hitBounds,
                analysisEvent.FocusUtc,
                string.Equals(analysisEvent.EventId, SelectedTelemetryAnalysisEventId, System.StringComparison.Ordinal));
        }
    }

    /// <summary>
    /// Picks the first prepared series whose ChannelId matches the event. The event span is clamped
    /// to the visible range and the samples inside it are gathered. The focus sample is the window
    /// sample closest to FocusUtc. When the window is empty, it is the visible sample nearest to
    /// the clamped FocusUtc. The box and the dot are then mapped against the same value scale.
    /// </summary>
    private static bool TryBuildTelemetryAnalysisMarkerLayout(
        TelemetryAnalysisEventViewModel analysisEvent,
        HostMetricChartPreparedState preparedState,
        SKRect bounds,
        System.DateTimeOffset visibleFromUtc,
        System.DateTimeOffset visibleToUtc,
        out TelemetryAnalysisMarkerLayout layout)
    {
        layout = default;
        var preparedSeries = preparedState.Series.FirstOrDefault(candidate =>
            candidate.ChannelId == analysisEvent.ChannelId);
        if (preparedSeries is null || preparedSeries.VisibleSamples.Length == 0)
        {
            return false;
        }

        var visibleStartUtc = ClampToTimeRange(analysisEvent.StartUtc, visibleFromUtc, visibleToUtc);
        var visibleEndUtc = ClampToTimeRange(analysisEvent.EndUtc, visibleFromUtc, visibleToUtc);
        // Swapping keeps start ≤ end when EndUtc precedes StartUtc. The window search would
        // otherwise return an empty window.
        if (visibleEndUtc < visibleStartUtc)
        {
            (visibleStartUtc, visibleEndUtc) = (visibleEndUtc, visibleStartUtc);
        }

        var sampleWindow = ResolveTelemetryAnalysisSampleWindow(preparedSeries.VisibleSamples, visibleStartUtc, visibleEndUtc);
        var focusSample = ResolveTelemetryAnalysisFocusSample(sampleWindow, analysisEvent)
            ?? ResolveNearestTelemetryAnalysisSample(
                preparedSeries.VisibleSamples,
                ClampToTimeRange(analysisEvent.FocusUtc, visibleFromUtc, visibleToUtc));
        if (focusSample is null && sampleWindow.Count == 0)
        {
            return false;
        }

        var focusSampleResolved = focusSample ?? sampleWindow.FirstSample!;
        // When no sample falls inside the span, for example a short event between two samples, the
        // box is sized from a single-sample window built from the focus sample.
        var markerSampleWindow = sampleWindow.Count == 0
            ? TelemetryAnalysisSampleWindow.Single(preparedSeries.VisibleSamples, focusSampleResolved)
            : sampleWindow;
        // FPS channels map against MaxFpsDisplayValue and all others against
        // MaxMemoryDisplayValue. The box and the dot then use the same scale as their channel.
        var maxDisplayValue = preparedSeries.IsFpsChannel
            ? preparedState.MaxFpsDisplayValue
            : preparedState.MaxMemoryDisplayValue;
        var markerBounds = BuildTelemetryAnalysisBoxBounds(
            analysisEvent,
            markerSampleWindow,
            focusSampleResolved,
            maxDisplayValue,
            bounds,
            visibleFromUtc,
            visibleToUtc);
        var focusPoint = BuildTelemetryAnalysisFocusPoint(
            focusSampleResolved,
            maxDisplayValue,
            bounds,
            visibleFromUtc,
            visibleToUtc);

        layout = new TelemetryAnalysisMarkerLayout(markerBounds, focusPoint);
        return true;
    }

    /// <summary>
    /// Finds the inclusive index range of samples whose times lie in [startUtc, endUtc] and records
    /// the minimum and maximum values in that range. For samples at 0, 10, 20 and 30 with start 5
    /// and end 25, startIndex is 1 and endIndex is 2, giving Count 2.
    /// </summary>
    private static TelemetryAnalysisSampleWindow ResolveTelemetryAnalysisSampleWindow(
        IReadOnlyList<SessionMetricSample> samples,
        System.DateTimeOffset startUtc,
        System.DateTimeOffset endUtc)
    {
        if (samples.Count == 0)
        {
            return TelemetryAnalysisSampleWindow.Empty;
        }

        var startIndex = ResolveFirstSampleIndexAtOrAfter(samples, startUtc);
        // startIndex equals Count when every sample is earlier than startUtc. If the first sample
        // at or after the start is already past endUtc, the span falls in a gap between samples.
        if (startIndex >= samples.Count || samples[startIndex].CapturedAtUtc > endUtc)
        {
            return TelemetryAnalysisSampleWindow.Empty;
        }

        var endIndex = ResolveLastSampleIndexAtOrBefore(samples, endUtc);
        if (endIndex < startIndex)
        {
            return TelemetryAnalysisSampleWindow.Empty;
        }

        SessionMetricSample? firstSample = null;
        // These sentinels never survive, because the loop runs at least once, over startIndex
        // itself.
        var minimumValue = long.MaxValue;
        var maximumValue = long.MinValue;
        for (var index = startIndex; index <= endIndex; index++)
        {
            var sample = samples[index];
            firstSample ??= sample;
            minimumValue = System.Math.Min(minimumValue, sample.Value);
            maximumValue = System.Math.Max(maximumValue, sample.Value);
        }

        return new TelemetryAnalysisSampleWindow(
            samples,
            startIndex,
            endIndex,
            endIndex - startIndex + 1,
            firstSample,
            minimumValue,
            maximumValue);
    }

    /// <summary>
    /// Scans the window linearly for the sample closest in time to FocusUtc. The comparison is
    /// strict, so on a tie the earlier sample wins. With FocusUtc 15 and samples at 10 and 20, the
    /// sample at 10 is chosen.
    /// </summary>
    private static SessionMetricSample? ResolveTelemetryAnalysisFocusSample(
        TelemetryAnalysisSampleWindow sampleWindow,
        TelemetryAnalysisEventViewModel analysisEvent)
    {
        if (sampleWindow.Count == 0)
        {
            return null;
        }

        SessionMetricSample? closestSample = null;
        var smallestDelta = System.TimeSpan.MaxValue;
        for (var index = sampleWindow.StartIndex; index <= sampleWindow.EndIndex; index++)
        {
            var sample = sampleWindow.Samples[index];
            var delta = (sample.CapturedAtUtc - analysisEvent.FocusUtc).Duration();
            if (closestSample is null || delta < smallestDelta)
            {
                closestSample = sample;
                smallestDelta = delta;
            }
        }

        return closestSample;
    }

    /// <summary>
    /// Uses the lower-bound search and then compares the two neighbours. Index 0 means the
    /// timestamp is at or before the first sample. Index Count means it is after the last sample.
    /// Ties go to the earlier sample: for samples at 10 and 20 and timestamp 15, the index is 1,
    /// both deltas are 5, and the sample at 10 is returned.
    /// </summary>
    private static SessionMetricSample? ResolveNearestTelemetryAnalysisSample(
        IReadOnlyList<SessionMetricSample> samples,
        System.DateTimeOffset timestampUtc)
    {
        if (samples.Count == 0)
        {
            return null;
        }

        var sampleIndex = ResolveFirstSampleIndexAtOrAfter(samples, timestampUtc);
        if (sampleIndex <= 0)
        {
            return samples[0];
        }

        if (sampleIndex >= samples.Count)
        {
            return samples[^1];
        }

        var previousSample = samples[sampleIndex - 1];
        var nextSample = samples[sampleIndex];
        var previousDelta = timestampUtc - previousSample.CapturedAtUtc;
        var nextDelta = nextSample.CapturedAtUtc - timestampUtc;
        return previousDelta <= nextDelta
            ? previousSample
            : nextSample;
    }

    /// <summary>
    /// The horizontal extent comes from the unclamped StartUtc and EndUtc plus padding. It is
    /// widened to the minimum width but never beyond the plot width. The vertical extent comes from
    /// the window's value range in the same way. When the minimum size widens the box, it is
    /// centred on the focus sample instead. For example, with start and end mapping to 100 and 104,
    /// a padding of 4 and a minimum width of 24, the box is 24 wide and starts at focusX − 12.
    /// </summary>
    private static SKRect BuildTelemetryAnalysisBoxBounds(
        TelemetryAnalysisEventViewModel analysisEvent,
        TelemetryAnalysisSampleWindow sampleWindow,
        SessionMetricSample focusSample,
        double maxDisplayValue,
        SKRect bounds,
        System.DateTimeOffset visibleFromUtc,
        System.DateTimeOffset visibleToUtc)
    {
        var startX = MapToX(
            analysisEvent.StartUtc,
            visibleFromUtc,
            visibleToUtc,
            bounds.Left,
            bounds.Right);
        var endX = MapToX(
            analysisEvent.EndUtc,
            visibleFromUtc,
            visibleToUtc,
            bounds.Left,
            bounds.Right);
        var focusX = MapToX(
            focusSample.CapturedAtUtc,
            visibleFromUtc,
            visibleToUtc,
            bounds.Left,
            bounds.Right);
        var left = System.Math.Min(startX, endX) - TelemetryAnalysisBoxHorizontalPadding;
        var right = System.Math.Max(startX, endX) + TelemetryAnalysisBoxHorizontalPadding;
        var width = System.Math.Min(bounds.Width, System.Math.Max(TelemetryAnalysisMinimumWidth, right - left));
        // The upper limit is at least bounds.Left, so it never falls below the lower one, which
        // Math.Clamp would reject with an exception. The clamp keeps the box fully inside the plot
        // even when the event extends past the visible range.
        var x = System.Math.Clamp(
            width > right - left ? focusX - (width / 2f) : left,
            bounds.Left,
            System.Math.Max(bounds.Left, bounds.Right - width));

        var maxValueY = MapToY(
            sampleWindow.MaximumValue,
            maxDisplayValue,
            bounds.Top,
            bounds.Bottom);
        var minValueY = MapToY(
            sampleWindow.MinimumValue,
            maxDisplayValue,
            bounds.Top,
            bounds.Bottom);
        var focusY = MapToY(focusSample.Value, maxDisplayValue, bounds.Top, bounds.Bottom);
        // Min and Max make the box correct whichever way MapToY orders larger values on screen.
        var top = System.Math.Min(maxValueY, minValueY) - TelemetryAnalysisBoxVerticalPadding;
        var bottom = System.Math.Max(maxValueY, minValueY) + TelemetryAnalysisBoxVerticalPadding;
        var height = System.Math.Min(bounds.Height, System.Math.Max(TelemetryAnalysisMinimumHeight, bottom - top));
        var y = System.Math.Clamp(
            height > bottom - top ? focusY - (height / 2f) : top,
            bounds.Top,
            System.Math.Max(bounds.Top, bounds.Bottom - height));

        return new SKRect(x, y, x + width, y + height);
    }

    /// <summary>
    /// Uses the same mappings as the box, so the dot sits on the focus sample's plotted position
    /// inside the box.
    /// </summary>
    private static SKPoint BuildTelemetryAnalysisFocusPoint(
        SessionMetricSample focusSample,
        double maxDisplayValue,
        SKRect bounds,
        System.DateTimeOffset visibleFromUtc,
        System.DateTimeOffset visibleToUtc)
    {
        return new SKPoint(
            MapToX(
                focusSample.CapturedAtUtc,
                visibleFromUtc,
                visibleToUtc,
                bounds.Left,
                bounds.Right),
            MapToY(
                focusSample.Value,
                maxDisplayValue,
                bounds.Top,
                bounds.Bottom));
    }

    /// <summary>
    /// Lower-bound search: returns the first index whose time is ≥ timestampUtc, or Count when none
    /// is. For times 0, 10 and 20, searching 10 gives 1 and searching 25 gives 3.
    /// </summary>
    private static int ResolveFirstSampleIndexAtOrAfter(
        IReadOnlyList<SessionMetricSample> samples,
        System.DateTimeOffset timestampUtc)
    {
        var lowerBound = 0;
        var upperBound = samples.Count - 1;
        while (lowerBound <= upperBound)
        {
            // Taking half the difference avoids overflowing lowerBound + upperBound.
            var middle = lowerBound + ((upperBound - lowerBound) / 2);
            if (samples[middle].CapturedAtUtc < timestampUtc)
            {
                lowerBound = middle + 1;
            }
            else
            {
                upperBound = middle - 1;
            }
        }

        return lowerBound;
    }

    /// <summary>
    /// Returns the last index whose time is ≤ timestampUtc, or −1 when every sample is later. For
    /// times 0, 10 and 20, searching 10 gives 1 and searching −5 gives −1.
    /// </summary>
    private static int ResolveLastSampleIndexAtOrBefore(
        IReadOnlyList<SessionMetricSample> samples,
        System.DateTimeOffset timestampUtc)
    {
        var lowerBound = 0;
        var upperBound = samples.Count - 1;
        while (lowerBound <= upperBound)
        {
            var middle = lowerBound + ((upperBound - lowerBound) / 2);
            if (samples[middle].CapturedAtUtc <= timestampUtc)
            {
                lowerBound = middle + 1;
            }
            else
            {
                upperBound = middle - 1;
            }
        }

        return upperBound;
    }

    /// <summary>
    /// Both ends are inclusive, so an event that only touches an edge of the visible range still
    /// counts as visible.
    /// </summary>
    private static bool TelemetryAnalysisOverlaps(
        TelemetryAnalysisEventViewModel analysisEvent,
        System.DateTimeOffset visibleFromUtc,
        System.DateTimeOffset visibleToUtc)
    {
        return analysisEvent.StartUtc <= visibleToUtc &&
               analysisEvent.EndUtc >= visibleFromUtc;
    }

    /// <summary>
    /// FpsDrop events are coloured by their frame rate. Every other kind uses the strong warning
    /// colour.
    /// </summary>
    private static SKColor ResolveTelemetryAnalysisColor(
        TelemetryAnalysisEventViewModel analysisEvent,
        IColorSet theme)
    {
        return analysisEvent.Kind == TelemetryAnalysisKind.FpsDrop
            ? GetFpsColorForAnalysis(analysisEvent, theme)
            : theme.WarningForegroundStrong.ToSkColor();
    }

    /// <summary>
    /// Takes the first space-separated token of MetricDisplay as a whole number, so "42 fps" yields
    /// 42. A token that long.TryParse rejects, such as "42.5", or an empty display, falls back to
    /// PerformanceCritical.
    /// </summary>
    private static SKColor GetFpsColorForAnalysis(
        TelemetryAnalysisEventViewModel analysisEvent,
        IColorSet theme)
    {
        var valueText = analysisEvent.MetricDisplay.Split(' ', System.StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? string.Empty;
        return long.TryParse(valueText, out var fpsValue)
            ? GetFpsColor(fpsValue, theme)
            : theme.PerformanceCritical.ToSkColor();
    }

    /// <summary>
    /// A negative result means left is preferred. A selected target beats an unselected one.
    /// Otherwise the target whose centre is closer to the point wins, compared by squared distance.
    /// </summary>
    private static int CompareTelemetryAnalysisHitTargets(
        TelemetryAnalysisHitTarget left,
        TelemetryAnalysisHitTarget right,
        SKPoint point)
    {
        if (left.IsSelected != right.IsSelected)
        {
            return left.IsSelected ? -1 : 1;
        }

        var leftDistance = DistanceSquaredToCenter(left.HitBounds, point);
        var rightDistance = DistanceSquaredToCenter(right.HitBounds, point);
        return leftDistance.CompareTo(rightDistance);
    }

    /// <summary>
    /// Draws a faint baseline at markerY and one marker per touch inside the visible range. Each
    /// marker is a dashed stem up toward the chart, a filled and stroked circle, and an X for end
    /// actions. Down actions use the tooltip background fill and the rest use the probe colour.
    /// Sorting by time, then PointerIndex, then Id fixes which of several markers at one x ends on
    /// top.
    /// </summary>
    private void DrawTouchInputMarkers(
        SKCanvas canvas,
        SKRect bounds,
        SKRect surfaceBounds,
        IColorSet theme,
        System.DateTimeOffset visibleFromUtc,
        System.DateTimeOffset visibleToUtc)
    {
        var touches = Touches ?? [];
        if (touches.Count == 0)
        {
            return;
        }

        using var markerPaint = new SKPaint
        {
            Style = SKPaintStyle.Fill,
            IsAntialias = true,
        };
        using var strokePaint = new SKPaint
        {
            Style = SKPaintStyle.Stroke,
            StrokeWidth = 1.4f,
            IsAntialias = true,
        };
        using var axisPaint = new SKPaint
        {
            Style = SKPaintStyle.Stroke,
            StrokeWidth = 1f,
            IsAntialias = true,
            Color = theme.ChartAxis.ToSkColor().WithAlpha(80)
        };
        using var probePaint = new SKPaint
        {
            Style = SKPaintStyle.Stroke,
            StrokeWidth = 1f,
            IsAntialias = true,
            Color = theme.ChartProbe.ToSkColor().WithAlpha(80),
            PathEffect = SKPathEffect.CreateDash([2.5f, 5f], 0f),
        };

        var markerY = ResolveTouchInputMarkerY(bounds, surfaceBounds);
        canvas.DrawLine(bounds.Left, markerY, bounds.Right, markerY, axisPaint);

        var visibleTouches = touches
            .Where(touch => touch.CapturedAtUtc >= visibleFromUtc && touch.CapturedAtUtc <= visibleToUtc)
            .OrderBy(touch => touch.CapturedAtUtc)
            .ThenBy(touch => touch.PointerIndex)
            .ThenBy(touch => touch.Id, System.StringComparer.Ordinal);
        foreach (var touch in visibleTouches)
        {
            var x = MapToX(touch.CapturedAtUtc, visibleFromUtc, visibleToUtc, bounds.Left, bounds.Right);
            var isDown = TouchActionIsDown(touch.Action);
            // Touches with more than one pointer get the larger radius of 6.
            var radius = touch.PointerCount > 1 ? 6f : TouchInputMarkerRadius;

            markerPaint.Color = (isDown ? theme.ChartTooltipBackground.ToSkColor() : theme.ChartProbe.ToSkColor())
                .WithAlpha(isDown ? (byte)230 : (byte)175);
            strokePaint.Color = theme.ChartProbe.ToSkColor().WithAlpha(isDown ? (byte)230 : (byte)190);

            // The stem runs from the gap below the chart to 3 units above the circle. It is
            // skipped when the space is too small for it.
            var stemTop = bounds.Bottom + TouchInputMarkerChartGap;
            var stemBottom = markerY - radius - 3f;
            if (stemBottom > stemTop)
            {
                canvas.DrawLine(x, stemTop, x, stemBottom, probePaint);
            }

            canvas.DrawCircle(x, markerY, radius, markerPaint);
            canvas.DrawCircle(x, markerY, radius, strokePaint);

            if (TouchActionIsEnd(touch.Action))
            {
                DrawTouchEndMarker(canvas, x, markerY, radius, strokePaint);
            }
        }
    }

    /// <summary>
    /// Prefers a position inset from the bottom of the surface, but never higher than one radius
    /// plus the gap below the chart. The circle then cannot overlap the plot when the surface is
    /// short.
    /// </summary>
    private static float ResolveTouchInputMarkerY(SKRect bounds, SKRect surfaceBounds)
    {
        var preferredMarkerY = bounds.Bottom + TouchInputMarkerChartGap + TouchInputMarkerRadius;
        var surfaceMarkerY = surfaceBounds.Bottom - TouchInputMarkerBottomInset;
        return surfaceMarkerY < preferredMarkerY ? preferredMarkerY : surfaceMarkerY;
    }

    /// <summary>
    /// Matching ignores case. An action that is neither a down nor an end name keeps the probe fill
    /// and gets no X.
    /// </summary>
    private static bool TouchActionIsDown(string action)
    {
        return string.Equals(action, "down", System.StringComparison.OrdinalIgnoreCase) ||
               string.Equals(action, "pressed", System.StringComparison.OrdinalIgnoreCase) ||
               string.Equals(action, "began", System.StringComparison.OrdinalIgnoreCase);
    }

    private static bool TouchActionIsEnd(string action)
    {
        return string.Equals(action, "up", System.StringComparison.OrdinalIgnoreCase) ||
               string.Equals(action, "released", System.StringComparison.OrdinalIgnoreCase) ||
               string.Equals(action, "cancel", System.StringComparison.OrdinalIgnoreCase) ||
               string.Equals(action, "cancelled", System.StringComparison.OrdinalIgnoreCase) ||
               string.Equals(action, "canceled", System.StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Both diagonals span half the radius either way from the centre, so the X stays inside the
    /// circle.
    /// </summary>
    private static void DrawTouchEndMarker(SKCanvas canvas, float x, float y, float radius, SKPaint paint)
    {
        var arm = radius * 0.5f;
        canvas.DrawLine(x - arm, y - arm, x + arm, y + arm, paint);
        canvas.DrawLine(x + arm, y - arm, x - arm, y + arm, paint);
    }
}
