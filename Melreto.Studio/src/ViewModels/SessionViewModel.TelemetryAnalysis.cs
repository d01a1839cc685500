/*
 * Runs FPS-drop and memory-spike analyses over the session's metric chart, turns each detected
 * window into an event view model, and merges the results into one shared event list that is
 * capped and sorted. AnalyzeTelemetryAsync marks a kind as running and builds events on a worker
 * task through BuildTelemetryAnalysisEvents. SetTelemetryAnalysisEvents then replaces that kind's
 * events, drops a selection whose event is gone and recomputes the subset shown by the chart
 * toggles. The fields telemetryAnalysisEvents, visibleTelemetryAnalysisEvents,
 * selectedTelemetryAnalysisEventId, the per-kind analyzed flags and the running kind are shared by
 * all of these steps, and NotifyTelemetryAnalysisStateChanged republishes them together. The
 * summary marker's colors are also resolved from the current theme and reapplied when the theme
 * changes.
 */
using Melreto.Studio.Mvvm;
using Melreto.Studio.Preferences;
using Melreto.Studio.Theming;
using Melreto.Host;
using Melreto.Host.Rendering;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Controls;
using Microsoft.Maui.ApplicationModel.Communication;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Media;
using System.Linq;

namespace Melreto.Studio.ViewModels;

internal sealed partial class SessionViewModel : BaseViewModel
{
    /// <summary>
    /// Removes every memory-spike event and resets the memory analyzed flag and chart toggle. It
    /// returns early when there is no memory state to clear, so an unneeded call rebuilds nothing
    /// and raises no property changes.
    /// </summary>
    public void InvalidateMemoryTelemetryAnalysis()
    {
        if (!hasAnalyzedMemoryTelemetry
            && !showMetricChartMemoryAnalysis
            && telemetryAnalysisEvents.All(analysisEvent => analysisEvent.Kind != TelemetryAnalysisKind.MemorySpike))
        {
            return;
        }

        telemetryAnalysisEvents = telemetryAnalysisEvents
            .Where(analysisEvent => analysisEvent.Kind != TelemetryAnalysisKind.MemorySpike)
            .ToArray();
        hasAnalyzedMemoryTelemetry = false;
        showMetricChartMemoryAnalysis = false;

        // The selected event may have been a memory spike that was just removed. In that case the
        // selection is cleared so it never points at a missing event. Ids are compared ordinally.
        if (selectedTelemetryAnalysisEventId is not null
            && telemetryAnalysisEvents.All(analysisEvent => !string.Equals(analysisEvent.EventId, selectedTelemetryAnalysisEventId, StringComparison.Ordinal)))
        {
            selectedTelemetryAnalysisEventId = null;
        }

        RefreshVisibleTelemetryAnalysisEvents();
        NotifyTelemetryAnalysisStateChanged();
    }

    private async Task<OperationResult> AnalyzeTelemetryAsync(
        TelemetryAnalysisKind kind,
        IProgress<TelemetryAnalysisProgress>? progress,
        CancellationToken cancellationToken)
    {
        // Reads the chart once on the calling thread, so the worker task uses that reference and
        // does not read the MetricChart property itself.
        var chart = MetricChart;
        SetTelemetryAnalysisRunning(kind);
        try
        {
            // Step 0 of 2. BuildTelemetryAnalysisEvents reports steps 1 and 2 from the worker.
            progress?.Report(new TelemetryAnalysisProgress(ResolveTelemetryAnalysisProgressText(kind), 0, 2));
            // Passing the token to Task.Run means an already-cancelled token cancels the task
            // before it starts, which surfaces as an OperationCanceledException and is caught
            // below.
            var analysisEvents = await Task.Run(
                () => BuildTelemetryAnalysisEvents(kind, chart, progress, cancellationToken),
                cancellationToken);
            // Checked again after the await so that a cancellation arriving as the work finishes
            // discards the results instead of committing them.
            cancellationToken.ThrowIfCancellationRequested();
            SetTelemetryAnalysisEvents(kind, analysisEvents);
            return OperationResult.Success("Telemetry analysis complete.");
        }
        catch (OperationCanceledException)
        {
            // This handler must come before the general Exception handler, so that cancellation
            // gets its own message and is not reported as an analysis error.
            return OperationResult.Failure("Telemetry analysis was cancelled.");
        }
        catch (Exception ex)
        {
            return OperationResult.Failure($"Unable to analyze telemetry: {ex.Message}");
        }
        finally
        {
            // Clearing the running kind also raises every analysis property change.
            // SetTelemetryAnalysisEvents raises none itself, so this call is also what publishes
            // the new events.
            SetTelemetryAnalysisRunning(null);
        }
    }

    private IReadOnlyList<TelemetryAnalysisEventViewModel> BuildTelemetryAnalysisEvents(
        TelemetryAnalysisKind kind,
        HostMetricChartState? chart,
        IProgress<TelemetryAnalysisProgress>? progress,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        progress?.Report(new TelemetryAnalysisProgress(ResolveTelemetryAnalysisProgressText(kind), 1, 2));

        // Each kind is ranked by severity, highest first, and cut to its own maximum before the
        // merge. An unknown kind yields no candidates.
        var candidates = kind switch
        {
            TelemetryAnalysisKind.FpsDrop => BuildFpsAnalysisCandidates(chart, cancellationToken)
                .OrderByDescending(candidate => candidate.Event.Severity)
                .Take(MaximumFpsAnalysisEvents)
                .ToArray(),
            TelemetryAnalysisKind.MemorySpike => BuildMemoryAnalysisCandidates(chart, cancellationToken)
                .OrderByDescending(candidate => candidate.Event.Severity)
                .Take(MaximumMemoryAnalysisEvents)
                .ToArray(),
            _ => [],
        };

        cancellationToken.ThrowIfCancellationRequested();
        progress?.Report(new TelemetryAnalysisProgress("Finalizing telemetry analysis...", 2, 2));
        // The final list is chronological, with ties broken by ordinal title, so equal inputs
        // always produce the same order.
        return candidates
            .OrderBy(candidate => candidate.Event.StartUtc)
            .ThenBy(candidate => candidate.Event.Title, StringComparer.Ordinal)
            .Select(candidate => candidate.Event)
            .ToArray();
    }

    private void SetTelemetryAnalysisEvents(
        TelemetryAnalysisKind kind,
        IReadOnlyList<TelemetryAnalysisEventViewModel> analysisEvents)
    {
        // Removes the previous events of this kind, adds the new ones, keeps the
        // MaximumTelemetryAnalysisEvents highest severities across both kinds and then sorts by
        // time. Severity is compared as a raw number: for FPS it is how many frames per second the
        // minimum falls below 60, and for memory it is the growth in MiB.
        telemetryAnalysisEvents = telemetryAnalysisEvents
            .Where(analysisEvent => analysisEvent.Kind != kind)
            .Concat(analysisEvents)
            .OrderByDescending(analysisEvent => analysisEvent.Severity)
            .Take(MaximumTelemetryAnalysisEvents)
            .OrderBy(analysisEvent => analysisEvent.StartUtc)
            .ThenBy(analysisEvent => analysisEvent.Title, StringComparer.Ordinal)
            .ToArray();

        // The flag is set even when the analysis found no events, which marks the kind as
        // analyzed.
        if (kind == TelemetryAnalysisKind.FpsDrop)
        {
            hasAnalyzedFpsTelemetry = true;
        }
        else if (kind == TelemetryAnalysisKind.MemorySpike)
        {
            hasAnalyzedMemoryTelemetry = true;
        }

        // A selection survives re-analysis only when an identical window produces the same id
        // again, because ids are built from times, channel and metric text.
        if (selectedTelemetryAnalysisEventId is not null
            && telemetryAnalysisEvents.All(analysisEvent => !string.Equals(analysisEvent.EventId, selectedTelemetryAnalysisEventId, StringComparison.Ordinal)))
        {
            selectedTelemetryAnalysisEventId = null;
        }

        RefreshVisibleTelemetryAnalysisEvents();
    }

    /// <summary>
    /// Any kind other than the two known ones reports false.
    /// </summary>
    private bool HasAnalyzedTelemetryAnalysis(TelemetryAnalysisKind kind)
        => kind switch
        {
            TelemetryAnalysisKind.FpsDrop => hasAnalyzedFpsTelemetry,
            TelemetryAnalysisKind.MemorySpike => hasAnalyzedMemoryTelemetry,
            _ => false,
        };

    /// <summary>
    /// A null kind means no analysis is running.
    /// </summary>
    private void SetTelemetryAnalysisRunning(TelemetryAnalysisKind? kind)
    {
        runningTelemetryAnalysisKind = kind;
        NotifyTelemetryAnalysisStateChanged();
    }

    /// <summary>
    /// Every kind other than FpsDrop gets the memory text.
    /// </summary>
    private static string ResolveTelemetryAnalysisProgressText(TelemetryAnalysisKind kind)
        => kind == TelemetryAnalysisKind.FpsDrop
            ? "Scanning telemetry for FPS drops..."
            : "Scanning telemetry for memory spikes...";

    /// <summary>
    /// An event is visible only while its kind's chart toggle is on, so turning a toggle off hides
    /// those events without removing them from telemetryAnalysisEvents.
    /// </summary>
    private void RefreshVisibleTelemetryAnalysisEvents()
    {
        visibleTelemetryAnalysisEvents = telemetryAnalysisEvents
            .Where(analysisEvent =>
                (analysisEvent.Kind == TelemetryAnalysisKind.FpsDrop && showMetricChartFpsAnalysis)
                || (analysisEvent.Kind == TelemetryAnalysisKind.MemorySpike && showMetricChartMemoryAnalysis))
            .ToArray();
    }

    /// <summary>
    /// Every derived analysis property is raised on each change, so callers never have to track
    /// which of them changed.
    /// </summary>
    private void NotifyTelemetryAnalysisStateChanged()
    {
        OnPropertyChanged(nameof(TelemetryAnalysisEvents));
        OnPropertyChanged(nameof(VisibleTelemetryAnalysisEvents));
        OnPropertyChanged(nameof(SelectedTelemetryAnalysisEventId));
        OnPropertyChanged(nameof(ShowMetricChartFpsAnalysis));
        OnPropertyChanged(nameof(ShowMetricChartMemoryAnalysis));
        OnPropertyChanged(nameof(CanToggleFpsTelemetryAnalysis));
        OnPropertyChanged(nameof(CanToggleMemoryTelemetryAnalysis));
        OnPropertyChanged(nameof(IsTelemetryAnalysisRunning));
        OnPropertyChanged(nameof(IsFpsTelemetryAnalysisRunning));
        OnPropertyChanged(nameof(IsMemoryTelemetryAnalysisRunning));
        OnPropertyChanged(nameof(HasFpsTelemetryAnalysisEvents));
        OnPropertyChanged(nameof(HasMemoryTelemetryAnalysisEvents));
        OnPropertyChanged(nameof(HasVisibleTelemetryAnalysisEvents));
        OnPropertyChanged(nameof(FpsTelemetryAnalysisActionDescription));
        OnPropertyChanged(nameof(MemoryTelemetryAnalysisActionDescription));
    }

    private IReadOnlyList<TelemetryAnalysisCandidate> BuildFpsAnalysisCandidates(
        HostMetricChartState? chart,
        CancellationToken cancellationToken)
    {
        // The null-forgiving chart! below relies on the analyzer returning no windows for a null
        // chart. With windows and a null chart, reading chart.Channels would throw.
        var analysisWindows = HostFpsDropTelemetryAnalysis.AnalyzeFpsDrops(chart);
        var candidates = new List<TelemetryAnalysisCandidate>(analysisWindows.Count);
        foreach (var analysisWindow in analysisWindows)
        {
            // Cancellation is checked once per window, so a long list of windows can be
            // interrupted part way through.
            cancellationToken.ThrowIfCancellationRequested();
            candidates.Add(CreateFpsAnalysisCandidate(chart!, analysisWindow));
        }

        return candidates;
    }

    private IReadOnlyList<TelemetryAnalysisCandidate> BuildMemoryAnalysisCandidates(
        HostMetricChartState? chart,
        CancellationToken cancellationToken)
    {
        // The thresholds are read from the user preferences each time the analysis runs. Changing
        // a preference has no effect on events that were already built.
        var options = HostMemorySpikeTelemetryAnalysisOptions.FromPreferenceValues(
            userPreferences.MemorySpikeMinimumIncreasePercent,
            userPreferences.MemorySpikeMinimumIncreaseMegabytes);
        var analysisWindows = HostMemorySpikeTelemetryAnalysis.AnalyzeMemorySpikes(chart, options);
        var candidates = new List<TelemetryAnalysisCandidate>(analysisWindows.Count);
        foreach (var analysisWindow in analysisWindows)
        {
            cancellationToken.ThrowIfCancellationRequested();
            candidates.Add(CreateMemoryAnalysisCandidate(chart!, analysisWindow));
        }

        return candidates;
    }

    private TelemetryAnalysisCandidate CreateFpsAnalysisCandidate(
        HostMetricChartState chart,
        HostFpsDropAnalysisWindow analysisWindow)
    {
        var channelId = analysisWindow.ChannelId;
        var channelName = ResolveMetricChannelName(chart.Channels, channelId);
        // Negative sample values are clamped to zero. For example, a baseline of 58 and a minimum
        // of 12 give the title "FPS drop: 12 FPS", the severity "Critical" and a severity value of
        // 48.
        var baselineFps = Math.Max(0, analysisWindow.Baseline.Value);
        var minimumFps = Math.Max(0, analysisWindow.Minimum.Value);
        var metricDisplay = $"{minimumFps} FPS";
        var title = $"FPS drop: {minimumFps} FPS";
        var summary = $"{channelName} dropped from {baselineFps} FPS to {minimumFps} FPS.";
        // Times are shown in local time as HH:mm:ss. The event itself keeps its times in UTC.
        var detailText = $"{channelName} dropped from {baselineFps} FPS at {analysisWindow.Baseline.CapturedAtUtc.ToLocalTime():HH:mm:ss} " +
            $"to {minimumFps} FPS at {analysisWindow.Minimum.CapturedAtUtc.ToLocalTime():HH:mm:ss}. " +
            "The marker highlights the high-to-low drop boundary.";
        var analysisEvent = CreateTelemetryAnalysisEvent(
            TelemetryAnalysisKind.FpsDrop,
            channelId,
            channelName,
            analysisWindow.StartUtc,
            analysisWindow.EndUtc,
            analysisWindow.Minimum.CapturedAtUtc,
            title,
            summary,
            metricDisplay,
            ResolveFpsSeverityDisplay(minimumFps),
            detailText,
            Math.Max(0, 60 - minimumFps));
        return new TelemetryAnalysisCandidate(analysisEvent);
    }

    private TelemetryAnalysisCandidate CreateMemoryAnalysisCandidate(
        HostMetricChartState chart,
        HostMemorySpikeAnalysisWindow analysisWindow)
    {
        var channelId = analysisWindow.ChannelId;
        var channelName = ResolveMetricChannelName(chart.Channels, channelId);
        var peak = analysisWindow.Peak;
        var deltaBytes = analysisWindow.DeltaBytes;
        // For example, a growth of 314572800 bytes is 300 MiB, which displays as "300 MB", is
        // rated "Severe" and has a severity value of 300.
        var metricDisplay = FormatTelemetryBytes(deltaBytes);
        var title = $"{channelName} spike: +{metricDisplay}";
        var summary = $"{channelName} increased by {metricDisplay} near {peak.CapturedAtUtc.ToLocalTime():HH:mm:ss}.";
        var detailText = BuildMemorySpikeDetailText(channelName, analysisWindow);
        var analysisEvent = CreateTelemetryAnalysisEvent(
            TelemetryAnalysisKind.MemorySpike,
            channelId,
            channelName,
            analysisWindow.StartUtc,
            analysisWindow.EndUtc,
            peak.CapturedAtUtc,
            title,
            summary,
            $"+{metricDisplay}",
            ResolveMemorySeverityDisplay(deltaBytes),
            detailText,
            deltaBytes / (1024d * 1024d));
        return new TelemetryAnalysisCandidate(analysisEvent);
    }

    private TelemetryAnalysisEventViewModel CreateTelemetryAnalysisEvent(
        TelemetryAnalysisKind kind,
        byte channelId,
        string channelName,
        DateTimeOffset startUtc,
        DateTimeOffset endUtc,
        DateTimeOffset focusUtc,
        string title,
        string summary,
        string metricDisplay,
        string severityDisplay,
        string detailText,
        double severity)
    {
        // Every time is converted to UTC. An end that is not strictly after the start is replaced
        // by start plus TelemetryAnalysisEventDuration, so every event has a positive span.
        var normalizedStartUtc = startUtc.ToUniversalTime();
        var normalizedEndUtc = endUtc > startUtc
            ? endUtc.ToUniversalTime()
            : startUtc.ToUniversalTime().Add(TelemetryAnalysisEventDuration);
        // The focus time is clamped into the span, so a peak sample outside the window still lands
        // on the marker.
        var normalizedFocusUtc = ClampToEventRange(focusUtc.ToUniversalTime(), normalizedStartUtc, normalizedEndUtc);
        // The id is built from the normalized times, so the same window maps to the same id
        // regardless of the offset of the input values.
        return new TelemetryAnalysisEventViewModel(
            BuildTelemetryAnalysisEventId(kind, channelId, normalizedStartUtc, normalizedEndUtc, metricDisplay),
            kind,
            channelId,
            channelName,
            normalizedStartUtc,
            normalizedEndUtc,
            normalizedFocusUtc,
            title,
            summary,
            metricDisplay,
            severityDisplay,
            detailText,
            BuildTelemetryAnalysisInvestigationPrompt(kind, title, summary, detailText, normalizedFocusUtc),
            severity);
    }

    private string BuildTelemetryAnalysisInvestigationPrompt(
        TelemetryAnalysisKind kind,
        string title,
        string summary,
        string detailText,
        DateTimeOffset focusUtc)
    {
        // The evidence window around the focus time is ±20 seconds for FPS drops and ±45 seconds
        // for memory spikes.
        var windowSeconds = kind == TelemetryAnalysisKind.FpsDrop ? 20 : 45;
        var lines = new[]
        {
            "Investigate this Melreto Studio replay telemetry event.",
            string.Empty,
            "Session:",
            $"- Session ID: {SessionId}",
            $"- App: {AppDisplayName}",
            $"- App ID: {AppId}",
            $"- Platform: {OperatingSystemDisplay}",
            $"- Replay source: {SessionSourceDisplay}",
            string.Empty,
            "Telemetry event:",
            $"- Type: {(kind == TelemetryAnalysisKind.FpsDrop ? "FPS drop" : "Memory spike")}",
            $"- Title: {title}",
            $"- Summary: {summary}",
            $"- Detail: {detailText}",
            $"- Focus time UTC: {focusUtc:O}",
            $"- Focus time local: {focusUtc.ToLocalTime():yyyy-MM-dd HH:mm:ss zzz}",
            string.Empty,
            "Please use the Melreto Studio MCP tools to inspect the session around this event.",
            $"Start with logs, telemetry, app state, screenshots, visual tree snapshots, and artifacts within +/- {windowSeconds} seconds of the focus time.",
            "Identify likely causes, supporting evidence, and any follow-up data needed before proposing a fix.",
        };
        // The prompt lines are joined with the platform's newline.
        return string.Join(Environment.NewLine, lines);
    }

    private static string BuildTelemetryAnalysisEventId(
        TelemetryAnalysisKind kind,
        byte channelId,
        DateTimeOffset startUtc,
        DateTimeOffset endUtc,
        string metricDisplay)
        => $"{kind}-{channelId}-{startUtc.UtcTicks}-{endUtc.UtcTicks}-{BuildStableTelemetryAnalysisHash(metricDisplay):x}";

    /// <summary>
    /// Uses a deterministic polynomial hash instead of string.GetHashCode, which is randomized per
    /// process in .NET, so ids stay the same across runs. For example, "A" gives 17*31+65 = 592.
    /// Overflow wraps silently inside the unchecked block.
    /// </summary>
    private static int BuildStableTelemetryAnalysisHash(string value)
    {
        unchecked
        {
            var hash = 17;
            foreach (var ch in value)
            {
                hash = (hash * 31) + ch;
            }

            return hash;
        }
    }

    /// <summary>
    /// Assumes startUtc is not after endUtc, which CreateTelemetryAnalysisEvent guarantees.
    /// </summary>
    private static DateTimeOffset ClampToEventRange(DateTimeOffset focusUtc, DateTimeOffset startUtc, DateTimeOffset endUtc)
    {
        if (focusUtc < startUtc)
        {
            return startUtc;
        }

        return focusUtc > endUtc ? endUtc : focusUtc;
    }

    private static string BuildMemorySpikeDetailText(string channelName, HostMemorySpikeAnalysisWindow analysisWindow)
    {
        var baseline = analysisWindow.Baseline;
        var peak = analysisWindow.Peak;
        var riseDurationDisplay = BuildDurationDisplay(analysisWindow.EndUtc - analysisWindow.StartUtc);
        var detail = $"{channelName} increased from {FormatTelemetryBytes(baseline.Value)} to {FormatTelemetryBytes(peak.Value)} at {peak.CapturedAtUtc.ToLocalTime():HH:mm:ss}. " +
            $"The marker is focused on the {riseDurationDisplay} rise/peak window; the baseline sample was captured at {baseline.CapturedAtUtc.ToLocalTime():HH:mm:ss}.";
        // The retention sentence is added only when the window has a RetainedUntilUtc value. Its
        // duration is measured from the peak sample, not from the end of the window.
        if (analysisWindow.RetainedUntilUtc is not { } retainedUntilUtc)
        {
            return detail;
        }

        var retainedDurationDisplay = BuildDurationDisplay(retainedUntilUtc - peak.CapturedAtUtc);
        return $"{detail} Memory stayed elevated after the highlighted spike until {retainedUntilUtc.ToLocalTime():HH:mm:ss} ({retainedDurationDisplay} after the peak).";
    }

    /// <summary>
    /// Falls back to "Channel 5" (for id 5) when the id is missing from the dictionary or its name
    /// is blank. Otherwise the name is trimmed.
    /// </summary>
    private static string ResolveMetricChannelName(IReadOnlyDictionary<byte, SessionMetricChannel> channels, byte channelId)
    {
        return channels.TryGetValue(channelId, out var channel) && !string.IsNullOrWhiteSpace(channel.Name)
            ? channel.Name.Trim()
            : $"Channel {channelId}";
    }

    /// <summary>
    /// Below 20 FPS is Critical, 20 to 29 is Severe, and 30 or more is Major.
    /// </summary>
    private static string ResolveFpsSeverityDisplay(long fps)
    {
        if (fps < 20)
        {
            return "Critical";
        }

        return fps >= 30 ? "Major" : "Severe";
    }

    /// <summary>
    /// The thresholds use binary megabytes: 512 MiB or more is Critical, 256 MiB or more is Severe,
    /// and anything less is Major.
    /// </summary>
    private static string ResolveMemorySeverityDisplay(long deltaBytes)
    {
        var mebibytes = deltaBytes / (1024d * 1024d);
        if (mebibytes >= 512)
        {
            return "Critical";
        }

        return mebibytes >= 256 ? "Severe" : "Major";
    }

    /// <summary>
    /// Values below 1024 MiB are shown as whole MB. Larger values are shown in GB with at most one
    /// decimal, so 1536 MiB displays as "1.5 GB".
    /// </summary>
    private static string FormatTelemetryBytes(long bytes)
    {
        var megabytes = bytes / (1024d * 1024d);
        return megabytes < 1024
            ? $"{megabytes:0} MB"
            : $"{megabytes / 1024d:0.#} GB";
    }

    /// <summary>
    /// The tone is kept in summaryMarkerTone so that RefreshTheme can recolor the marker without
    /// needing the snapshot again.
    /// </summary>
    private void ApplySummaryMarker(AppSessionSnapshot snapshot)
    {
        var summaryMarker = BuildSummaryMarker(snapshot);
        summaryMarkerTone = summaryMarker.Tone;
        SummaryMarkerGlyph = summaryMarker.Glyph;
        SummaryMarkerAlertTitle = summaryMarker.Title;
        SummaryMarkerAlertMessage = summaryMarker.Message;
        ApplySummaryMarkerColors(summaryMarker.Tone);
    }

    /// <summary>
    /// Recomputes the marker colors for the stored tone and rebuilds the legend, then raises the
    /// theme-dependent chart and marker properties so bound views pick up the new theme.
    /// </summary>
    public void RefreshTheme()
    {
        ApplySummaryMarkerColors(summaryMarkerTone);
        RefreshTelemetryLegend();
        OnPropertyChanged(nameof(SummaryMarkerColor));
        OnPropertyChanged(nameof(SummaryMarkerBackgroundColor));
        OnPropertyChanged(nameof(SessionImageStateBackgroundColor));
        OnPropertyChanged(nameof(SessionImageStateForegroundColor));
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
    /// Any tone other than Danger or Warning falls through to the success colors.
    /// </summary>
    private void ApplySummaryMarkerColors(SessionSummaryMarkerTone tone)
    {
        var currentTheme = themingService.CurrentTheme;
        switch (tone)
        {
            case SessionSummaryMarkerTone.Danger:
                SummaryMarkerColor = currentTheme.Danger.ToMauiColor();
                SummaryMarkerBackgroundColor = currentTheme.DangerBackground.ToMauiColor();
                break;
            case SessionSummaryMarkerTone.Warning:
                SummaryMarkerColor = currentTheme.Warning.ToMauiColor();
                SummaryMarkerBackgroundColor = currentTheme.WarningBackground.ToMauiColor();
                break;
            default:
                SummaryMarkerColor = currentTheme.Success.ToMauiColor();
                SummaryMarkerBackgroundColor = currentTheme.SuccessBackground.ToMauiColor();
                break;
        }
    }
}
