using System;
using System.Linq;
using Melreto.Studio.Theming;
using Melreto.Host.Rendering;
using SkiaSharp;
using SkiaSharp.Views.Maui;
using SkiaSharp.Views.Maui.Controls;
#if MACCATALYST
using UIKit;
#endif

namespace Melreto.Studio.Controls;

internal sealed partial class MetricsChartView : SKCanvasView
{
    private const double BytesPerMegabyte = 1024d * 1024d;
    private const float SurfacePadding = 10f;
    private const float ChartCornerRadius = 20f;
    private const float LeftPadding = 78f;
    private const float RightPadding = 74f;
    private const float TopPadding = 24f;
    private const float BottomPadding = 40f;
    private const int GridLines = 4;
    private const float ChartTextSize = 15.5f;
    private const int RenderSamplesPerPixel = 2;
    private const float AnnotationLaneBottomInset = 4f;
    private const float AnnotationLaneHeight = 12f;
    private const float AnnotationMinimumWidth = 14f;
    private const float AnnotationCornerRadius = 6f;
    private const float AnnotationBadgeRadius = 5f;
    private const float AnnotationDraftThreshold = 6f;
    private const float VisualTreeSnapshotMarkerTopInset = 8f;
    private const float VisualTreeSnapshotMarkerRadius = 6f;
    private const float ArtifactSnapshotMarkerTopInset = 25f;
    private const float ArtifactSnapshotMarkerRadius = 5.5f;
    private const float LifecycleMarkerTopInset = 43f;
    private const float LifecycleMarkerWidth = 25f;
    private const float LifecycleMarkerHeight = 14f;
    private const float LifecycleMarkerCornerRadius = 5f;
    private const float TouchInputMarkerBottomInset = 15f;
    private const float TouchInputMarkerChartGap = 5f;
    private const float TouchInputMarkerRadius = 4.75f;
    private const float TelemetryAnalysisMinimumWidth = 28f;
    private const float TelemetryAnalysisMinimumHeight = 24f;
    private const float TelemetryAnalysisBoxHorizontalPadding = 8f;
    private const float TelemetryAnalysisBoxVerticalPadding = 10f;
    private const float TelemetryAnalysisCornerRadius = 6f;
    private const float TelemetryAnalysisHitPadding = 8f;
    private const float TelemetryAnalysisFocusRadius = 4f;
    private const float SnapshotMarkerHitPadding = 9f;

    private HostMetricChartState? cachedChartState;
    private HostMetricChartPreparedState? cachedPreparedState;
    private int cachedPreparedStateWidth;
    private readonly IMutableThemingService themingService;
    private float? probeX;
    private bool isPointerPressed;
    private DateTimeOffset? lastEmittedProbeTimestampUtc;
    private DateTimeOffset? selectedProbeTimestampUtc;
    private bool isSecondaryPointerPressed;
    private float? annotationStartX;
    private float? annotationCurrentX;

    private const float RangeSelectionHandleWidth = 12f;
    private const float RangeSelectionHandleHitWidth = 28f;
    private const float RangeSelectionHandleInset = 12f;
    private const float RangeSelectionHandleCornerRadius = 5f;
    private const float RangeSelectionGripInset = 10f;
    private const float RangeSelectionGripSpacing = 3f;

    private RangeSelectionDragMode rangeSelectionDragMode;
    private TimeSpan rangeSelectionDragOffset;
    private TimeSpan rangeSelectionDragDuration;
    private float rangeSelectionHandleDragOffsetX;

    private void BeginAnnotationDraft(float x, SKRect bounds)
    {
        this.isSecondaryPointerPressed = true;
        this.selectedProbeTimestampUtc = null;
        this.annotationStartX = x;
        this.annotationCurrentX = x;
        this.UpdateAnnotationDraftProbe(x, bounds);
    }

    private void UpdateAnnotationDraft(float x, SKRect bounds)
    {
        this.annotationCurrentX = x;
        this.UpdateAnnotationDraftProbe(x, bounds);
    }

    private void CompleteAnnotationDraft(float x, SKRect bounds)
    {
        this.annotationCurrentX = x;
        this.UpdateAnnotationDraftProbe(x, bounds);
        if (this.TryBuildAnnotationRequest(bounds, out var annotationRequest) && annotationRequest is not null)
            this.AnnotationRequested?.Invoke(this, annotationRequest);

        this.ClearAnnotationDraft();
        this.probeX = null;
    }

    private void CancelAnnotationDraft()
    {
        this.ClearAnnotationDraft();
    }

    private bool TrySelectAnnotation(float x, float y, SKRect bounds)
    {
        if (!this.TryResolveAnnotationHitTarget(x, y, bounds, out var hitTarget))
            return false;

        this.selectedProbeTimestampUtc = hitTarget.FocusUtc;
        this.probeX = null;
        this.AnnotationSelectionRequested?.Invoke(this, new TimelineAnnotationSelectionRequestedEventArgs(hitTarget.AnnotationId));
        return true;
    }

    private void ClearAnnotationDraft()
    {
        this.isSecondaryPointerPressed = false;
        this.annotationStartX = null;
        this.annotationCurrentX = null;
    }

    private void UpdateAnnotationDraftProbe(float x, SKRect bounds)
    {
        this.probeX = x;
        if (this.TryMapToTimestamp(x, bounds, out var timestampUtc))
            this.selectedProbeTimestampUtc = timestampUtc;
    }

    private void DrawAnnotations(
        SKCanvas canvas,
        SKRect bounds,
        Melreto.Studio.Theming.IColorSet theme,
        DateTimeOffset visibleFromUtc,
        DateTimeOffset visibleToUtc)
    {
        if (!this.ShowAnnotations)
            return;

        var annotations = this.Annotations ?? Array.Empty<global::SessionAnnotation>();
        if (annotations.Count == 0)
            return;

        using var selectedFillPaint = new SKPaint
        {
            Style = SKPaintStyle.Fill,
            IsAntialias = true,
            Color = theme.Accent.ToSkColor().WithAlpha(0x48),
        };
        using var selectedStrokePaint = new SKPaint
        {
            Style = SKPaintStyle.Stroke,
            StrokeWidth = 2f,
            IsAntialias = true,
            Color = theme.Accent.ToSkColor(),
        };
        using var fillPaint = new SKPaint
        {
            Style = SKPaintStyle.Fill,
            IsAntialias = true,
            Color = theme.PanelBackgroundSubtle.ToSkColor().WithAlpha(0x68),
        };
        using var strokePaint = new SKPaint
        {
            Style = SKPaintStyle.Stroke,
            StrokeWidth = 1.5f,
            IsAntialias = true,
            Color = theme.ChartAxis.ToSkColor(),
        };
        using var badgePaint = new SKPaint
        {
            Style = SKPaintStyle.Fill,
            IsAntialias = true,
            Color = theme.PanelBackground.ToSkColor(),
        };
        var top = bounds.Bottom - AnnotationLaneBottomInset - AnnotationLaneHeight;
        foreach (var annotation in annotations.Where(annotation => AnnotationOverlaps(annotation, visibleFromUtc, visibleToUtc)))
        {
            var effectiveEndUtc = ResolveEffectiveEndUtc(annotation);
            var isSelected = string.Equals(annotation.AnnotationId, this.SelectedAnnotationId, StringComparison.OrdinalIgnoreCase);
            var fillColorPaint = isSelected ? selectedFillPaint : fillPaint;
            var strokeColorPaint = isSelected ? selectedStrokePaint : strokePaint;
            var startX = MapToX(
                annotation.StartUtc < visibleFromUtc ? visibleFromUtc : annotation.StartUtc,
                visibleFromUtc,
                visibleToUtc,
                bounds.Left,
                bounds.Right);
            var endX = MapToX(
                effectiveEndUtc > visibleToUtc ? visibleToUtc : effectiveEndUtc,
                visibleFromUtc,
                visibleToUtc,
                bounds.Left,
                bounds.Right);
            if (effectiveEndUtc <= annotation.StartUtc || MathF.Abs(endX - startX) < AnnotationDraftThreshold)
            {
                var markerX = MapToX(
                    annotation.StartUtc,
                    visibleFromUtc,
                    visibleToUtc,
                    bounds.Left,
                    bounds.Right);
                DrawAnnotationMarker(
                    canvas,
                    markerX,
                    top,
                    isSelected ? selectedFillPaint : fillPaint,
                    isSelected ? selectedStrokePaint : strokePaint,
                    badgePaint);
                continue;
            }

            var width = MathF.Max(AnnotationMinimumWidth, MathF.Abs(endX - startX));
            var left = ClampToRange(MathF.Min(startX, endX), bounds.Left, bounds.Right - width);
            var annotationRect = new SKRoundRect(
                new SKRect(left, top, left + width, top + AnnotationLaneHeight),
                AnnotationCornerRadius,
                AnnotationCornerRadius);
            canvas.DrawRoundRect(annotationRect, fillColorPaint);
            canvas.DrawRoundRect(annotationRect, strokeColorPaint);
            DrawAnnotationBadge(
                canvas,
                annotationRect.Rect.MidX,
                annotationRect.Rect.MidY,
                strokeColorPaint.Color,
                badgePaint);
        }
    }

    private void DrawAnnotationDraft(SKCanvas canvas, SKRect bounds, Melreto.Studio.Theming.IColorSet theme)
    {
        if (this.annotationStartX is null || this.annotationCurrentX is null)
            return;

        using var backgroundPaint = new SKPaint
        {
            Style = SKPaintStyle.Fill,
            IsAntialias = true,
            Color = theme.ActionBackground.ToSkColor().WithAlpha(0x30),
        };
        using var strokePaint = new SKPaint
        {
            Style = SKPaintStyle.Stroke,
            StrokeWidth = 2.5f,
            IsAntialias = true,
            Color = theme.ActionInfoForeground.ToSkColor(),
            PathEffect = SKPathEffect.CreateDash([8f, 6f], 0),
        };
        using var badgePaint = new SKPaint
        {
            Style = SKPaintStyle.Fill,
            IsAntialias = true,
            Color = theme.PanelBackground.ToSkColor(),
        };
        var startX = Math.Clamp(this.annotationStartX.Value, bounds.Left, bounds.Right);
        var currentX = Math.Clamp(this.annotationCurrentX.Value, bounds.Left, bounds.Right);
        var top = bounds.Bottom - AnnotationLaneBottomInset - AnnotationLaneHeight;

        if (MathF.Abs(currentX - startX) < AnnotationDraftThreshold)
        {
            DrawAnnotationMarker(
                canvas,
                currentX,
                top,
                backgroundPaint,
                strokePaint,
                badgePaint);
            return;
        }

        var left = MathF.Min(startX, currentX);
        var right = MathF.Max(startX, currentX);
        var selectionRect = new SKRoundRect(
            new SKRect(left, bounds.Top + VisualTreeSnapshotMarkerTopInset, right, bounds.Bottom - VisualTreeSnapshotMarkerTopInset),
            AnnotationCornerRadius,
            AnnotationCornerRadius);
        canvas.DrawRoundRect(selectionRect, backgroundPaint);
        canvas.DrawRoundRect(selectionRect, strokePaint);
        DrawAnnotationBadge(canvas, selectionRect.Rect.MidX, top + AnnotationCornerRadius, strokePaint.Color, badgePaint);
    }

    private static void DrawAnnotationMarker(
        SKCanvas canvas,
        float centerX,
        float top,
        SKPaint fillPaint,
        SKPaint strokePaint,
        SKPaint badgePaint)
    {
        var markerRect = new SKRoundRect(
            new SKRect(centerX - 7f, top, centerX + 7f, top + AnnotationLaneHeight),
            AnnotationCornerRadius,
            AnnotationCornerRadius);
        canvas.DrawRoundRect(markerRect, fillPaint);
        canvas.DrawRoundRect(markerRect, strokePaint);
        DrawAnnotationBadge(canvas, markerRect.Rect.MidX, markerRect.Rect.MidY, strokePaint.Color, badgePaint);
    }

    private static void DrawAnnotationBadge(SKCanvas canvas, float x, float y, SKColor accentColor, SKPaint badgePaint)
    {
        canvas.DrawCircle(x, y, 7f, badgePaint);
        using var dotPaint = new SKPaint
        {
            Style = SKPaintStyle.Fill,
            IsAntialias = true,
            Color = accentColor,
        };
        canvas.DrawCircle(x, y, AnnotationBadgeRadius, dotPaint);
    }

    private bool TryBuildAnnotationRequest(
        SKRect bounds,
        out TimelineAnnotationRequestedEventArgs? annotationRequest)
    {
        annotationRequest = null;
        if (this.annotationStartX is null || this.annotationCurrentX is null)
            return false;

        var state = this.ChartState ?? HostMetricChartState.Empty;
        var preparedState = state.Metrics.Count > 0
            ? this.GetPreparedState(state, bounds)
            : null;
        if (!TryResolveVisibleTimeRange(state, preparedState, out var visibleFromUtc, out var visibleToUtc))
            return false;

        var startX = Math.Clamp(this.annotationStartX.Value, bounds.Left, bounds.Right);
        var currentX = Math.Clamp(this.annotationCurrentX.Value, bounds.Left, bounds.Right);
        var startUtc = this.MapToTimestamp(
            MathF.Min(startX, currentX),
            bounds,
            visibleFromUtc,
            visibleToUtc);
        DateTimeOffset? endUtc = null;
        if (MathF.Abs(currentX - startX) >= AnnotationDraftThreshold)
            endUtc = this.MapToTimestamp(MathF.Max(startX, currentX), bounds, visibleFromUtc, visibleToUtc);

        var selectionEndUtc = this.MapToTimestamp(currentX, bounds, visibleFromUtc, visibleToUtc);
        annotationRequest = new TimelineAnnotationRequestedEventArgs(startUtc, endUtc, selectionEndUtc);
        return true;
    }

    private static bool TryResolveVisibleTimeRange(
        HostMetricChartState state,
        HostMetricChartPreparedState? preparedState,
        out DateTimeOffset visibleFromUtc,
        out DateTimeOffset visibleToUtc)
    {
        if (preparedState is not null && preparedState.Series.Count > 0)
        {
            visibleFromUtc = preparedState.EarliestVisibleUtc;
            visibleToUtc = preparedState.LatestVisibleUtc;
            return true;
        }

        visibleFromUtc = state.SessionStartUtc != DateTimeOffset.MinValue
            ? state.SessionStartUtc
            : state.UpdatedAtUtc;
        visibleToUtc = state.SessionEndUtc != DateTimeOffset.MinValue
            ? state.SessionEndUtc
            : state.UpdatedAtUtc;

        if (visibleFromUtc == DateTimeOffset.MinValue && visibleToUtc == DateTimeOffset.MinValue)
            return false;

        if (visibleToUtc < visibleFromUtc)
            (visibleFromUtc, visibleToUtc) = (visibleToUtc, visibleFromUtc);

        if (visibleToUtc <= visibleFromUtc)
            visibleToUtc = visibleFromUtc.AddSeconds(1);

        if (state.IsLive && visibleToUtc - visibleFromUtc > LiveFallbackVisibleWindow)
            visibleFromUtc = visibleToUtc - LiveFallbackVisibleWindow;

        return true;
    }

    private static bool AnnotationOverlaps(
        SessionAnnotation annotation,
        DateTimeOffset visibleFromUtc,
        DateTimeOffset visibleToUtc)
    {
        var effectiveEndUtc = ResolveEffectiveEndUtc(annotation);
        return effectiveEndUtc >= visibleFromUtc && annotation.StartUtc <= visibleToUtc;
    }

    private bool TryResolveAnnotationHitTarget(
        float x,
        float y,
        SKRect bounds,
        out AnnotationHitTarget hitTarget)
    {
        hitTarget = default;
        if (!this.ShowAnnotations)
            return false;

        var annotations = this.Annotations ?? Array.Empty<global::SessionAnnotation>();
        if (annotations.Count == 0)
            return false;

        var state = this.ChartState ?? HostMetricChartState.Empty;
        var preparedState = state.Metrics.Count > 0
            ? this.GetPreparedState(state, bounds)
            : null;
        if (!TryResolveVisibleTimeRange(state, preparedState, out var visibleFromUtc, out var visibleToUtc))
            return false;

        AnnotationHitTarget? bestTarget = null;
        var point = new SKPoint(x, y);
        foreach (var annotation in annotations.Where(annotation => AnnotationOverlaps(annotation, visibleFromUtc, visibleToUtc)))
        {
            var candidate = this.BuildAnnotationHitTarget(
                annotation,
                bounds,
                visibleFromUtc,
                visibleToUtc);
            if (!candidate.HitBounds.Contains(point))
                continue;

            if (bestTarget is null || CompareAnnotationHitTargets(candidate, bestTarget.Value, x) < 0)
                bestTarget = candidate;
        }

        if (bestTarget is null)
            return false;

        hitTarget = bestTarget.Value;
        return true;
    }

    private AnnotationHitTarget BuildAnnotationHitTarget(
        global::SessionAnnotation annotation,
        SKRect bounds,
        DateTimeOffset visibleFromUtc,
        DateTimeOffset visibleToUtc)
    {
        var rect = BuildAnnotationMarkerRect(annotation, bounds, visibleFromUtc, visibleToUtc);
        var focusUtc = ResolveAnnotationFocusTimestamp(annotation);
        return new AnnotationHitTarget(
            annotation.AnnotationId,
            rect,
            focusUtc,
            string.Equals(annotation.AnnotationId, this.SelectedAnnotationId, StringComparison.OrdinalIgnoreCase));
    }

    private static SKRect BuildAnnotationMarkerRect(
        global::SessionAnnotation annotation,
        SKRect bounds,
        DateTimeOffset visibleFromUtc,
        DateTimeOffset visibleToUtc)
    {
        var effectiveEndUtc = ResolveEffectiveEndUtc(annotation);
        var top = bounds.Bottom - AnnotationLaneBottomInset - AnnotationLaneHeight;
        var startX = MapToX(
            annotation.StartUtc < visibleFromUtc ? visibleFromUtc : annotation.StartUtc,
            visibleFromUtc,
            visibleToUtc,
            bounds.Left,
            bounds.Right);
        var endX = MapToX(
            effectiveEndUtc > visibleToUtc ? visibleToUtc : effectiveEndUtc,
            visibleFromUtc,
            visibleToUtc,
            bounds.Left,
            bounds.Right);

        if (effectiveEndUtc <= annotation.StartUtc || MathF.Abs(endX - startX) < AnnotationDraftThreshold)
        {
            var markerX = MapToX(
                annotation.StartUtc,
                visibleFromUtc,
                visibleToUtc,
                bounds.Left,
                bounds.Right);
            return new SKRect(
                markerX - 7f,
                top,
                markerX + 7f,
                top + AnnotationLaneHeight);
        }

        var width = MathF.Max(AnnotationMinimumWidth, MathF.Abs(endX - startX));
        var left = ClampToRange(MathF.Min(startX, endX), bounds.Left, bounds.Right - width);
        return new SKRect(left, top, left + width, top + AnnotationLaneHeight);
    }

    private static int CompareAnnotationHitTargets(
        AnnotationHitTarget left,
        AnnotationHitTarget right,
        float x)
    {
        if (left.IsSelected != right.IsSelected)
            return left.IsSelected ? -1 : 1;

        var leftWidthComparison = left.HitBounds.Width.CompareTo(right.HitBounds.Width);
        if (leftWidthComparison != 0)
            return leftWidthComparison;

        var leftDistance = MathF.Abs(left.HitBounds.MidX - x);
        var rightDistance = MathF.Abs(right.HitBounds.MidX - x);
        return leftDistance.CompareTo(rightDistance);
    }

    private static DateTimeOffset ResolveAnnotationFocusTimestamp(global::SessionAnnotation annotation)
    {
        var effectiveEndUtc = ResolveEffectiveEndUtc(annotation);
        return effectiveEndUtc <= annotation.StartUtc
            ? annotation.StartUtc
            : annotation.StartUtc.AddTicks((effectiveEndUtc - annotation.StartUtc).Ticks / 2);
    }

    private static DateTimeOffset ResolveEffectiveEndUtc(global::SessionAnnotation annotation)
    {
        return annotation.EndUtc.HasValue && annotation.EndUtc.Value > annotation.StartUtc
            ? annotation.EndUtc.Value
            : annotation.StartUtc;
    }

    private void DrawArtifactSnapshots(
        SKCanvas canvas,
        SKRect bounds,
        Melreto.Studio.Theming.IColorSet theme,
        DateTimeOffset visibleFromUtc,
        DateTimeOffset visibleToUtc)
    {
        var snapshots = this.ArtifactSnapshots ?? Array.Empty<global::SessionArtifactSnapshot>();
        if (snapshots.Count == 0)
            return;

        using var markerPaint = new SKPaint
        {
            Style = SKPaintStyle.Fill,
            IsAntialias = true,
            Color = theme.ActionSuccessForeground.ToSkColor().WithAlpha(210),
        };
        using var accentPaint = new SKPaint
        {
            Style = SKPaintStyle.Fill,
            IsAntialias = true,
            Color = theme.Accent.ToSkColor(),
        };
        using var guidePaint = new SKPaint
        {
            Style = SKPaintStyle.Stroke,
            StrokeWidth = 1.25f,
            IsAntialias = true,
            Color = theme.ActionSuccessForeground.ToSkColor().WithAlpha(110),
            PathEffect = SKPathEffect.CreateDash([3f, 6f], 0f),
        };
        using var selectedGuidePaint = new SKPaint
        {
            Style = SKPaintStyle.Stroke,
            StrokeWidth = 1.75f,
            IsAntialias = true,
            Color = theme.Accent.ToSkColor().WithAlpha(180),
        };
        using var outlinePaint = new SKPaint
        {
            Style = SKPaintStyle.Stroke,
            StrokeWidth = 1.5f,
            IsAntialias = true,
            Color = theme.PanelBackground.ToSkColor(),
        };

        foreach (var snapshot in snapshots.Where(snapshot =>
                     snapshot.CapturedAtUtc >= visibleFromUtc && snapshot.CapturedAtUtc <= visibleToUtc)
                     .OrderBy(snapshot => snapshot.CapturedAtUtc))
        {
            var x = MapToX(snapshot.CapturedAtUtc, visibleFromUtc, visibleToUtc, bounds.Left, bounds.Right);
            var isSelected = string.Equals(snapshot.SnapshotId, this.SelectedArtifactSnapshotId, StringComparison.OrdinalIgnoreCase);
            canvas.DrawLine(x, bounds.Top, x, bounds.Bottom, isSelected ? selectedGuidePaint : guidePaint);
            DrawArtifactSnapshotMarker(
                canvas,
                x,
                bounds.Top + ArtifactSnapshotMarkerTopInset,
                isSelected ? accentPaint : markerPaint,
                outlinePaint);
        }
    }

    private static void DrawArtifactSnapshotMarker(
        SKCanvas canvas,
        float x,
        float y,
        SKPaint fillPaint,
        SKPaint outlinePaint)
    {
        // A small file page with a folded right corner, centered on the given point.
        var halfWidth = ArtifactSnapshotMarkerRadius;
        var halfHeight = ArtifactSnapshotMarkerRadius + 1.5f;
        var left = x - halfWidth;
        var top = y - halfHeight;
        var right = x + halfWidth;
        var bottom = y + halfHeight;
        var foldDepth = 3.5f;

        using var path = new SKPath();
        path.MoveTo(left, top);
        path.LineTo(right - foldDepth, top);
        path.LineTo(right, top + foldDepth);
        path.LineTo(right, bottom);
        path.LineTo(left, bottom);
        path.Close();
        canvas.DrawPath(path, fillPaint);
        canvas.DrawPath(path, outlinePaint);

        // Fold mark on the page's top-right corner.
        canvas.DrawLine(right - foldDepth, top, right - foldDepth, top + foldDepth, outlinePaint);
        canvas.DrawLine(right - foldDepth, top + foldDepth, right, top + foldDepth, outlinePaint);
    }

    private bool TrySelectSnapshotMarker(float x, float y, SKRect bounds)
    {
        if (!this.TryResolveSnapshotMarkerHitTarget(x, y, bounds, out var hitTarget))
            return false;

        this.selectedProbeTimestampUtc = hitTarget.FocusUtc;
        this.probeX = null;
        if (hitTarget.Kind == SnapshotTimelineMarkerKind.VisualTree)
        {
            this.VisualTreeSnapshotSelectionRequested?.Invoke(this, new TimelineVisualTreeSnapshotSelectionRequestedEventArgs(hitTarget.SnapshotId));
            return true;
        }

        this.ArtifactSnapshotSelectionRequested?.Invoke(this, new TimelineArtifactSnapshotSelectionRequestedEventArgs(hitTarget.SnapshotId));
        return true;
    }

    private bool TryResolveSnapshotMarkerHitTarget(
        float x,
        float y,
        SKRect bounds,
        out SnapshotMarkerHitTarget hitTarget)
    {
        hitTarget = default;

        var state = this.ChartState ?? HostMetricChartState.Empty;
        var preparedState = state.Metrics.Count > 0
            ? this.GetPreparedState(state, bounds)
            : null;
        if (!TryResolveVisibleTimeRange(state, preparedState, out var visibleFromUtc, out var visibleToUtc))
            return false;

        SnapshotMarkerHitTarget? bestTarget = null;
        var point = new SKPoint(x, y);
        foreach (var candidate in this.BuildSnapshotMarkerHitTargets(bounds, visibleFromUtc, visibleToUtc))
        {
            if (!candidate.HitBounds.Contains(point))
                continue;

            if (bestTarget is null || CompareSnapshotMarkerHitTargets(candidate, bestTarget.Value, point) < 0)
                bestTarget = candidate;
        }

        if (bestTarget is null)
            return false;

        hitTarget = bestTarget.Value;
        return true;
    }
}
