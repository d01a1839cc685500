/*
 * Rebuilds the chart legend of a session view model from the current metric channels and the
 * overlay data it has. Metric channels come first, one item each, with any FPS channels sorted
 * after the rest. Overlay items such as annotations, touches and app state follow. The
 * hidden-channel set is shared legend state and is pruned on each refresh. The method then sets
 * the visible channel ids, swaps the legend collection's contents and raises change notifications
 * for the chart's bound properties.
 */
using Melreto.Studio.Mvvm;
using Melreto.Studio.Services;
using Melreto.Studio.Theming;
using Melreto.Studio.Utilities;

namespace Melreto.Studio.ViewModels;

internal sealed partial class SessionViewModel : BaseViewModel
{
    private void RefreshTelemetryLegend()
    {
        // Each channel id appears once. Non-FPS channels get key 0 and FPS channels get key 1, so
        // FPS channels sort last, with ties broken by id; for example ids 5 (FPS), 7 and 2 end up
        // as 2, 7, 5.
        var channelIds = MetricChart.Metrics
            .Select(metric => metric.ChannelId)
            .Distinct()
            .OrderBy(channelId => IsFpsChannel(MetricChart.Channels, channelId) ? 1 : 0)
            .ThenBy(channelId => channelId)
            .ToArray();

        var availableChannelIdSet = channelIds.ToHashSet();
        // Pruning keeps only ids that still have metrics, so a channel that drops out and later
        // returns comes back selected.
        hiddenMetricChartChannelIds.RemoveWhere(channelId => !availableChannelIdSet.Contains(channelId));

        var visibleChannelIds = new List<byte>(channelIds.Length);
        var legendItems = new List<SessionTelemetryLegendItemViewModel>(channelIds.Length + 4);
        foreach (var channelId in channelIds)
        {
            // A channel is selected unless it is in the hidden set, and only selected channels are
            // passed on as visible.
            var isSelected = !hiddenMetricChartChannelIds.Contains(channelId);
            if (isSelected)
            {
                visibleChannelIds.Add(channelId);
            }

            legendItems.Add(new SessionTelemetryLegendItemViewModel(
                SessionTelemetryLegendItemKind.MetricChannel,
                channelId,
                ResolveTelemetryLegendLabel(MetricChart.Channels, channelId),
                ResolveTelemetryLegendColor(MetricChart.Channels, channelId),
                string.Empty,
                isSelected,
                IsAvailable: true));
        }

        // The annotations item appears whenever there is any channel or overlay data, even with no
        // annotations; its last argument, HasAnnotations, sits where channel items pass
        // IsAvailable.
        if (channelIds.Length > 0 || HasAnnotations || HasTouchInput || HasVisualTreeSnapshots || HasArtifactSnapshots || HasLifecycleTransitions)
        {
            legendItems.Add(new SessionTelemetryLegendItemViewModel(
                SessionTelemetryLegendItemKind.Annotations,
                null,
                "Annotations",
                themingService.CurrentTheme.Accent.ToMauiColor(),
                string.Empty,
                showMetricChartAnnotations,
                HasAnnotations));
        }

        // This item and the overlay items after it are added only when their data exists, so their
        // availability argument is always true here, and selection follows their show flag.
        if (HasTouchInput)
        {
            legendItems.Add(new SessionTelemetryLegendItemViewModel(
                SessionTelemetryLegendItemKind.TouchInput,
                null,
                "Touches",
                themingService.CurrentTheme.ChartProbe.ToMauiColor(),
                "\uE47C",
                showMetricChartTouchInput,
                HasTouchInput));
        }

        if (HasLifecycleTransitions)
        {
            legendItems.Add(new SessionTelemetryLegendItemViewModel(
                SessionTelemetryLegendItemKind.LifecycleTransitions,
                null,
                "App state",
                themingService.CurrentTheme.WarningForegroundStrong.ToMauiColor(),
                "\uE154",
                showMetricChartLifecycleTransitions,
                HasLifecycleTransitions));
        }

        if (HasVisualTreeSnapshots)
        {
            legendItems.Add(new SessionTelemetryLegendItemViewModel(
                SessionTelemetryLegendItemKind.VisualTreeSnapshots,
                null,
                "Visual tree",
                themingService.CurrentTheme.ActionInfoForeground.ToMauiColor(),
                "\uE67C",
                showMetricChartVisualTreeSnapshots,
                HasVisualTreeSnapshots));
        }

        if (HasArtifactSnapshots)
        {
            legendItems.Add(new SessionTelemetryLegendItemViewModel(
                SessionTelemetryLegendItemKind.ArtifactSnapshots,
                null,
                "Saved artifacts",
                themingService.CurrentTheme.ActionSuccessForeground.ToMauiColor(),
                "\uE248",
                showMetricChartArtifactSnapshots,
                HasArtifactSnapshots));
        }

        // With no channels this becomes null; an empty array instead means channels exist but
        // every one is hidden.
        visibleMetricChartChannelIds = channelIds.Length == 0 ? null : [.. visibleChannelIds];
        // Contents are replaced in the existing bound collection rather than assigning a new one.
        ObservableCollectionSync.Replace(TelemetryLegendItems, legendItems);

        // Notifications come after the field and collection are updated, so bindings read the new
        // values.
        OnPropertyChanged(nameof(HasTelemetryLegendItems));
        OnPropertyChanged(nameof(VisibleMetricChartChannelIds));
        OnPropertyChanged(nameof(ShowMetricChartAnnotations));
        OnPropertyChanged(nameof(ShowMetricChartTouchInput));
        OnPropertyChanged(nameof(ShowMetricChartFpsAnalysis));
        OnPropertyChanged(nameof(ShowMetricChartMemoryAnalysis));
        OnPropertyChanged(nameof(ShowMetricChartVisualTreeSnapshots));
        OnPropertyChanged(nameof(ShowMetricChartArtifactSnapshots));
        OnPropertyChanged(nameof(ShowMetricChartLifecycleTransitions));
    }

    /// <summary>
    /// Fixed half-second span.
    /// </summary>
    private static readonly TimeSpan LogProbeHighlightWindow = TimeSpan.FromMilliseconds(500);

    /// <summary>
    /// Ten hex colour strings, in a fixed order.
    /// </summary>
    private static readonly string[] ArchiveBreakdownPalette =
    [
        "#FA441F",
        "#22C55E",
        "#EAB308",
        "#EF4444",
        "#FC8B70",
        "#A1A1AA",
        "#71717A",
        "#52525B",
        "#D4D4D8",
        "#1A1A1E",
    ];

    /// <summary>
    /// Fixed two-second span.
    /// </summary>
    private static readonly TimeSpan TelemetryAnalysisEventDuration = TimeSpan.FromSeconds(2);
}
