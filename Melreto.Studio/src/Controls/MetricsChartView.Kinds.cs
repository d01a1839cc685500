/*
 * Declares the chart view's nested drag modes, snapshot marker kinds and two ready-made sample
 * windows: a shared empty window and a one-sample window.
 */
using Melreto.Studio.Services;
using Melreto.Studio;
using Melreto.Studio.ViewModels;
using SkiaSharp;
using SkiaSharp.Views.Maui;
using SkiaSharp.Views.Maui.Controls;
namespace Melreto.Studio.Controls;
internal sealed partial class MetricsChartView : SKCanvasView
{
    /// <summary>
    /// Says which part of a selected range a drag moves; None means no drag.
    /// </summary>
    private enum RangeSelectionDragMode
    {
        None,
        Start,
        End,
        Range
    }
    private enum SnapshotTimelineMarkerKind
    {
        VisualTree,
        Artifact
    }
    private readonly partial record struct TelemetryAnalysisSampleWindow
    {
        /// <summary>
        /// Shared empty window holding an empty sample array, -1 in the third argument and no
        /// sample.
        /// </summary>
        public static TelemetryAnalysisSampleWindow Empty { get; } = new(
            Array.Empty<SessionMetricSample>(),
            0,
            -1,
            0,
            null,
            0,
            0);

        /// <summary>
        /// Window over one sample: indices 0 and 0, count 1, and that sample's value passed twice.
        /// </summary>
        public static TelemetryAnalysisSampleWindow Single(
            IReadOnlyList<SessionMetricSample> samples,
            SessionMetricSample sample) =>
            new(samples, 0, 0, 1, sample, sample.Value, sample.Value);
    }
}
