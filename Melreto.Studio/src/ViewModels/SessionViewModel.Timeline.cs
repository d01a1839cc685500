/*
 * Resolves what the session shows at a given point on the timeline, and drives the FPS-drop and
 * memory-spike telemetry analysis overlays. Most lookups start from `timelineProbeUtc` and map it
 * onto time-ordered lists: `sessionImages`, `LogSource.Logs` and `lifecycleTransitions` are
 * searched by binary search, and `annotations` by a linear scan. The binary searches give correct
 * answers only while those lists are sorted ascending by timestamp. Selection changes fan out
 * through the Notify helpers so every dependent binding refreshes. Analysis results are cached per
 * kind in `telemetryAnalysisEvents` and shown or hidden through the `showMetricChart*Analysis`
 * flags.
 */
using Microsoft.Extensions.DependencyInjection;
using System.Text.Json;
using Melreto.Host;
using Melreto.Infrastructure;
using Melreto.Studio.Logs;
using Melreto.Studio.Mvvm;
using Melreto.Host.Rendering;

namespace Melreto.Studio.ViewModels;

internal sealed partial class SessionViewModel : BaseViewModel
{
    /// <summary>
    /// Follows the link from the single selected annotation to its visual tree snapshot. It does
    /// nothing when the annotation has no target id or the id is not among the loaded snapshots, so
    /// the current snapshot selection is kept in those cases.
    /// </summary>
    private void SelectVisualTreeSnapshotLinkedToSelectedAnnotation()
    {
        // With several annotations selected there is no single link to follow.
        if (HasMultipleSelectedAnnotations)
        {
            return;
        }

        // Null or whitespace ids become null and others are trimmed, so a padded id still matches
        // a loaded snapshot.
        var linkedSnapshotId = NormalizeVisualTreeSnapshotId(SelectedAnnotation?.Annotation.Target?.VisualTreeSnapshotId);
        if (linkedSnapshotId is null ||
            !TryGetVisualTreeSnapshot(linkedSnapshotId, out _))
        {
            return;
        }

        ApplySelectedVisualTreeSnapshot(linkedSnapshotId);
    }

    /// <summary>
    /// Every property derived from the annotation selection is raised here. A new
    /// selection-dependent property that is not added to this list will show a stale value after
    /// the selection changes.
    /// </summary>
    private void NotifyAnnotationSelectionChanged()
    {
        OnPropertyChanged(nameof(SelectedAnnotationId));
        OnPropertyChanged(nameof(SelectedAnnotation));
        OnPropertyChanged(nameof(SelectedAnnotationIndex));
        OnPropertyChanged(nameof(HasSelectedAnnotation));
        OnPropertyChanged(nameof(ShowAnnotationTabs));
        OnPropertyChanged(nameof(SelectedAnnotationCount));
        OnPropertyChanged(nameof(HasMultipleSelectedAnnotations));
        OnPropertyChanged(nameof(CanEditSelectedAnnotation));
        OnPropertyChanged(nameof(CanDeleteSelectedAnnotation));
        OnPropertyChanged(nameof(CanCopySelectedAnnotationPrompt));
        OnPropertyChanged(nameof(CanExtractSelectedAnnotationSession));
        OnPropertyChanged(nameof(SelectedAnnotationLabel));
        OnPropertyChanged(nameof(SelectedAnnotationTimeDisplay));
        OnPropertyChanged(nameof(SelectedAnnotationDurationDisplay));
        OnPropertyChanged(nameof(SelectedAnnotationNotes));
        OnPropertyChanged(nameof(SelectedAnnotationHasNotes));
        OnPropertyChanged(nameof(SelectedAnnotationGeometrySummary));
        OnPropertyChanged(nameof(SelectedAnnotationHasTarget));
        OnPropertyChanged(nameof(SelectedAnnotationTargetSummary));
        OnPropertyChanged(nameof(DeleteSelectedAnnotationButtonText));
        OnPropertyChanged(nameof(AnnotationInteractionHint));
    }

    /// <summary>
    /// Counterpart for the snapshot selection; each property that depends on
    /// `SelectedVisualTreeSnapshotId` needs a line here to refresh.
    /// </summary>
    private void NotifyVisualTreeSnapshotSelectionChanged()
    {
        OnPropertyChanged(nameof(SelectedVisualTreeSnapshotId));
        OnPropertyChanged(nameof(SelectedVisualTreeSnapshot));
        OnPropertyChanged(nameof(SelectedVisualTreeSnapshotIndex));
        OnPropertyChanged(nameof(HasSelectedVisualTreeSnapshot));
        OnPropertyChanged(nameof(ShowVisualTreeSnapshotTabs));
        OnPropertyChanged(nameof(SelectedVisualTreeSnapshotTitle));
        OnPropertyChanged(nameof(SelectedVisualTreeSnapshotTimeDisplay));
        OnPropertyChanged(nameof(SelectedVisualTreeSnapshotDetailSummary));
        OnPropertyChanged(nameof(SelectedVisualTreeSnapshotScreenshotSummary));
        OnPropertyChanged(nameof(SelectedVisualTreeSnapshotPayloadSummary));
        OnPropertyChanged(nameof(SelectedVisualTreeSnapshotIdDisplay));
        OnPropertyChanged(nameof(VisualTreeSnapshotInteractionHint));
        OnPropertyChanged(nameof(IsReplayVisualTreeSnapshotElementSelectionVisible));
    }

    /// <summary>
    /// Raised separately from the snapshot notifications, so a node selection change does not
    /// refresh the whole snapshot panel.
    /// </summary>
    private void NotifyVisualTreeSnapshotNodeSelectionChanged()
    {
        OnPropertyChanged(nameof(SelectedVisualTreeSnapshotNode));
        OnPropertyChanged(nameof(HasSelectedVisualTreeSnapshotNode));
        OnPropertyChanged(nameof(SelectedVisualTreeSnapshotElementTitle));
        OnPropertyChanged(nameof(SelectedVisualTreeSnapshotElementSummary));
        OnPropertyChanged(nameof(SelectedVisualTreeSnapshotElementPath));
    }

    /// <summary>
    /// Linear scan of `AnnotationTabs` using an ordinal comparison against the trimmed id. It
    /// returns -1 for a blank id or no match, so " a1 " finds the tab whose id is "a1".
    /// </summary>
    private int FindAnnotationTabIndex(string? annotationId)
    {
        var resolvedAnnotationId = NormalizeAnnotationId(annotationId);
        if (resolvedAnnotationId is null)
        {
            return -1;
        }

        for (var index = 0; index < AnnotationTabs.Count; index++)
        {
            if (string.Equals(AnnotationTabs[index].AnnotationId, resolvedAnnotationId, StringComparison.Ordinal))
            {
                return index;
            }
        }

        return -1;
    }

    /// <summary>
    /// Null, empty and whitespace-only ids all collapse to null, which lets callers test a single
    /// null case.
    /// </summary>
    private static string? NormalizeAnnotationId(string? annotationId)
    {
        return string.IsNullOrWhiteSpace(annotationId)
            ? null
            : annotationId.Trim();
    }

    /// <summary>
    /// The out value is null whenever the method returns false. With duplicate snapshot ids the
    /// first one in list order wins.
    /// </summary>
    private bool TryGetVisualTreeSnapshot(string? snapshotId, out SessionVisualTreeSnapshot? snapshot)
    {
        snapshot = null;
        var resolvedSnapshotId = NormalizeVisualTreeSnapshotId(snapshotId);
        if (resolvedSnapshotId is null)
        {
            return false;
        }

        snapshot = visualTreeSnapshots.FirstOrDefault(candidate =>
            string.Equals(candidate.SnapshotId, resolvedSnapshotId, StringComparison.Ordinal));
        return snapshot is not null;
    }

    private static string? NormalizeVisualTreeSnapshotId(string? snapshotId)
    {
        return string.IsNullOrWhiteSpace(snapshotId)
            ? null
            : snapshotId.Trim();
    }

    /// <summary>
    /// Produces "N selected from HH:mm:ss to HH:mm:ss" in local time, or an empty string when
    /// nothing is selected. The range starts at the earliest start and ends at the latest effective
    /// end. An end that is missing or not after its start counts as the start. Example: A
    /// 10:00:00–10:00:05 plus B at 10:00:03 with no end gives 10:00:00 to 10:00:05.
    /// </summary>
    private string BuildSelectedAnnotationTimeDisplay()
    {
        var selectedAnnotations = GetSelectedAnnotationRecords();
        if (selectedAnnotations.Count == 0)
        {
            return string.Empty;
        }

        var startUtc = selectedAnnotations.Min(annotation => annotation.StartUtc);
        var endUtc = selectedAnnotations.Max(annotation =>
            annotation.EndUtc is DateTimeOffset end && end > annotation.StartUtc
                ? end
                : annotation.StartUtc);
        return $"{SelectedAnnotationCount} selected from {startUtc.ToLocalTime():HH:mm:ss} to {endUtc.ToLocalTime():HH:mm:ss}";
    }

    /// <summary>
    /// Reports frames only when the geometry spans more than one distinct frame; otherwise it
    /// reports per selected annotation. Example: three items on frames f1, f1, f2 give "3 geometry
    /// items across 2 frames". One item gives "1 geometry item across 1 selected annotations".
    /// </summary>
    private string BuildSelectedAnnotationGeometrySummary()
    {
        var selectedAnnotations = GetSelectedAnnotationRecords();
        if (selectedAnnotations.Count == 0)
        {
            return "No screenshot geometry";
        }

        var totalGeometries = selectedAnnotations.Sum(annotation => annotation.Geometry.Count);
        if (totalGeometries == 0)
        {
            return $"{SelectedAnnotationCount} selected annotations have no screenshot geometry";
        }

        // Blank frame ids are dropped before counting, so geometry without a frame never raises
        // the frame count.
        var frameCount = selectedAnnotations
            .SelectMany(annotation => annotation.Geometry)
            .Select(geometry => geometry.FrameId)
            .Where(frameId => !string.IsNullOrWhiteSpace(frameId))
            .Distinct(StringComparer.Ordinal)
            .Count();

        return frameCount > 1
            ? $"{totalGeometries} geometry items across {frameCount} frames"
            : $"{totalGeometries} geometry item{(totalGeometries == 1 ? string.Empty : "s")} across {SelectedAnnotationCount} selected annotations";
    }

    /// <summary>
    /// Without a probe the newest image is shown. With a probe, the latest image captured at or
    /// before the probe is chosen. A probe earlier than every capture falls back to the first image
    /// rather than showing none.
    /// </summary>
    private SessionImageFrame? ResolveSelectedSessionImage()
    {
        if (sessionImages.Count == 0)
        {
            return null;
        }

        if (timelineProbeUtc is null)
        {
            return sessionImages[^1];
        }

        var index = ResolveLatestSessionImageIndexAtOrBefore(timelineProbeUtc.Value.UtcTicks);
        return index >= 0 ? sessionImages[index] : sessionImages[0];
    }

    /// <summary>
    /// A matching explicit frame id takes priority over time. A missing or unmatched id falls
    /// through to a time lookup that uses the same at-or-before rule and first-frame fallback as
    /// the probe lookup.
    /// </summary>
    private SessionImageFrame? ResolveVisualTreeSnapshotImageFrame(SessionVisualTreeSnapshot snapshot)
    {
        if (sessionImages.Count == 0)
        {
            return null;
        }

        var explicitFrameId = snapshot.ScreenshotFrameId?.Trim();
        if (!string.IsNullOrWhiteSpace(explicitFrameId))
        {
            var explicitFrame = sessionImages.FirstOrDefault(frame => string.Equals(frame.FrameId, explicitFrameId, StringComparison.Ordinal));
            if (explicitFrame is not null)
            {
                return explicitFrame;
            }
        }

        // The screenshot's own capture time is used when present; otherwise the snapshot's capture
        // time stands in.
        var targetUtc = snapshot.ScreenshotCapturedAtUtc ?? snapshot.CapturedAtUtc;
        var index = ResolveLatestSessionImageIndexAtOrBefore(targetUtc.UtcTicks);
        return index >= 0 ? sessionImages[index] : sessionImages[0];
    }

    /// <summary>
    /// Builds the log highlight around the probe. The focus row is chosen first, then the range
    /// grows outward over neighbouring entries within ±`LogProbeHighlightWindow` and stops at the
    /// first entry outside it. Example: probe 10:00:10, window 2s, logs at :07, :09, :10, :11, :13
    /// give focus 2 and range 1..3. It returns null without logs or a probe.
    /// </summary>
    private LogProbeRange? ResolveSelectedLogRange(int? preferredFocusIndex = null)
    {
        var logsView = LogSource.Logs;
        if (logsView.Count == 0 || timelineProbeUtc is null)
        {
            return null;
        }

        var targetTicks = timelineProbeUtc.Value.UtcTicks;
        var focusIndex = ResolveFocusLogPosition(logsView, targetTicks, preferredFocusIndex);
        var windowStartTicks = timelineProbeUtc.Value.Subtract(LogProbeHighlightWindow).UtcTicks;
        var windowEndTicks = timelineProbeUtc.Value.Add(LogProbeHighlightWindow).UtcTicks;

        var windowStartIndex = focusIndex;
        while (windowStartIndex > 0 &&
               logsView[windowStartIndex - 1].TimestampUtc.UtcTicks >= windowStartTicks)
        {
            windowStartIndex--;
        }

        var windowEndIndex = focusIndex;
        while (windowEndIndex + 1 < logsView.Count &&
               logsView[windowEndIndex + 1].TimestampUtc.UtcTicks <= windowEndTicks)
        {
            windowEndIndex++;
        }

        // An empty window, with only the focus row in range, still widens to neighbours that share
        // the focus row's exact timestamp. A burst of simultaneous entries therefore highlights
        // together even when the nearest entry is far from the probe.
        if (windowStartIndex == windowEndIndex)
        {
            var focusTicks = logsView[focusIndex].TimestampUtc.UtcTicks;
            while (windowStartIndex > 0 &&
                   logsView[windowStartIndex - 1].TimestampUtc.UtcTicks == focusTicks)
            {
                windowStartIndex--;
            }

            while (windowEndIndex + 1 < logsView.Count &&
                   logsView[windowEndIndex + 1].TimestampUtc.UtcTicks == focusTicks)
            {
                windowEndIndex++;
            }
        }

        return new LogProbeRange(windowStartIndex, windowEndIndex, focusIndex);
    }

    /// <summary>
    /// A caller's preferred row is kept only if it is in range and its timestamp equals the target
    /// exactly. Among rows with identical timestamps the binary search can land on any one of them,
    /// so this keeps focus on a specific row.
    /// </summary>
    private static int ResolveFocusLogPosition(IReadOnlyList<LogDisplayEntry> logs, long targetTicks, int? preferredFocusIndex)
    {
        if (preferredFocusIndex is >= 0 and var index &&
            index < logs.Count &&
            logs[index].TimestampUtc.UtcTicks == targetTicks)
        {
            return index;
        }

        return ResolveClosestLogPosition(logs, targetTicks);
    }

    /// <summary>
    /// When no exact match exists, the loop ends with `high` on the last entry before the target
    /// and `low` on the first after it, and the nearer one wins, with ties going to the earlier
    /// entry. Example: times 10, 20, 30 and target 26 give index 2; target 25 gives index 1. An
    /// empty list returns -1, which callers prevent by checking Count first.
    /// </summary>
    private static int ResolveClosestLogPosition(IReadOnlyList<LogDisplayEntry> logs, long targetTicks)
    {
        var low = 0;
        var high = logs.Count - 1;
        while (low <= high)
        {
            // Written as low + (high - low) / 2 so the sum cannot overflow int.
            var middle = low + ((high - low) / 2);
            var middleTicks = logs[middle].TimestampUtc.UtcTicks;
            if (middleTicks == targetTicks)
            {
                return middle;
            }

            if (middleTicks < targetTicks)
            {
                low = middle + 1;
            }
            else
            {
                high = middle - 1;
            }
        }

        if (low >= logs.Count)
        {
            return logs.Count - 1;
        }

        if (high < 0)
        {
            return 0;
        }

        var previousDelta = Math.Abs(logs[high].TimestampUtc.UtcTicks - targetTicks);
        var nextDelta = Math.Abs(logs[low].TimestampUtc.UtcTicks - targetTicks);
        return nextDelta < previousDelta ? low : high;
    }

    /// <summary>
    /// Upper-bound search that returns the index of the last image captured at or before the
    /// target, or -1 when the list is empty or every capture is later. Equal times push `low` past
    /// them, so ties resolve to the last one. Example: captures 5, 10, 10, 20 with target 10 give
    /// 2.
    /// </summary>
    private int ResolveLatestSessionImageIndexAtOrBefore(long targetTicks)
    {
        var low = 0;
        var high = sessionImages.Count - 1;
        while (low <= high)
        {
            var middle = low + ((high - low) / 2);
            if (sessionImages[middle].CapturedAtUtc.UtcTicks <= targetTicks)
            {
                low = middle + 1;
            }
            else
            {
                high = middle - 1;
            }
        }

        return high;
    }

    /// <summary>
    /// Lifecycle state at the probe. Without a probe the current state is used. Otherwise the
    /// latest transition at or before the probe decides. With no such transition, `AppState` is
    /// used only if it changed at or before the probe; anything else is Unknown.
    /// </summary>
    private AppLifecycleState ResolveSessionImageAppState()
    {
        if (timelineProbeUtc is null)
        {
            return AppState;
        }

        var targetTicks = timelineProbeUtc.Value.UtcTicks;
        var transitionIndex = ResolveLifecycleTransitionIndexAtOrBefore(targetTicks);
        if (transitionIndex >= 0)
        {
            return lifecycleTransitions[transitionIndex].State;
        }

        var appChangedUtc = AppStateChangedUtc;
        if (appChangedUtc is not null && appChangedUtc.Value.UtcTicks <= targetTicks)
        {
            return AppState;
        }

        return AppLifecycleState.Unknown;
    }

    /// <summary>
    /// Same upper-bound search as for images, run over `lifecycleTransitions`, and it likewise
    /// returns -1 when nothing is early enough.
    /// </summary>
    private int ResolveLifecycleTransitionIndexAtOrBefore(long targetTicks)
    {
        var low = 0;
        var high = lifecycleTransitions.Count - 1;
        while (low <= high)
        {
            var middle = low + ((high - low) / 2);
            if (lifecycleTransitions[middle].TimestampUtc.UtcTicks <= targetTicks)
            {
                low = middle + 1;
            }
            else
            {
                high = middle - 1;
            }
        }

        return high;
    }

    /// <summary>
    /// Keeps the user's selection when there are no annotations, no probe, or chart annotations are
    /// hidden. Otherwise the shortest annotation containing the probe wins, and ties go to the
    /// later start. Example: A 10:00–10:10 and B 10:04–10:06 with the probe at 10:05 give B.
    /// </summary>
    private string? ResolveCurrentAnnotationId()
    {
        if (annotations.Count == 0 || timelineProbeUtc is null || !showMetricChartAnnotations)
        {
            return selectedAnnotationId;
        }

        var targetUtc = timelineProbeUtc.Value;
        var containingAnnotation = annotations
            .Where(annotation => AnnotationContainsTimestamp(annotation, targetUtc))
            .OrderBy(annotation => (annotation.EndUtc ?? annotation.StartUtc) - annotation.StartUtc)
            .ThenByDescending(annotation => annotation.StartUtc)
            .FirstOrDefault();
        if (containingAnnotation is not null)
        {
            return containingAnnotation.AnnotationId;
        }

        // No annotation contains the probe at this point, so the one with the smallest gap wins
        // and ties go to the earlier start. The list is non-empty, so this returns an id.
        return annotations
            .OrderBy(annotation => ResolveAnnotationDistance(annotation, targetUtc))
            .ThenBy(annotation => annotation.StartUtc)
            .Select(annotation => annotation.AnnotationId)
            .FirstOrDefault();
    }

    /// <summary>
    /// The id is compared exactly as given, without trimming, so a padded id finds nothing here.
    /// </summary>
    private bool TryGetAnnotation(string? annotationId, out SessionAnnotation? annotation)
    {
        annotation = null;
        if (string.IsNullOrWhiteSpace(annotationId))
        {
            return false;
        }

        annotation = annotations.FirstOrDefault(candidate =>
            string.Equals(candidate.AnnotationId, annotationId, StringComparison.Ordinal));
        return annotation is not null;
    }

    /// <summary>
    /// Centres focus on the midpoint of a ranged annotation, for example 10:00:00–10:00:10 focuses
    /// 10:00:05. A missing or non-positive range focuses the start.
    /// </summary>
    private static DateTimeOffset BuildAnnotationFocusTimestamp(SessionAnnotation annotation)
    {
        return annotation.EndUtc is null || annotation.EndUtc <= annotation.StartUtc
            ? annotation.StartUtc
            : annotation.StartUtc.AddTicks((annotation.EndUtc.Value - annotation.StartUtc).Ticks / 2);
    }

    /// <summary>
    /// Both ends are inclusive, and an annotation without an end is treated as a single instant.
    /// </summary>
    private static bool AnnotationContainsTimestamp(SessionAnnotation annotation, DateTimeOffset targetUtc)
    {
        var endUtc = annotation.EndUtc ?? annotation.StartUtc;
        return annotation.StartUtc <= targetUtc && endUtc >= targetUtc;
    }

    /// <summary>
    /// Gap to the nearer edge: time until the start when the target is before it, time since the
    /// end when after, and zero inside.
    /// </summary>
    private static TimeSpan ResolveAnnotationDistance(SessionAnnotation annotation, DateTimeOffset targetUtc)
    {
        if (AnnotationContainsTimestamp(annotation, targetUtc))
        {
            return TimeSpan.Zero;
        }

        var endUtc = annotation.EndUtc ?? annotation.StartUtc;
        return targetUtc < annotation.StartUtc
            ? annotation.StartUtc - targetUtc
            : targetUtc - endUtc;
    }

    private static bool IsFpsChannel(
        IReadOnlyDictionary<byte, SessionMetricChannel> channels,
        byte channelId)
    {
        return HostMetricChannelClassification.IsFpsChannel(channels, channelId);
    }

    /// <summary>
    /// Label rules: "Channel N" appears when metadata or the name is missing. Otherwise the group
    /// is prefixed as "group: name" unless the group is blank or the name already starts with the
    /// group followed by a space or colon, compared case-insensitively. Example: group "Memory"
    /// keeps "Memory heap" and turns "Heap" into "Memory: Heap".
    /// </summary>
    private static string ResolveTelemetryLegendLabel(
        IReadOnlyDictionary<byte, SessionMetricChannel> channels,
        byte channelId)
    {
        if (!channels.TryGetValue(channelId, out var metadata))
        {
            return $"Channel {channelId}";
        }

        var name = string.IsNullOrWhiteSpace(metadata.Name)
            ? $"Channel {channelId}"
            : metadata.Name.Trim();
        var group = metadata.Group?.Trim();
        return string.IsNullOrWhiteSpace(group) ||
               name.StartsWith(group + " ", StringComparison.OrdinalIgnoreCase) ||
               name.StartsWith(group + ":", StringComparison.OrdinalIgnoreCase)
            ? name
            : $"{group}: {name}";
    }

    /// <summary>
    /// The metadata colour wins when it parses. An `ArgumentException` from parsing is swallowed so
    /// the channel falls back to the palette instead of failing the legend.
    /// </summary>
    private static Microsoft.Maui.Graphics.Color ResolveTelemetryLegendColor(
        IReadOnlyDictionary<byte, SessionMetricChannel> channels,
        byte channelId)
    {
        if (channels.TryGetValue(channelId, out var metadata))
        {
            try
            {
                return Microsoft.Maui.Graphics.Color.FromArgb(metadata.ColorHex);
            }
            catch (ArgumentException)
            {
            }
        }

        var defaults = new[]
        {
            Microsoft.Maui.Graphics.Color.FromArgb("#FA441F"),
            Microsoft.Maui.Graphics.Color.FromArgb("#22C55E"),
            Microsoft.Maui.Graphics.Color.FromArgb("#EAB308"),
            Microsoft.Maui.Graphics.Color.FromArgb("#EF4444"),
            Microsoft.Maui.Graphics.Color.FromArgb("#A1A1AA")
        };
        // Palette slot is the channel id modulo the palette size, for example channel 7 uses slot
        // 2, so colours repeat every five channels.
        return defaults[channelId % defaults.Length];
    }

    /// <summary>
    /// Historical snapshots are never live. Otherwise the session counts as live unless its status
    /// contains "complete", "error" or "closed" in any case, so "Completed" is not live and a null
    /// status is live.
    /// </summary>
    private static bool DetermineIsLive(AppSessionSnapshot snapshot)
    {
        if (snapshot.IsHistorical)
        {
            return false;
        }

        var status = snapshot.Status ?? string.Empty;
        return !status.Contains("complete", StringComparison.OrdinalIgnoreCase) &&
               !status.Contains("error", StringComparison.OrdinalIgnoreCase) &&
               !status.Contains("closed", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Analysis toggles are offered only for replay sessions that actually have samples on a
    /// matching channel.
    /// </summary>
    public bool CanToggleFpsTelemetryAnalysis => !IsLive && HasFpsTelemetryMetrics;

    public bool CanToggleMemoryTelemetryAnalysis => !IsLive && HasMemoryTelemetryMetrics;

    /// <summary>
    /// True whenever any kind is recorded as running; the toggle refuses new requests while it is
    /// set, so only one analysis runs through it at a time.
    /// </summary>
    public bool IsTelemetryAnalysisRunning => runningTelemetryAnalysisKind.HasValue;

    public bool IsFpsTelemetryAnalysisRunning
        => runningTelemetryAnalysisKind == TelemetryAnalysisKind.FpsDrop;

    public bool IsMemoryTelemetryAnalysisRunning
        => runningTelemetryAnalysisKind == TelemetryAnalysisKind.MemorySpike;

    public bool HasFpsTelemetryAnalysisEvents
        => telemetryAnalysisEvents.Any(analysisEvent => analysisEvent.Kind == TelemetryAnalysisKind.FpsDrop);

    public bool HasMemoryTelemetryAnalysisEvents
        => telemetryAnalysisEvents.Any(analysisEvent => analysisEvent.Kind == TelemetryAnalysisKind.MemorySpike);

    public bool HasVisibleTelemetryAnalysisEvents => visibleTelemetryAnalysisEvents.Count > 0;

    /// <summary>
    /// Running state outranks the show flag, so the text reads "Analyzing" even if the overlay is
    /// also shown.
    /// </summary>
    public string FpsTelemetryAnalysisActionDescription
        => IsFpsTelemetryAnalysisRunning
            ? "Analyzing FPS drops..."
            : showMetricChartFpsAnalysis
                ? "Hide detected FPS drops"
                : "Analyze FPS drops";

    public string MemoryTelemetryAnalysisActionDescription
        => IsMemoryTelemetryAnalysisRunning
            ? "Analyzing memory spikes..."
            : showMetricChartMemoryAnalysis
                ? "Hide detected memory spikes"
                : "Analyze memory spikes";

    /// <summary>
    /// Acts as a show/hide switch for one analysis kind. It refuses when live or while any analysis
    /// runs, and hides the overlay if it is already shown. Otherwise it analyses only if this kind
    /// has no cached result, fails when no events of the kind exist, and then shows them. The
    /// visible list is refreshed before notifications are raised, so bindings read the updated
    /// list.
    /// </summary>
    public async Task<OperationResult> ToggleTelemetryAnalysisAsync(
        TelemetryAnalysisKind kind,
        IProgress<TelemetryAnalysisProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        if (IsLive)
        {
            return OperationResult.Failure("Telemetry analysis is available for replay sessions only.");
        }

        if (IsTelemetryAnalysisRunning)
        {
            return OperationResult.Failure("Telemetry analysis is already running.");
        }

        if (kind == TelemetryAnalysisKind.FpsDrop && showMetricChartFpsAnalysis)
        {
            showMetricChartFpsAnalysis = false;
            RefreshVisibleTelemetryAnalysisEvents();
            NotifyTelemetryAnalysisStateChanged();
            return OperationResult.Success("Hid FPS drop events.");
        }

        if (kind == TelemetryAnalysisKind.MemorySpike && showMetricChartMemoryAnalysis)
        {
            showMetricChartMemoryAnalysis = false;
            RefreshVisibleTelemetryAnalysisEvents();
            NotifyTelemetryAnalysisStateChanged();
            return OperationResult.Success("Hid memory spike events.");
        }

        if (!HasAnalyzedTelemetryAnalysis(kind))
        {
            // A failed analysis is returned unchanged, and the show flags stay off.
            var analyzeResult = await AnalyzeTelemetryAsync(kind, progress, cancellationToken);
            if (!analyzeResult.IsSuccess)
            {
                return analyzeResult;
            }
        }

        // Counts every cached event of this kind, not only the visible ones, to decide whether
        // showing is worthwhile.
        var eventCount = telemetryAnalysisEvents.Count(analysisEvent => analysisEvent.Kind == kind);
        if (eventCount == 0)
        {
            return OperationResult.Failure(
                kind == TelemetryAnalysisKind.FpsDrop
                    ? "No major FPS drops were detected."
                    : "No major memory spikes were detected.");
        }

        if (kind == TelemetryAnalysisKind.FpsDrop)
        {
            showMetricChartFpsAnalysis = true;
        }
        else
        {
            showMetricChartMemoryAnalysis = true;
        }

        RefreshVisibleTelemetryAnalysisEvents();
        NotifyTelemetryAnalysisStateChanged();
        return kind == TelemetryAnalysisKind.FpsDrop
            ? OperationResult.Success($"Showing {eventCount} FPS drop event(s).")
            : OperationResult.Success($"Showing {eventCount} memory spike event(s).");
    }

    /// <summary>
    /// The trimmed id is stored and announced even when no event matches it. A blank id clears the
    /// selection and, if requested, the probe. An unknown id returns false without moving the
    /// probe. A match moves the probe to the event's focus time when `updateTimelineProbe` is set.
    /// </summary>
    public bool TrySelectTelemetryAnalysisEvent(
        string? eventId,
        bool updateTimelineProbe,
        out TelemetryAnalysisEventViewModel? analysisEvent)
    {
        analysisEvent = null;
        var resolvedEventId = string.IsNullOrWhiteSpace(eventId) ? null : eventId.Trim();
        selectedTelemetryAnalysisEventId = resolvedEventId;
        OnPropertyChanged(nameof(SelectedTelemetryAnalysisEventId));
        if (string.IsNullOrWhiteSpace(resolvedEventId))
        {
            if (updateTimelineProbe)
            {
                SetTimelineProbeTimestamp(null);
            }

            return false;
        }

        analysisEvent = telemetryAnalysisEvents.FirstOrDefault(candidate =>
            string.Equals(candidate.EventId, resolvedEventId, StringComparison.Ordinal));
        if (analysisEvent is null)
        {
            return false;
        }

        if (updateTimelineProbe)
        {
            SetTimelineProbeTimestamp(analysisEvent.FocusUtc);
        }

        return true;
    }

    /// <summary>
    /// Idempotent: the legend is rebuilt only on the first call that turns annotations on.
    /// </summary>
    public void EnsureMetricChartAnnotationsVisible()
    {
        if (showMetricChartAnnotations)
        {
            return;
        }

        showMetricChartAnnotations = true;
        RefreshTelemetryLegend();
    }

    /// <summary>
    /// Scans every metric sample on each read, so the cost grows with chart size.
    /// </summary>
    private bool HasFpsTelemetryMetrics
        => MetricChart.Metrics.Any(sample => IsFpsChannel(MetricChart.Channels, sample.ChannelId));

    private bool HasMemoryTelemetryMetrics
        => MetricChart.Metrics.Any(sample =>
            HostMetricChannelClassification.IsMemoryChannel(MetricChart.Channels, sample.ChannelId));

    /// <summary>
    /// Drops cached results and analysed flags together, so the next toggle re-runs analysis. It
    /// raises no change notifications itself.
    /// </summary>
    private void ResetTelemetryAnalysisEvents()
    {
        telemetryAnalysisEvents = [];
        visibleTelemetryAnalysisEvents = [];
        hasAnalyzedFpsTelemetry = false;
        hasAnalyzedMemoryTelemetry = false;
        runningTelemetryAnalysisKind = null;
        showMetricChartFpsAnalysis = false;
        showMetricChartMemoryAnalysis = false;
        selectedTelemetryAnalysisEventId = null;
    }
}
