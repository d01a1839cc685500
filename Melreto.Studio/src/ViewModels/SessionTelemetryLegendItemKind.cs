/*
 * Six legend item kinds, from MetricChannel (zero) through LifecycleTransitions.
 */
namespace Melreto.Studio.ViewModels;

internal enum SessionTelemetryLegendItemKind
{
    MetricChannel,
    Annotations,
    TouchInput,
    VisualTreeSnapshots,
    ArtifactSnapshots,
    LifecycleTransitions
}
