/*
 * Declares the small immutable value types that the chart view keeps for the elements it draws.
 * Hit targets pair an identifier or marker kind with screen bounds and a focus time, and the
 * annotation and telemetry targets also carry whether they are selected. The remaining types hold
 * a marker's bounds and focus point, a background section's time span, and range-selection
 * geometry.
 */
using SkiaSharp;
using SkiaSharp.Views.Maui.Controls;

namespace Melreto.Studio.Controls;

internal sealed partial class MetricsChartView : SKCanvasView
{
    private readonly record struct AnnotationHitTarget(string AnnotationId, SKRect HitBounds, DateTimeOffset FocusUtc, bool IsSelected);

    private readonly record struct SnapshotMarkerHitTarget(SnapshotTimelineMarkerKind Kind, string SnapshotId, SKRect HitBounds, DateTimeOffset FocusUtc);

    private readonly record struct TelemetryAnalysisHitTarget(string EventId, SKRect HitBounds, DateTimeOffset FocusUtc, bool IsSelected);

    private readonly record struct TelemetryAnalysisMarkerLayout(SKRect Bounds, SKPoint FocusPoint);

    private readonly record struct LifecycleBackgroundSection(DateTimeOffset StartUtc, DateTimeOffset EndUtc);

    /// <summary>
    /// Holds the selected range twice, as start and end times and as x coordinates, alongside the
    /// visible time window and the bounds it lies in.
    /// </summary>
    private readonly record struct RangeSelectionGeometry(
        SKRect Bounds,
        DateTimeOffset VisibleFromUtc,
        DateTimeOffset VisibleToUtc,
        DateTimeOffset RangeStartUtc,
        DateTimeOffset RangeEndUtc,
        float RangeStartX,
        float RangeEndX);

    /// <summary>
    /// The samples from <see cref="StartIndex"/> to <see cref="EndIndex"/> (inclusive) of a series,
    /// with their count, first sample and value range.
    /// </summary>
    private readonly partial record struct TelemetryAnalysisSampleWindow(
        IReadOnlyList<SessionMetricSample> Samples,
        int StartIndex,
        int EndIndex,
        int Count,
        SessionMetricSample? FirstSample,
        long MinimumValue,
        long MaximumValue);
}
