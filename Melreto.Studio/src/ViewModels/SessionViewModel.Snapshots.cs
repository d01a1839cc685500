/*
 * Manages a session view model's content-load state, applies session snapshots to its bindable
 * properties, evicts loaded content, and builds clipboard text and a disk-usage breakdown. Load
 * state moves through Begin, progress, then one of Complete, Cancel or Fail. Each step sets its
 * backing values first and then raises every load-related property in one batch through
 * NotifySessionContentLoadStateChanged. Three public ApplySnapshot variants call one private
 * method, and its flags decide whether content and logs are re-applied. Eviction clears the same
 * load state and each content collection, then raises the matching notifications. An unsaved
 * metadata draft survives an incoming snapshot only when it differs from that snapshot and
 * CanSaveMetadata was true before the snapshot was applied.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using Melreto.Infrastructure.IOC;
using Melreto.Pairing.Models;
using Melreto.Studio.Mvvm;
using Melreto.Studio.Services;
using Melreto.Studio.Utilities;
using Melreto.Host.Rendering;
using SkiaSharp;
using Svg.Skia;

namespace Melreto.Studio.ViewModels;

internal sealed partial class SessionViewModel : BaseViewModel
{
    /// <summary>
    /// Serves as the Progress&lt;T&gt; callback in
    /// EnsureFullTelemetrySliceSelectionContentLoadedAsync. Both fractions are clamped to 0..1, so
    /// a reported 1.2 shows as 1 and -0.1 shows as 0. It leaves the loading, loaded and faulted
    /// flags untouched.
    /// </summary>
    public void ApplySessionContentLoadProgress(SessionLoadProgress progress)
    {
        SessionContentLoadStageText = progress.StageName;
        SessionContentLoadStatusText = progress.StatusText;
        SessionContentLoadOverallProgress = Math.Clamp(progress.OverallProgress, 0, 1);
        SessionContentLoadStageProgress = Math.Clamp(progress.StageProgress, 0, 1);
        NotifySessionContentLoadStateChanged();
    }

    /// <summary>
    /// Marks the content as loaded, clears the loading and faulted flags, and pins both progress
    /// bars to 1 whatever the last reported progress was.
    /// </summary>
    public void CompleteSessionContentLoading()
    {
        IsSessionContentLoaded = true;
        IsSessionContentLoading = false;
        IsSessionContentLoadFaulted = false;
        SessionContentLoadStageText = "Complete";
        SessionContentLoadStatusText = "Session content loaded.";
        SessionContentLoadOverallProgress = 1;
        SessionContentLoadStageProgress = 1;
        NotifySessionContentLoadStateChanged();
    }

    /// <summary>
    /// Unlike eviction, this leaves IsSessionContentLoaded as it is. It only stops the loading
    /// state and blanks the texts and progress values.
    /// </summary>
    public void CancelSessionContentLoading()
    {
        IsSessionContentLoading = false;
        IsSessionContentLoadFaulted = false;
        SessionContentLoadStageText = string.Empty;
        SessionContentLoadStatusText = string.Empty;
        SessionContentLoadOverallProgress = 0;
        SessionContentLoadStageProgress = 0;
        NotifySessionContentLoadStateChanged();
    }

    /// <summary>
    /// IsSessionContentLoaded and both progress values are left unchanged, so the bars keep the
    /// last reported progress. A null or whitespace message falls back to a fixed text, and any
    /// other message is trimmed.
    /// </summary>
    public void FailSessionContentLoading(string message)
    {
        IsSessionContentLoading = false;
        IsSessionContentLoadFaulted = true;
        SessionContentLoadStageText = "Load failed";
        SessionContentLoadStatusText = string.IsNullOrWhiteSpace(message)
            ? "Unable to load session content."
            : message.Trim();
        NotifySessionContentLoadStateChanged();
    }

    /// <summary>
    /// A live session's telemetry is a spool still being written, not a stored session to load.
    /// </summary>
    public bool IsTransientTelemetrySpool => IsLive;

    /// <summary>
    /// Loads the stored content (logs, telemetry, timeline records) that the slice selector reads,
    /// unless it is loaded already. A live session is never loaded: false while it has no content.
    /// </summary>
    public async Task<bool> EnsureFullTelemetrySliceSelectionContentLoadedAsync()
    {
        // A loaded session returns true with no work. A live spool is never loaded, so it returns
        // whatever the loaded flag holds and no load starts.
        if (IsSessionContentLoaded || IsTransientTelemetrySpool)
        {
            return IsSessionContentLoaded;
        }

        // Loading state is entered before the data source is resolved. Resolve runs inside the
        // try, so a failure to resolve also ends in FailSessionContentLoading rather than
        // escaping.
        BeginSessionContentLoading();
        try
        {
            // Progress<T> captures the synchronization context of the thread that creates it, so
            // progress callbacks are posted there. This method only checks whether a result came
            // back and does not otherwise use the returned value.
            var loaded = await Resolver.Resolve<ISessionDataSource>().LoadSessionAsync(
                SessionId,
                new Progress<SessionLoadProgress>(ApplySessionContentLoadProgress));
            if (loaded is null)
            {
                FailSessionContentLoading("The session could not be found on disk.");
                return false;
            }

            CompleteSessionContentLoading();
            return true;
        }
        catch (Exception exception)
        {
            // Every exception type, cancellation included, becomes the faulted state with its
            // message. Once loading has begun, this method reports failure by returning false
            // rather than throwing.
            FailSessionContentLoading(exception.Message);
            return false;
        }
    }

    /// <summary>
    /// Also raises the derived percent texts and ShowSessionContentLoadProgress. Callers must set
    /// all backing values first and call this once at the end.
    /// </summary>
    private void NotifySessionContentLoadStateChanged()
    {
        OnPropertyChanged(nameof(IsSessionContentLoaded));
        OnPropertyChanged(nameof(IsSessionContentLoading));
        OnPropertyChanged(nameof(IsSessionContentLoadFaulted));
        OnPropertyChanged(nameof(SessionContentLoadStageText));
        OnPropertyChanged(nameof(SessionContentLoadStatusText));
        OnPropertyChanged(nameof(SessionContentLoadOverallProgress));
        OnPropertyChanged(nameof(SessionContentLoadStageProgress));
        OnPropertyChanged(nameof(SessionContentLoadOverallProgressText));
        OnPropertyChanged(nameof(SessionContentLoadStageProgressText));
        OnPropertyChanged(nameof(ShowSessionContentLoadProgress));
    }

    /// <summary>
    /// P0 rounds to a whole percent using the current culture, so 0.456 shows as 46 percent. Values
    /// outside 0..1 are clamped first.
    /// </summary>
    private static string FormatProgressPercent(double progress)
        => $"{Math.Clamp(progress, 0, 1):P0}";

    /// <summary>
    /// Copies into a new array, so the caller is not affected when SessionTags is later replaced.
    /// </summary>
    public IReadOnlyList<string> GetPersistedTags()
        => SessionTags.ToArray();

    public IReadOnlyList<string> GetDraftTags()
        => ParseTags(EditableTagsText);

    public string GetDraftName()
        => NormalizeSessionName(EditableNameText) ?? string.Empty;

    /// <summary>
    /// Package ID and app name prefer the device profile's app values, trimmed, and fall back to
    /// AppId and AppDisplayName when those are blank. The App ID line always uses the AppId
    /// property. Source detail and custom properties are added only when their flags are set. Lines
    /// are joined with the platform newline.
    /// </summary>
    public string BuildCoreAppDetailsClipboardText()
    {
        DeviceApplicationProfile? app = DeviceProfile?.App;
        DeviceProfile? device = DeviceProfile?.Device;

        string packageId = string.IsNullOrWhiteSpace(app?.AppId) ? AppId : app.AppId.Trim();
        string appName = string.IsNullOrWhiteSpace(app?.AppName) ? AppDisplayName : app.AppName.Trim();
        string deviceMake = JoinNonEmpty([device?.Manufacturer, device?.Model]);
        List<string> lines = [];

        AddClipboardLine(lines, "Session name", SessionName);
        AddClipboardLine(lines, "Session ID", SessionId);
        AddClipboardLine(lines, "App name", appName);
        AddClipboardLine(lines, "App ID", AppId);
        AddClipboardLine(lines, "Package ID", packageId);
        AddClipboardLine(lines, "Version", app?.VersionName);
        AddClipboardLine(lines, "Version code", app?.VersionCode is null ? null : app.VersionCode);
        AddClipboardLine(lines, "Build number", app?.BuildNumber is null ? null : app.BuildNumber);
        AddClipboardLine(lines, "OS", OperatingSystemDisplay);
        AddClipboardLine(lines, "Device", deviceMake);
        AddClipboardLine(lines, "Device profile", SessionDeviceProfileSummaryBuilder.BuildCompactDeviceSummary(device));
        AddClipboardLine(lines, "Client", ClientName);
        AddClipboardLine(lines, "Remote", RemoteAddress);
        AddClipboardLine(lines, "Source", SessionSourceDisplay);
        if (HasReplaySourceBadge)
        {
            AddClipboardLine(lines, "Source detail", ReplaySourceBadgeDetail);
        }
        AddClipboardLine(lines, "Recorded", CreatedDisplay);
        AddClipboardLine(lines, "Last updated", LastUpdatedDisplay);
        AddClipboardLine(lines, "Duration", DurationDisplay);
        AddClipboardLine(lines, "Disk size", CacheSizeDisplay);
        AddClipboardLine(lines, "Session folder", SessionFolderPath);
        if (HasCustomProperties)
        {
            AddClipboardLine(lines, "Custom properties", CustomPropertiesDisplayText);
        }

        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Renders a two-level JSON object. Top-level keys are group headings, and their values must be
    /// objects. Nested objects and arrays are skipped, as are blank keys. A group with no printable
    /// values is dropped. Groups are separated by a blank line. For example,
    /// {"build":{"flavor":"beta","n":3},"x":5} gives "build", "  flavor: beta", "  n: 3", and "x"
    /// is skipped because its value is not an object.
    /// </summary>
    private static string BuildCustomPropertiesDisplay(JsonObject? customProperties)
    {
        if (customProperties is null || customProperties.Count == 0)
        {
            return string.Empty;
        }

        List<string> lines = [];
        foreach (KeyValuePair<string, JsonNode?> group in customProperties)
        {
            if (string.IsNullOrWhiteSpace(group.Key)
                || group.Value is not JsonObject values)
            {
                continue;
            }

            List<string> valueLines = [];
            foreach (KeyValuePair<string, JsonNode?> value in values)
            {
                if (string.IsNullOrWhiteSpace(value.Key)
                    || value.Value is JsonObject or JsonArray)
                {
                    continue;
                }

                // Keys are trimmed and indented by two spaces beneath their group heading.
                valueLines.Add("  " + value.Key.Trim() + ": " + FormatCustomPropertyValue(value.Value));
            }

            if (valueLines.Count == 0)
            {
                continue;
            }

            // The blank separator goes only between groups, so the text never starts with an empty
            // line.
            if (lines.Count > 0)
            {
                lines.Add(string.Empty);
            }

            lines.Add(group.Key.Trim());
            lines.AddRange(valueLines);
        }

        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// A JSON null prints as the word null. A string value prints without quotes. Numbers, booleans
    /// and other values use their JSON text, so 3 gives "3" and true gives "true".
    /// </summary>
    private static string FormatCustomPropertyValue(JsonNode? value)
    {
        if (value is null)
        {
            return "null";
        }

        if (value is JsonValue jsonValue
            && jsonValue.TryGetValue(out string? text))
        {
            return text;
        }

        return value.ToJsonString();
    }

    /// <summary>
    /// The session ID is URI-escaped only inside the resource URIs and appears raw in the prose
    /// lines and the sessionId argument. The start time uses the round-trip "O" format.
    /// </summary>
    public string BuildAnnotationAgentPromptClipboardText(SessionAnnotation annotation)
    {
        ArgumentNullException.ThrowIfNull(annotation);

        string escapedSessionId = Uri.EscapeDataString(SessionId);
        string annotationResource = $"melreto://sessions/{escapedSessionId}/annotations";
        string visualTreeResource = $"melreto://sessions/{escapedSessionId}/visual-trees";
        string? visualTreeSnapshotId = annotation.Target?.VisualTreeSnapshotId;
        string screenshotFrameSummary = BuildAnnotationScreenshotFrameSummary(annotation);
        string targetSummary = BuildAnnotationTargetPromptSummary(annotation);

        // The index used by the notes insertion below depends on this order. The "- Time" line
        // sits at index 6, so notes land right after it and before the blank line. Adding or
        // removing any earlier line means changing that index.
        List<string> lines =
        [
            $"Use Melreto Studio MCP to inspect app session `{SessionId}` and saved annotation `{annotation.AnnotationId}`.",
            string.Empty,
            "Find the annotation:",
            $"- Read `{annotationResource}` or call `melreto_get_annotations` with `sessionId: \"{SessionId}\"`.",
            "- Locate annotation ID `" + annotation.AnnotationId + "`.",
            "- Label: " + annotation.Label,
            $"- Time: {annotation.StartUtc:O}",
            string.Empty,
            "Use the matched visual evidence:",
            "- Screenshot frame ID(s): " + screenshotFrameSummary,
            "- Visual tree resource: `" + visualTreeResource + "`",
            "- Visual tree snapshot ID: " + FormatPromptValue(visualTreeSnapshotId),
            "- Target: " + targetSummary,
            string.Empty,
            "Task: inspect the annotated UI target against the matched screenshot geometry and visual tree snapshot, then explain the likely issue and the next code change.",
        ];

        if (!string.IsNullOrWhiteSpace(annotation.Notes))
        {
            // Notes are added only when they are not blank, and they are trimmed.
            lines.Insert(7, "- Notes: " + annotation.Notes.Trim());
        }

        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Sizes the known session files and folders under fixed labels, and shares visitedPaths across
    /// the Add helpers. Bytes in the folder that no entry claims become "Other files". As a side
    /// effect, it stores the resulting total through ApplyCacheSizeBytes.
    /// </summary>
    public IReadOnlyList<SessionArchiveBreakdownItemViewModel> BuildSessionArchiveBreakdownItems()
    {
        string sessionDirectory = SessionFolderPath;
        // A missing session folder reports a cache size of zero and an empty breakdown.
        if (!Directory.Exists(sessionDirectory))
        {
            ApplyCacheSizeBytes(0L);
            return [];
        }

        List<SessionArchiveBreakdownEntry> entries = [];
        HashSet<string> visitedPaths = new(StringComparer.Ordinal);

        AddBreakdownFile(entries, visitedPaths, "Session summary", Path.Combine(sessionDirectory, "session.json"));
        AddBreakdownFile(entries, visitedPaths, "Logs", Path.Combine(sessionDirectory, "logs.json"));
        AddBreakdownFile(entries, visitedPaths, "Device profile", Path.Combine(sessionDirectory, "device-profile.json"));
        AddBreakdownFile(entries, visitedPaths, "Analyses", Path.Combine(sessionDirectory, "analyses.json"));
        AddBreakdownFile(entries, visitedPaths, "Annotations", Path.Combine(sessionDirectory, "annotations.json"));
        AddBreakdownFile(entries, visitedPaths, "Image index", Path.Combine(sessionDirectory, "images.json"));
        AddBreakdownFile(entries, visitedPaths, "Touch input", Path.Combine(sessionDirectory, "touches.json"));
        AddBreakdownFile(entries, visitedPaths, "Metric channels", Path.Combine(sessionDirectory, "metric-channels.json"));
        AddBreakdownDirectory(entries, visitedPaths, "Telemetry", Path.Combine(sessionDirectory, "telemetry"));
        AddBreakdownDirectory(entries, visitedPaths, "Screenshots", Path.Combine(sessionDirectory, "images"));
        AddBreakdownDirectory(entries, visitedPaths, "Visual trees", Path.Combine(sessionDirectory, "visual-trees"));
        AddBreakdownDirectory(entries, visitedPaths, "Artifacts", Path.Combine(sessionDirectory, "artifacts"));
        // This shares the "Visual trees" label with the folder above, so the grouping below merges
        // the two into one row.
        AddBreakdownFile(entries, visitedPaths, "Visual trees", Path.Combine(sessionDirectory, "visual-trees.json"));
        AddBreakdownFiles(
            entries,
            visitedPaths,
            "App assets",
            Directory.EnumerateFiles(sessionDirectory, "app-icon.*", SearchOption.TopDirectoryOnly));

        long directorySizeBytes = GetDirectorySizeBytes(sessionDirectory);
        long assignedSizeBytes = entries.Sum(entry => entry.SizeBytes);
        // For example, a folder of 1000 bytes with 800 bytes assigned adds 200 bytes under "Other
        // files". If the assigned bytes exceed the folder size, the difference is clamped to zero
        // and no row is added.
        long unassignedSizeBytes = Math.Max(0L, directorySizeBytes - assignedSizeBytes);
        if (unassignedSizeBytes > 0L)
        {
            entries.Add(new SessionArchiveBreakdownEntry("Other files", unassignedSizeBytes));
        }

        // Taking the larger of the folder size and the entry sum keeps each item's share within
        // 0..1. With entries of 1100 bytes in a 1000-byte folder, the total is 1100.
        long totalBytes = Math.Max(directorySizeBytes, entries.Sum(entry => entry.SizeBytes));
        ApplyCacheSizeBytes(totalBytes);
        // Returning early here also keeps the share calculation below from dividing by zero.
        if (totalBytes <= 0L)
        {
            return [];
        }

        // Rows of zero bytes are dropped, rows with the same label are summed, and the rest are
        // sorted largest first. Colours come from each row's position after sorting, so the
        // largest row always takes the first colour.
        return entries
            .Where(entry => entry.SizeBytes > 0L)
            .GroupBy(entry => entry.Label, StringComparer.Ordinal)
            .Select(group => new SessionArchiveBreakdownEntry(group.Key, group.Sum(entry => entry.SizeBytes)))
            .OrderByDescending(entry => entry.SizeBytes)
            .Select((entry, index) => new SessionArchiveBreakdownItemViewModel(
                entry.Label,
                entry.SizeBytes,
                SessionCleanupPolicy.FormatByteSize(entry.SizeBytes, true),
                (double)entry.SizeBytes / totalBytes,
                ResolveArchiveBreakdownColor(index)))
            .ToArray();
    }

    public string GetDraftNotes()
        => NormalizeNotes(EditableNotesText);

    /// <summary>
    /// Eviction runs only for loaded content that is not mid-load and not live. Otherwise it does
    /// nothing. It sets IsSessionContentLoaded to false and clears every content collection and
    /// cursor, returning the view to its unloaded defaults.
    /// </summary>
    public void EvictSessionContent()
    {
        if (!IsSessionContentLoaded || IsSessionContentLoading || IsLive)
        {
            return;
        }

        IsSessionContentLoaded = false;
        IsSessionContentLoadFaulted = false;
        SessionContentLoadStageText = string.Empty;
        SessionContentLoadStatusText = string.Empty;
        SessionContentLoadOverallProgress = 0;
        SessionContentLoadStageProgress = 0;

        Analyses = [];
        LatestAnalysisText = string.Empty;
        LatestAnalysisSource = null;
        LatestAnalysisSummary = "No saved analysis yet.";
        LatestFlowChartMermaid = string.Empty;
        LatestFlowChartSource = null;
        LatestFlowChartSummary = "No saved flow chart yet.";

        appliedLogCount = 0;
        appliedLastLog = null;
        forceLogSourceReset = false;
        logStreams = [];
        logEntriesByStreamId.Clear();
        allLogEntries.Clear();
        // The log stream selector is reset to a single "All output" entry, which is also made the
        // selection. This keeps the selector from ever being empty.
        SessionLogStreamOptionViewModel allOutputOption = CreateAllLogStreamsOption();
        ObservableCollectionSync.Replace(
            LogStreamOptions,
            [allOutputOption]);
        selectedLogStreamOption = allOutputOption;
        selectedLogPosition = null;
        selectedLogRange = null;
        lifecycleTransitions = [];
        // The log source is reset to start at CreatedUtc with no entries.
        LogSource.Reset(CreatedUtc, Array.Empty<LogEntry>());

        annotations = [];
        ObservableCollectionSync.Replace(
            AnnotationTabs,
            Array.Empty<SessionAnnotationViewModel>());
        ApplyAnnotationSelection(null, [], null);

        appliedVisualTreeSnapshotSource = null;
        visualTreeSnapshots = [];
        ObservableCollectionSync.Replace(
            VisualTreeSnapshotTabs,
            Array.Empty<SessionVisualTreeSnapshotViewModel>());
        ApplySelectedVisualTreeSnapshot(null);

        appliedArtifactSnapshotSource = null;
        artifactSnapshots = [];
        ObservableCollectionSync.Replace(
            ArtifactSnapshotTabs,
            Array.Empty<SessionArtifactSnapshotViewModel>());
        ApplySelectedArtifactSnapshot(null);

        appliedSessionImageSource = null;
        sessionImages = [];

        appliedTouchSource = null;
        touchRecords = [];
        CurrentSessionImageTouches = [];

        // The probe time and the image and touch lists are cleared before the two Update calls, so
        // those calls run against the emptied state.
        timelineProbeUtc = null;
        UpdateSelectedVisualTreeSnapshotImage();
        UpdateSelectedSessionImage();

        appliedMetricSource = null;
        appliedMetricChannelSource = null;
        MetricChart = HostMetricChartState.Empty;
        MetricSummary = "Session content is not loaded.";
        hiddenMetricChartChannelIds.Clear();
        visibleMetricChartChannelIds = null;
        ResetTelemetryAnalysisEvents();
        RefreshTelemetryLegend();

        // Notifications come after all state is cleared, so bindings only see the finished
        // unloaded state.
        NotifySessionContentLoadStateChanged();
        NotifySnapshotContentEvicted();
        RefreshCloudAiSourceAvailability();
        NotifyCloudAnalysisSessionChanged();
    }

    /// <summary>
    /// Raises every content-dependent property, then reuses the same per-area notifiers that
    /// ApplySnapshot uses.
    /// </summary>
    private void NotifySnapshotContentEvicted()
    {
        OnPropertyChanged(nameof(Analyses));
        OnPropertyChanged(nameof(LatestAnalysisText));
        OnPropertyChanged(nameof(LatestAnalysisSource));
        OnPropertyChanged(nameof(LatestAnalysisSummary));
        OnPropertyChanged(nameof(HasSavedAnalysis));
        OnPropertyChanged(nameof(LatestFlowChartMermaid));
        OnPropertyChanged(nameof(LatestFlowChartSource));
        OnPropertyChanged(nameof(LatestFlowChartSummary));
        OnPropertyChanged(nameof(HasFlowChart));
        OnPropertyChanged(nameof(HasLogs));
        OnPropertyChanged(nameof(HasNoLogs));
        OnPropertyChanged(nameof(LogStreamOptions));
        OnPropertyChanged(nameof(SelectedLogStreamOption));
        OnPropertyChanged(nameof(HasMultipleLogStreams));
        OnPropertyChanged(nameof(SelectedLogPosition));
        OnPropertyChanged(nameof(SelectedLogRange));
        OnPropertyChanged(nameof(LogScrollMode));
        OnPropertyChanged(nameof(MetricSummary));
        OnPropertyChanged(nameof(MetricChart));
        OnPropertyChanged(nameof(TelemetryAnalysisEvents));
        OnPropertyChanged(nameof(VisibleTelemetryAnalysisEvents));
        OnPropertyChanged(nameof(SelectedTelemetryAnalysisEventId));
        OnPropertyChanged(nameof(HasTelemetryLegendItems));
        NotifySnapshotLifecycleStateChanged();
        NotifySnapshotAnnotationStateChanged();
        NotifySnapshotVisualTreeSnapshotStateChanged();
        NotifySnapshotArtifactStateChanged();
        NotifySnapshotSessionImageAvailabilityChanged();
        NotifySnapshotTouchStateChanged();
    }

    /// <summary>
    /// Full apply: content and logs are both parsed. The caller decides whether the result counts
    /// as loaded.
    /// </summary>
    public void ApplySnapshot(AppSessionSnapshot snapshot, bool isContentLoaded = true)
        => ApplySnapshot(snapshot, isContentLoaded, applyContent: true, applyLogs: true);

    /// <summary>
    /// Live apply: content is refreshed and marked loaded, but only log stream descriptors are
    /// applied, not the log payload.
    /// </summary>
    public void ApplyLiveContentSnapshot(AppSessionSnapshot snapshot)
        => ApplySnapshot(snapshot, isContentLoaded: true, applyContent: true, applyLogs: false);

    /// <summary>
    /// Summary apply: keeps the current loaded flag and skips all content, touching only metadata,
    /// timing, annotations, log descriptors and analyses.
    /// </summary>
    public void ApplySummarySnapshot(AppSessionSnapshot snapshot)
        => ApplySnapshot(snapshot, IsSessionContentLoaded, applyContent: false, applyLogs: false);

    /// <summary>
    /// The draft texts are normalized before anything changes so they can be compared with the
    /// snapshot. CanSaveMetadata is read before the persisted texts are overwritten below, so it
    /// reflects the state before this snapshot.
    /// </summary>
    private void ApplySnapshot(AppSessionSnapshot snapshot, bool isContentLoaded, bool applyContent, bool applyLogs)
    {
        string currentEditableName = NormalizeSessionName(EditableNameText) ?? string.Empty;
        string currentEditableTags = NormalizeTagsText(EditableTagsText);
        string currentEditableNotes = NormalizeNotes(EditableNotesText) ?? string.Empty;
        bool shouldResetMetadataDraft = !CanSaveMetadata;

        string snapshotName = NormalizeSessionName(snapshot.Name) ?? string.Empty;
        string[] snapshotTags = ParseTags(snapshot.Tags);
        string snapshotTagsText = string.Join(", ", snapshotTags);
        string snapshotNotes = NormalizeNotes(snapshot.Notes) ?? string.Empty;

        ConfigId = snapshot.ConfigId;
        Author = snapshot.Author;
        ReplaySource = snapshot.ReplaySource;
        Status = snapshot.Status;
        IsHistorical = snapshot.IsHistorical;
        IsSessionContentLoaded = isContentLoaded;
        IsPinned = snapshot.IsPinned;
        IsLive = DetermineIsLive(snapshot);
        // Newest first. An analysis without CompletedUtc is sorted by its StartedUtc.
        Analyses = snapshot.Analyses
            .OrderByDescending(analysis => analysis.CompletedUtc ?? analysis.StartedUtc)
            .ToArray();
        ObservableCollectionSync.Replace(SessionTags, snapshotTags);
        persistedNameText = snapshotName;
        persistedTagsText = snapshotTagsText;
        persistedNotesText = snapshotNotes;
        // A pending draft is discarded when it already equals the incoming values. For example, if
        // the draft name is "Foo" and the snapshot name is "Foo", the draft is reset. If the
        // snapshot name is "Bar", the draft "Foo" is kept while the persisted name becomes "Bar".
        if (!shouldResetMetadataDraft)
        {
            shouldResetMetadataDraft = string.Equals(currentEditableName, snapshotName, StringComparison.Ordinal)
                && string.Equals(currentEditableTags, snapshotTagsText, StringComparison.Ordinal)
                && string.Equals(currentEditableNotes, snapshotNotes, StringComparison.Ordinal);
        }

        if (shouldResetMetadataDraft)
        {
            EditableNameText = snapshotName;
            EditableTagsText = snapshotTagsText;
            EditableNotesText = snapshotNotes;
        }

        DeviceProfile = snapshot.DeviceProfile;
        DeviceProfileJson = snapshot.DeviceProfileJson ?? string.Empty;
        // The custom properties are cloned, and the display text is built from that clone.
        CustomProperties = SessionSnapshotCloner.CloneCustomProperties(snapshot.CustomProperties);
        CustomPropertiesDisplayText = BuildCustomPropertiesDisplay(CustomProperties);
        RecordedAppIconImagePath = ResolveRecordedAppIconImagePath(snapshot.AppIcon);
        SessionListDeviceText = BuildSessionListDeviceText(snapshot.DeviceProfile?.Device);
        DeviceProfileSummary = SessionDeviceProfileSummaryBuilder.BuildSummary(snapshot.DeviceProfile, snapshot.DeviceProfileJson);
        DeviceProfileAppDetails = SessionDeviceProfileSummaryBuilder.BuildAppDetails(snapshot.DeviceProfile, snapshot.DeviceProfileJson);
        DeviceProfileDeviceDetails = SessionDeviceProfileSummaryBuilder.BuildDeviceDetails(snapshot.DeviceProfile, snapshot.DeviceProfileJson);
        DeviceProfileRuntimeDetails = SessionDeviceProfileSummaryBuilder.BuildRuntimeDetails(snapshot.DeviceProfile, snapshot.DeviceProfileJson);
        DeviceProfileHardwareDetails = SessionDeviceProfileSummaryBuilder.BuildHardwareDetails(snapshot.DeviceProfile, snapshot.DeviceProfileJson);
        DeviceProfileEnvironmentDetails = SessionDeviceProfileSummaryBuilder.BuildEnvironmentDetails(snapshot.DeviceProfile, snapshot.DeviceProfileJson);
        CreatedUtc = snapshot.CreatedUtc;
        LastUpdatedUtc = snapshot.LastUpdatedUtc;
        // Negative sizes are clamped to zero. A live session's size only grows: with a current
        // size of 5000 and a snapshot of 4000, the value stays 5000. A non-live session takes
        // 4000.
        long resolvedCacheSizeBytes = Math.Max(0L, snapshot.CacheSizeBytes);
        if (!IsLive || resolvedCacheSizeBytes > CacheSizeBytes)
        {
            CacheSizeBytes = resolvedCacheSizeBytes;
        }

        OperatingSystemDisplay = SessionDeviceProfileSummaryBuilder.ResolveOperatingSystemDisplay(snapshot.DeviceProfile);
        OperatingSystemFilterValue = SessionDeviceProfileSummaryBuilder.ResolveOperatingSystemFilterValue(snapshot.DeviceProfile);
        PlatformKey = SessionPlatformCatalog.ResolveKey(OperatingSystemFilterValue);
        PlatformGlyph = SessionPlatformCatalog.ResolveGlyph(OperatingSystemFilterValue);

        AppState = snapshot.AppState;
        AppStateChangedUtc = snapshot.AppStateChangedUtc;

        // Shown in local time with the UTC offset.
        CreatedDisplay = snapshot.CreatedUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss zzz");
        LastUpdatedDisplay = snapshot.LastUpdatedUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss zzz");
        DurationDisplay = BuildDurationDisplay(Duration);
        // This reuses the DurationDisplay built on the line above, so these two lines must stay in
        // this order.
        SessionListTimestampText = BuildSessionListTimestampText(snapshot.CreatedUtc, DurationDisplay);
        ApplySummaryMarker(snapshot);
        // Annotations are applied for every variant, including summary applies.
        ApplyAnnotations(snapshot);
        if (applyContent)
        {
            if (applyLogs)
            {
                ApplyLogs(snapshot);
            }
            else
            {
                ApplyLogStreamDescriptors(snapshot.LogStreams);
            }

            ApplyVisualTreeSnapshots(snapshot);
            ApplyArtifactSnapshots(snapshot);
            ApplySessionImages(snapshot);
            ApplyTouches(snapshot);
            ApplyMetricSnapshot(snapshot);
        }
        else
        {
            // Keep the header log-output selector populated even when we skip re-parsing the
            // heavy log payload, otherwise it falls back to the synthetic "All output" entry.
            ApplyLogStreamDescriptors(snapshot.LogStreams);
        }

        ApplyAnalysis(snapshot);

        // The editable-text notifications depend on whether the draft was reset. The visual tree,
        // artifact, image and touch notifiers run only when content was applied.
        NotifySnapshotMetadataChanged(shouldResetMetadataDraft);
        NotifySnapshotTimingChanged();
        NotifySnapshotLifecycleStateChanged();
        NotifySnapshotAnnotationStateChanged();
        if (applyContent)
        {
            NotifySnapshotVisualTreeSnapshotStateChanged();
            NotifySnapshotArtifactStateChanged();
            NotifySnapshotSessionImageAvailabilityChanged();
            NotifySnapshotTouchStateChanged();
        }

        RefreshCloudAiSourceAvailability();
        NotifyCloudAnalysisSessionChanged();
    }

    /// <summary>
    /// Returns whether the stored size changed. Negative input is treated as zero, so -10 with a
    /// current size of 0 returns false and changes nothing.
    /// </summary>
    public bool ApplyCacheSizeBytes(long cacheSizeBytes)
    {
        long normalizedCacheSizeBytes = Math.Max(0L, cacheSizeBytes);
        if (CacheSizeBytes == normalizedCacheSizeBytes)
        {
            return false;
        }

        CacheSizeBytes = normalizedCacheSizeBytes;
        return true;
    }

    public void ApplyConnectionState(bool isConnected)
    {
        IsConnected = isConnected;
    }

    /// <summary>
    /// The editable texts are raised only when they were overwritten, so an unsaved draft in the
    /// editor is not refreshed. CanSaveMetadata is always raised last.
    /// </summary>
    private void NotifySnapshotMetadataChanged(bool shouldResetMetadataDraft)
    {
        OnPropertyChanged(nameof(Author));
        OnPropertyChanged(nameof(HasDeviceProfile));
        OnPropertyChanged(nameof(CustomProperties));
        OnPropertyChanged(nameof(HasCustomProperties));
        OnPropertyChanged(nameof(CustomPropertiesDisplayText));
        OnPropertyChanged(nameof(SessionName));
        OnPropertyChanged(nameof(HasSessionName));
        OnPropertyChanged(nameof(DisplayTitle));
        OnPropertyChanged(nameof(AppIdentityDisplay));
        OnPropertyChanged(nameof(SessionListTitle));
        OnPropertyChanged(nameof(SessionListDeviceText));
        OnPropertyChanged(nameof(HasSessionListDeviceText));
        OnPropertyChanged(nameof(TabTitle));
        OnPropertyChanged(nameof(SavedNameText));
        OnPropertyChanged(nameof(HasSessionTags));
        OnPropertyChanged(nameof(SessionTagsDisplay));
        OnPropertyChanged(nameof(SavedNotesText));
        OnPropertyChanged(nameof(CanEditMetadata));
        OnPropertyChanged(nameof(MetadataEditStatusText));
        if (shouldResetMetadataDraft)
        {
            OnPropertyChanged(nameof(EditableNameText));
            OnPropertyChanged(nameof(EditableTagsText));
            OnPropertyChanged(nameof(EditableNotesText));
        }

        OnPropertyChanged(nameof(CanSaveMetadata));
    }

    private void NotifySnapshotTimingChanged()
    {
        OnPropertyChanged(nameof(CreatedUtc));
        OnPropertyChanged(nameof(LastUpdatedUtc));
        OnPropertyChanged(nameof(CreatedDisplay));
        OnPropertyChanged(nameof(LastUpdatedDisplay));
        OnPropertyChanged(nameof(CreatedLocalDate));
        OnPropertyChanged(nameof(CreatedDateGroupHeader));
        OnPropertyChanged(nameof(Duration));
        OnPropertyChanged(nameof(DurationDisplay));
        OnPropertyChanged(nameof(SessionListTimestampText));
        OnPropertyChanged(nameof(CanSelectCloudAiSlice));
        OnPropertyChanged(nameof(CloudAiSliceSelectorStatus));
    }

    private void NotifySnapshotLifecycleStateChanged()
    {
        OnPropertyChanged(nameof(LifecycleTransitionRecords));
        OnPropertyChanged(nameof(HasLifecycleTransitions));
    }

    private void NotifySnapshotAnnotationStateChanged()
    {
        OnPropertyChanged(nameof(AnnotationRecords));
        OnPropertyChanged(nameof(AnnotationCount));
        OnPropertyChanged(nameof(HasAnnotations));
        OnPropertyChanged(nameof(HasMultipleAnnotations));
        OnPropertyChanged(nameof(HasNoAnnotations));
        OnPropertyChanged(nameof(ShowAnnotationTabs));
        OnPropertyChanged(nameof(CanDeleteSelectedAnnotation));
        OnPropertyChanged(nameof(AnnotationInteractionHint));
    }

    private void NotifySnapshotVisualTreeSnapshotStateChanged()
    {
        OnPropertyChanged(nameof(VisualTreeSnapshotRecords));
        OnPropertyChanged(nameof(VisualTreeSnapshotCount));
        OnPropertyChanged(nameof(HasVisualTreeSnapshots));
        OnPropertyChanged(nameof(HasNoVisualTreeSnapshots));
        OnPropertyChanged(nameof(ShowVisualTreeSnapshotTabs));
        OnPropertyChanged(nameof(VisualTreeSnapshotInteractionHint));
    }

    private void NotifySnapshotSessionImageAvailabilityChanged()
    {
        OnPropertyChanged(nameof(SessionImageRecords));
        OnPropertyChanged(nameof(SessionImageCount));
    }

    private void NotifySnapshotTouchStateChanged()
    {
        OnPropertyChanged(nameof(TouchRecords));
        OnPropertyChanged(nameof(TouchInputCount));
        OnPropertyChanged(nameof(HasTouchInput));
    }

}
