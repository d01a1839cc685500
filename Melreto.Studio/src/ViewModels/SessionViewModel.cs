/*
 * Holds the session view model's state for artifacts, attachments, cloud AI extraction, logs,
 * telemetry chart overlays and saved-session metadata, and implements legend toggling and log
 * ingestion. Logs arrive either as a whole snapshot through ApplyLogs, which rebuilds the
 * per-stream lists and the flattened list, or as live batches through ApplyLogBatches, which
 * append to both lists and trim their oldest entries. ApplySelectedLogStream then decides, from
 * appliedLogCount and the selected entries, whether LogSource is reset or only receives the new
 * entries. Lifecycle transitions are derived from the "sdk" stream: rebuilt from scratch on a
 * snapshot, and appended and re-sorted on live batches.
 */
using System.Security.Cryptography;
using System.Web;
using Melreto.Adb;
using Melreto.Studio.Logs;
using Melreto.Studio.Mvvm;
using Melreto.Studio.Preferences;
using Melreto.Studio.Services;
using Melreto.Studio.Theming;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Color = Microsoft.Maui.Graphics.Color;
using Microsoft.Maui.Dispatching;
using System.Text.Json.Nodes;
using System.Text.Json;
using System.Runtime.ExceptionServices;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Channels;
using Melreto.Host.Rendering;
using NuGet.Versioning;
using Melreto.Pairing.Models;
using ALogLevel = Melreto.Core.LogLevel;

namespace Melreto.Studio.ViewModels;

/// <summary>
/// Owns long-lived session data and the navigation state shared by the
/// session screens.
/// </summary>
internal sealed partial class SessionViewModel : BaseViewModel
{
    private IReadOnlyList<SessionArtifactSnapshot> artifactSnapshots = [];
    private string? selectedArtifactSnapshotId;
    SessionArtifactSnapshotViewModel? selectedArtifactSnapshot;
    /// <summary>
    /// Starts at -1 so no artifact snapshot counts as selected until one is chosen; the annotation
    /// and visual tree selection indexes below follow the same convention.
    /// </summary>
    int selectedArtifactSnapshotIndex = -1;
    private SessionArtifactEntryViewModel? selectedArtifactEntry;
    private bool isAttachmentLoading;
    private bool isAttachmentUploading;
    private bool isAttachmentOpening;
    private string? attachmentMessage;
    private string attachmentDraftName = string.Empty;
    private string attachmentDraftNotes = string.Empty;
    private string? attachmentDraftFilePath;
    private string? attachmentDraftFileName;
    private long attachmentDraftFileSize;
    private long attachmentMaxFileBytes;
    private long attachmentMaxTotalBytes;
    SessionAttachmentViewModel? selectedAttachment;
    /// <summary>
    /// Upper bound for cloud AI prompt input, written with a digit separator as twelve thousand.
    /// </summary>
    private const int CloudAiPromptLimit = 12_000;
    /// <summary>
    /// Smallest slice length accepted for a cloud AI time slice, one millisecond expressed in
    /// seconds.
    /// </summary>
    private const double MinimumCloudAiSliceSeconds = 0.001;
    /// <summary>
    /// Default instructions for the reproduction-steps extraction: 6-8 imperative steps, with
    /// "Verify"/"Confirm" steps for expected observations and at most three evidence references.
    /// </summary>
    private const string DefaultCloudAnalysisPrompt = "Write concise steps to reproduce for a debugging handoff.\n\n" +
                    "Format:\n" +
                    "- Use 6-8 numbered steps maximum.\n" +
                    "- Each step should be one short sentence.\n" +
                    "- Write direct present-tense instructions, for example: \"Open Settings\", \"Tap Retry\", \"Verify the error appears\", or \"Confirm the dialog closes\".\n" +
                    "- Do not use the term \"the user\".\n" +
                    "- Do not narrate past actions with \"opened\", \"saw\", \"selected\", or similar history language.\n" +
                    "- Do not add a \"Next step to reproduce\" item or any closing recommendation.\n" +
                    "- Start from the first meaningful screen or action needed to replay the issue.\n" +
                    "- Include expected observations as \"Verify...\" or \"Confirm...\" steps.\n" +
                    "- Include at most 3 evidence references total, only where they anchor the main failure or reproduction path.\n" +
                    "- Do not list IDs, routes, screenshots, timestamps, asset sizes, or internal logs unless essential to reproduce or identify the issue.\n" +
                    "- Compress setup/search/navigation into fewer steps when possible.\n\n" +
                    "The result should read like a tester's reproduction script, not a forensic transcript.";
    /// <summary>
    /// Default instructions for the Mermaid extraction: a fence-free flowchart of 6-8
    /// short-labelled nodes that ends in a single unresolved issue node.
    /// </summary>
    private const string DefaultCloudMermaidPrompt = "Extract a compact Mermaid flowchart for a debugging handoff.\n\n" +
                    "Format:\n" +
                    "- Return a valid Mermaid flowchart only, without markdown fences.\n" +
                    "- Use 6-8 nodes maximum.\n" +
                    "- Keep node labels short, ideally 3-8 words.\n" +
                    "- Show the user-visible journey and final unresolved issue.\n" +
                    "- Use one simple top-to-bottom path unless a branch is essential.\n" +
                    "- Merge setup, routine navigation, successful loads, repeated errors, and implementation details into nearby user-flow nodes.\n" +
                    "- Do not create separate nodes for cache clearing, view model loading, analytics, asset sizes, search cache setup, incidental 404 clusters, or technical logs unless they are the main issue.\n" +
                    "- Prefer one final issue node for relevant failures instead of many error nodes.\n\n" +
                    "The result should read like a compact visual reproduction path, not a forensic event timeline.";
    /// <summary>
    /// Default instructions for the performance extraction: only sections with both start and end
    /// evidence become spans, and anything incomplete goes to an unresolved list rather than
    /// getting an invented duration.
    /// </summary>
    private const string DefaultCloudPerformancePrompt = "Extract a compact performance waterfall from the supplied logs.\n\n" +
                    "Format:\n" +
                    "- Identify meaningful timed sections only when both start and end evidence are present.\n" +
                    "- Use short labels suitable for a horizontal performance chart.\n" +
                    "- Prefer navigation, startup, network, rendering, storage, database, and custom lanes.\n" +
                    "- Use only supplied evidence IDs.\n" +
                    "- Put incomplete or ambiguous candidates in unresolved instead of inventing a duration.\n" +
                    "- Keep the result selective; do not turn every log line into a span.\n\n" +
                    "The result should read like a reviewable performance chart, not a prose summary.";
    private string? cloudSyncedSessionId;
    private SessionAiCapabilities? cloudAiCapabilities;
    private IReadOnlyList<SessionAiExtractionSummary> cloudAiExtractions = [];
    private bool isCloudAiLoading;
    private bool isCloudAiSubmitting;
    private string? cloudAiMessage;
    private string? selectedCloudAiKind;
    private string cloudAiPromptInstructions = string.Empty;
    /// <summary>
    /// Slice bounds are held as the raw text the user typed, not as numbers, so an empty string
    /// means no bound has been entered.
    /// </summary>
    private string cloudAiSliceStartSeconds = string.Empty;
    private string cloudAiSliceEndSeconds = string.Empty;
    private bool cloudAiShowArchivedRuns;

    /// <summary>
    /// Live trimming keeps the combined list at most 100,000 entries, cutting it back to 90,000
    /// (100,000 minus 10,000) once it overflows; each stream is cut from above 50,000 back to
    /// 45,000 in the same way.
    /// </summary>
    private const int MaximumRetainedLiveLogCount = 100000;
    private const int MaximumRetainedLiveLogStreamEntryCount = 50000;
    private const int LiveLogTrimCount = 10000;
    private const int LiveLogStreamTrimCount = 5000;
    /// <summary>
    /// Count of selected-stream entries already pushed into LogSource; ApplySelectedLogStream
    /// compares it with the current selection to append only the new tail, and ApplyLogBatches
    /// keeps it in step.
    /// </summary>
    private int appliedLogCount;
    /// <summary>
    /// Last selected entry pushed into LogSource, recorded after every apply or batch, or null when
    /// the selection is empty.
    /// </summary>
    private LogEntry? appliedLastLog;
    /// <summary>
    /// One-shot flag: when set, the next ApplySelectedLogStream rebuilds LogSource from scratch and
    /// then clears it.
    /// </summary>
    private bool forceLogSourceReset;
    private IReadOnlyList<SessionLogStream> logStreams = [];
    /// <summary>
    /// Per-stream entry lists keyed by stream id with ordinal comparison, so "sdk" and "SDK" would
    /// be separate streams.
    /// </summary>
    private readonly Dictionary<string, List<LogEntry>> logEntriesByStreamId = new(StringComparer.Ordinal);
    /// <summary>
    /// Flattened list of every stream's entries, used as the selection whenever no specific stream
    /// is chosen.
    /// </summary>
    private readonly List<LogEntry> allLogEntries = [];
    private SessionLogStreamOptionViewModel? selectedLogStreamOption;
    private string? appDisplayName;
    private IReadOnlyList<SessionAnnotation> annotations = [];
    /// <summary>
    /// Kept as a mutable List rather than a read-only list because live batches append to it and
    /// re-sort it in place.
    /// </summary>
    private List<SessionLifecycleTransition> lifecycleTransitions = [];
    private IReadOnlyList<SessionImageFrame> sessionImages = [];
    private IReadOnlyList<SessionTouchInputRecord> touchRecords = [];
    private IReadOnlyList<SessionVisualTreeSnapshot> visualTreeSnapshots = [];
    private IReadOnlyList<SessionImageFrame>? appliedSessionImageSource;
    private IReadOnlyList<SessionTouchInputRecord>? appliedTouchSource;
    private IReadOnlyList<SessionVisualTreeSnapshot>? appliedVisualTreeSnapshotSource;
    private IReadOnlyList<SessionArtifactSnapshot>? appliedArtifactSnapshotSource;
    private IReadOnlyList<SessionMetricSample>? appliedMetricSource;
    private IReadOnlyList<SessionMetricChannel>? appliedMetricChannelSource;
    private IReadOnlyList<TelemetryAnalysisEventViewModel> telemetryAnalysisEvents = [];
    private IReadOnlyList<TelemetryAnalysisEventViewModel> visibleTelemetryAnalysisEvents = [];
    private bool hasAnalyzedFpsTelemetry;
    private bool hasAnalyzedMemoryTelemetry;
    private TelemetryAnalysisKind? runningTelemetryAnalysisKind;
    private DateTimeOffset? timelineProbeUtc;
    /// <summary>
    /// Channel ids the user has hidden from the metric chart; ToggleTelemetryLegendItem adds or
    /// removes ids here.
    /// </summary>
    private readonly HashSet<byte> hiddenMetricChartChannelIds = [];
    private byte[] visibleMetricChartChannelIds = [];
    // Session artifact visuals are opt-in through the telemetry chart's card
    // controls so unrelated markers do not clutter the default review.
    private bool showMetricChartAnnotations;
    private bool showMetricChartTouchInput;
    private bool showMetricChartVisualTreeSnapshots;
    private bool showMetricChartArtifactSnapshots;
    private bool showMetricChartLifecycleTransitions;
    private bool showMetricChartFpsAnalysis;
    private bool showMetricChartMemoryAnalysis;
    string? selectedAnnotationId;
    SessionAnnotationViewModel? selectedAnnotation;
    int selectedAnnotationIndex = -1;
    private string? selectedTelemetryAnalysisEventId;
    private const int MaximumTelemetryAnalysisEvents = 24;
    private const int MaximumFpsAnalysisEvents = 12;
    private const int MaximumMemoryAnalysisEvents = 12;
    /// <summary>
    /// Bytes in one megabyte for telemetry analysis, 1024 × 1024.
    /// </summary>
    private const long TelemetryAnalysisBytesPerMegabyte = 1_048_576;
    private const int CriticalFpsThreshold = 30;
    string? selectedVisualTreeSnapshotId;
    SessionVisualTreeSnapshotViewModel? selectedVisualTreeSnapshot;
    int selectedVisualTreeSnapshotIndex = -1;
    VisualTreeNodeViewModel? selectedVisualTreeSnapshotNode;
    VisualTreeNodeViewModel? hoveredVisualTreeSnapshotNode;
    /// <summary>
    /// Ids of every selected annotation, compared ordinally; selectedAnnotationId above holds a
    /// single selection alongside this set.
    /// </summary>
    readonly HashSet<string> selectedAnnotationIds = new(StringComparer.Ordinal);
    string? selectionAnchorAnnotationId;
    private int? selectedLogPosition;
    private LogProbeRange? selectedLogRange;
    private readonly IUserPreferences userPreferences;
    private readonly IThemingService themingService;
    private readonly string sessionCapturesRootPath;
    private SessionSummaryMarkerTone summaryMarkerTone;
    private string persistedNameText = string.Empty;
    private string persistedNotesText = string.Empty;
    private string persistedTagsText = string.Empty;
    private readonly string savedSessionFormatVersion;
    private readonly string savedSessionOriginalPlatform;
    private readonly string savedSessionCaptureFormat;
    private readonly string savedSessionDisplaySummary;
    /// <summary>
    /// The saved-session fields from here on start as empty strings, empty lists, null or
    /// Transparent colors until a saved session fills them in.
    /// </summary>
    private string savedSessionReplayUi = string.Empty;
    private IReadOnlyList<SessionAnalysisRecord> savedSessionAnalysisRecords = [];
    private string savedSessionFrameDisplayDimensions = string.Empty;
    private string savedSessionFrameTraceId = string.Empty;
    private string savedSessionFrameRenderState = string.Empty;
    private string savedSessionFrameTimebaseCorrection = string.Empty;
    private string? savedSessionFrameSummary;
    private string? savedSessionFrameDetails;
    private SessionCaptureAuthorMetadata savedSessionAuthorMetadata = SessionCaptureAuthorMetadata.Empty;
    private string savedSessionPerformanceProbeId = string.Empty;
    private Color savedSessionDisplayColor = Colors.Transparent;
    private Color savedSessionResolvedLearningAccent = Colors.Transparent;
    private string savedSessionResolvedLearningType = string.Empty;
    private string savedSessionResolvedLearningNotationSystem = string.Empty;
    private DateTimeOffset savedSessionCreatedUtc;
    private DateTimeOffset savedSessionSavedUtc;
    private long savedSessionSizeBytes;
    private string savedSessionAppId = string.Empty;
    private AppLifecycleState savedSessionLifecycleState;
    private DateTimeOffset? savedSessionLifecycleTimestampUtc;
    private string savedSessionProcessId = string.Empty;
    private string savedSessionProcessName = string.Empty;
    private string savedSessionDataSourceLabel = string.Empty;
    private HostMetricChartState? savedSessionMetricChartState;
    private string savedSessionSystemProbeState = string.Empty;
    private string savedSessionPlatformSummary = string.Empty;
    private string savedSessionObservationOrigin = string.Empty;
    private DateTimeOffset? savedSessionQueryStartedAtUtc;
    private DateTimeOffset? savedSessionQueryLastSampledAtUtc;
    private int savedSessionCaptureApplicationCount;
    private int savedSessionCaptureEventCount;
    private IReadOnlyList<SessionTouchInputRecord> savedSessionTouchRecords = [];
    private string savedSessionReplayDataSource = string.Empty;
    private bool savedSessionReplayAreVideoFrame;
    private SessionReplaySource savedSessionReplaySource;
    private bool savedSessionHasReplayFrames;
    private bool savedSessionHasReplayTouches;
    private bool savedSessionHasReplayVisualTree;
    private bool savedSessionHasReplayArtifacts;
    private DeviceAppProfile savedSessionDeviceAppProfile;
    private string? savedSessionAppProfileName;
    private JsonObject? savedSessionAppProfile;
    private string savedSessionDeviceLogicalName = string.Empty;
    private string savedSessionDeviceInstanceName = string.Empty;
    private string savedSessionCaptureIdentity = string.Empty;
    private string savedSessionCaptureLifecycleState = string.Empty;
    private string? savedSessionDeviceModel;
    private string? savedSessionDevicePlatform;
    private string? savedSessionDeviceOsVersion;
    private string? savedSessionAppVersion;
    private string? savedSessionAppBuild;
    private string? savedSessionCaptureSource;
    private string? savedSessionCaptureHost;
    private string? savedSessionDurationText;
    private string? savedSessionFrameCountText;
    private string savedSessionScrubberVideo = string.Empty;
    private string savedSessionFirstFrame = string.Empty;
    private string savedSessionLastFrame = string.Empty;
    private HtmlWebViewSource? savedSessionVideoWebViewSource;
    private string savedSessionApplicationSummary = string.Empty;
    private string savedSessionApplicationDetails = string.Empty;
    private string savedSessionApplicationStatus = string.Empty;
    private HtmlWebViewSource? savedSessionActivityMonitorWebViewSource;
    private bool savedSessionIsPaused;
    private bool savedSessionIsPlaying;
    private bool savedSessionHasAdditionalMetadata;
    private string? savedSessionPlaybackPositionText;
    private string? savedSessionPlaybackDurationText;
    private double savedSessionPlaybackPositionSeconds;
    private double savedSessionPlaybackDurationSeconds;

    /// <summary>
    /// Ignores items whose IsAvailable is false. Each overlay kind flips its show flag and
    /// refreshes the legend. For a metric channel, HashSet.Add returns false when the id is already
    /// hidden, and the Remove that follows makes one click hide and the next click show. For
    /// example, channel 3 not hidden → Add succeeds → hidden; clicked again → Add fails → Remove →
    /// visible. A channel item with a null ChannelId, or an unmatched kind, changes nothing and
    /// skips the refresh.
    /// </summary>
    public void ToggleTelemetryLegendItem(SessionTelemetryLegendItemViewModel item)
    {
        ArgumentNullException.ThrowIfNull(item);
        if (!item.IsAvailable)
        {
            return;
        }

        switch (item.Kind)
        {
            case SessionTelemetryLegendItemKind.Annotations:
                showMetricChartAnnotations = !showMetricChartAnnotations;
                RefreshTelemetryLegend();
                break;

            case SessionTelemetryLegendItemKind.TouchInput:
                showMetricChartTouchInput = !showMetricChartTouchInput;
                RefreshTelemetryLegend();
                break;

            case SessionTelemetryLegendItemKind.VisualTreeSnapshots:
                showMetricChartVisualTreeSnapshots = !showMetricChartVisualTreeSnapshots;
                RefreshTelemetryLegend();
                break;

            case SessionTelemetryLegendItemKind.ArtifactSnapshots:
                showMetricChartArtifactSnapshots = !showMetricChartArtifactSnapshots;
                RefreshTelemetryLegend();
                break;

            case SessionTelemetryLegendItemKind.LifecycleTransitions:
                showMetricChartLifecycleTransitions = !showMetricChartLifecycleTransitions;
                RefreshTelemetryLegend();
                break;

            case SessionTelemetryLegendItemKind.MetricChannel:
                if (item.ChannelId is { } channelId)
                {
                    if (!hiddenMetricChartChannelIds.Add(channelId))
                    {
                        hiddenMetricChartChannelIds.Remove(channelId);
                    }

                    RefreshTelemetryLegend();
                }
                break;
        }
    }

    private void ApplyLogs(AppSessionSnapshot snapshot)
    {
        // Builds the stream list from both the snapshot's LogStreams and its flat Logs, replacing
        // every stream known before.
        logStreams = SessionLogStreams.Normalize(snapshot.LogStreams, snapshot.Logs);
        logEntriesByStreamId.Clear();
        foreach (SessionLogStream stream in logStreams)
        {
            // ToList gives each stream its own list, so later live appends and trims change the
            // view model's copy rather than the snapshot's entries.
            logEntriesByStreamId[stream.StreamId] = stream.Entries.ToList();
        }

        allLogEntries.Clear();
        allLogEntries.AddRange(SessionLogStreams.Flatten(logStreams));
        // Stream options are refreshed before the selection is applied, because
        // ApplySelectedLogStream reads selectedLogStreamOption to decide which entries to show.
        RefreshLogStreamOptions();
        ApplySelectedLogStream(snapshot.CreatedUtc);

        // Recover lifecycle transitions from readable logs the app emitted.
        var sdkEntries = logEntriesByStreamId.GetValueOrDefault("sdk")
            ?? [];
        lifecycleTransitions = SessionLifecycleTransitionParser
            .Build(GetClientLogs(sdkEntries))
            .ToList();
    }


    public void ApplyLogBatch(SessionLogBatchEventArgs batch)
    {
        ArgumentNullException.ThrowIfNull(batch);
        // Wraps the single batch in a one-element collection so it takes exactly the same path as
        // a group of batches.
        ApplyLogBatches([batch]);
    }

    /// <summary>
    /// An empty collection returns at once with no notifications. The stream selection is captured
    /// before the loop, and a null or whitespace id means all streams are shown. Batches for
    /// another SessionId, or with no entries, are skipped. LogSource receives either one
    /// incremental append or a full reset after all batches are merged.
    /// </summary>
    public void ApplyLogBatches(IReadOnlyList<SessionLogBatchEventArgs> batches)
    {
        ArgumentNullException.ThrowIfNull(batches);
        if (batches.Count == 0)
        {
            return;
        }

        string? previousSelectedStreamId = selectedLogStreamOption?.StreamId;
        bool wasAllStreamsSelected = string.IsNullOrWhiteSpace(previousSelectedStreamId);
        bool hasNewStream = false;
        bool hasSelectedTrim = false;
        List<LogEntry>? selectedEntries = null;
        List<LogEntry>? lifecycleEntries = null;

        foreach (SessionLogBatchEventArgs batch in batches)
        {
            if (!string.Equals(batch.SessionId, SessionId, StringComparison.Ordinal) ||
                batch.Entries.Count == 0)
            {
                continue;
            }

            // Every entry is stamped with its batch's stream id before being stored, so the
            // flattened list still records each entry's source.
            LogEntry[] tagged = batch.Entries
                .Select(entry => SessionLogStreams.WithStreamId(entry, batch.StreamId))
                .ToArray();

            // A batch for an unknown stream creates an empty list and a default descriptor. Stream
            // options are refreshed once after the loop instead of once per new stream.
            if (!logEntriesByStreamId.TryGetValue(batch.StreamId, out List<LogEntry>? streamEntries))
            {
                streamEntries = [];
                logEntriesByStreamId[batch.StreamId] = streamEntries;
                List<SessionLogStream> updatedStreams = logStreams.ToList();
                updatedStreams.Add(CreateLiveLogStreamDescriptor(batch.StreamId));
                logStreams = updatedStreams;
                hasNewStream = true;
            }

            streamEntries.AddRange(tagged);
            allLogEntries.AddRange(tagged);
            // Each list is trimmed after every batch, so retention holds even inside a large
            // group. The return values record whether the oldest entries were dropped.
            bool streamTrimmed = TrimLiveLogTail(
                streamEntries,
                MaximumRetainedLiveLogStreamEntryCount,
                LiveLogStreamTrimCount);
            bool allEntriesTrimmed = TrimLiveLogTail(
                allLogEntries,
                MaximumRetainedLiveLogCount,
                LiveLogTrimCount);

            if (wasAllStreamsSelected ||
                string.Equals(previousSelectedStreamId, batch.StreamId, StringComparison.Ordinal))
            {
                selectedEntries ??= [];
                selectedEntries.AddRange(tagged);
                // Only the trim of the list the view is showing matters: the combined list when
                // all streams are selected, otherwise this stream's own list.
                hasSelectedTrim |= wasAllStreamsSelected ? allEntriesTrimmed : streamTrimmed;
            }

            if (string.Equals(batch.StreamId, "sdk", StringComparison.Ordinal))
            {
                lifecycleEntries ??= [];
                lifecycleEntries.AddRange(tagged);
            }
        }

        if (hasNewStream)
        {
            RefreshLogStreamOptions();
        }

        if (selectedEntries is { Count: > 0 })
        {
            IReadOnlyList<LogEntry> selectedSnapshot = ResolveSelectedLogEntries();
            if (hasSelectedTrim)
            {
                // After a trim the front of the shown list has gone, so appending would leave
                // LogSource holding entries that were dropped; it is rebuilt from the current
                // selection instead.
                LogSource.Reset(CreatedUtc, GetClientLogs(selectedSnapshot));
            }
            else
            {
                IReadOnlyList<LogEntry> appended = GetClientLogs(selectedEntries);
                if (appended.Count > 0)
                {
                    LogSource.Append(appended);
                }
            }

            // Recording the count and last entry here keeps a later ApplySelectedLogStream from
            // appending these same entries a second time.
            appliedLogCount = selectedSnapshot.Count;
            appliedLastLog = selectedSnapshot.Count == 0
                ? null
                : selectedSnapshot[selectedSnapshot.Count - 1];

            // These notifications are raised whenever selected entries arrived, without comparing
            // against the earlier values as ApplySelectedLogStream does.
            OnPropertyChanged(nameof(HasLogs));
            OnPropertyChanged(nameof(HasNoLogs));
            OnPropertyChanged(nameof(LogCount));
            OnPropertyChanged(nameof(CloudAiActionStatusText));
            OnPropertyChanged(nameof(CanSubmitCloudAiExtraction));
        }

        if (lifecycleEntries is { Count: > 0 })
        {
            // Only entries from the "sdk" stream are parsed for lifecycle transitions, matching
            // the stream used by ApplyLogs.
            AppendLifecycleTransitions(lifecycleEntries);
        }
    }

    /// <summary>
    /// Despite the name, entries are removed from index 0, the oldest end of the list. Once the
    /// count exceeds maximumCount, the list is cut to maximumCount minus trimCount. Example:
    /// maximum 50,000, trim 5,000, count 50,200 → keep 45,000, remove 5,200. Math.Max turns a
    /// trimCount larger than the maximum into clearing the list. Returns true only when entries
    /// were removed.
    /// </summary>
    private static bool TrimLiveLogTail<T>(List<T> entries, int maximumCount, int trimCount)
    {
        if (entries.Count <= maximumCount)
        {
            return false;
        }

        int retainedCount = Math.Max(0, maximumCount - trimCount);
        entries.RemoveRange(0, entries.Count - retainedCount);
        return true;
    }

    private void ApplyLogStreamDescriptors(IReadOnlyList<SessionLogStream> descriptors)
    {
        if (descriptors.Count == 0)
        {
            return;
        }

        // ToDictionary throws if logStreams already holds two streams with the same id, so ids
        // must stay unique there.
        Dictionary<string, SessionLogStream> byId =
            logStreams.ToDictionary(
                stream => stream.StreamId,
                StringComparer.Ordinal);
        foreach (SessionLogStream descriptor in descriptors)
        {
            // An incoming descriptor replaces any earlier one with the same id; the last duplicate
            // in the input wins.
            byId[descriptor.StreamId] = descriptor;
            // Existing entry lists are kept; only streams with no list yet get an empty one, so
            // metadata updates never drop stored entries.
            if (!logEntriesByStreamId.ContainsKey(descriptor.StreamId))
            {
                logEntriesByStreamId[descriptor.StreamId] = [];
            }
        }

        // "sdk" is always ordered first, then the other streams by display name using ordinal,
        // case-sensitive comparison.
        logStreams = byId.Values
            .OrderBy(stream => stream.StreamId == "sdk" ? 0 : 1)
            .ThenBy(stream => stream.DisplayName, StringComparer.Ordinal)
            .ToArray();
        RefreshLogStreamOptions();
    }

    /// <summary>
    /// Parses each entry on its own and keeps only those that yield a transition. When nothing was
    /// added it returns without sorting or notifying. Otherwise the whole list is re-sorted by
    /// timestamp, which places late-arriving transitions in time order. List.Sort is not stable, so
    /// transitions with equal timestamps may change order.
    /// </summary>
    private void AppendLifecycleTransitions(IReadOnlyList<LogEntry> entries)
    {
        bool appended = false;
        foreach (LogEntry entry in entries)
        {
            SessionLifecycleTransition? transition =
                SessionLifecycleTransitionParser.TryParse(entry);
            if (transition.HasValue)
            {
                lifecycleTransitions.Add(transition.Value);
                appended = true;
            }
        }

        if (!appended)
        {
            return;
        }

        lifecycleTransitions.Sort(
            (left, right) => left.TimestampUtc.CompareTo(right.TimestampUtc));
        OnPropertyChanged(nameof(LifecycleTransitionRecords));
        OnPropertyChanged(nameof(HasLifecycleTransitions));
    }

    /// <summary>
    /// Known stream ids map to a fixed kind and display name. Any other id gets the "imported.log"
    /// kind and uses the id itself as its display name. Every descriptor created here is marked
    /// "active".
    /// </summary>
    private static SessionLogStream CreateLiveLogStreamDescriptor(string streamId)
    {
        return new SessionLogStream
        {
            StreamId = streamId,
            Kind = streamId switch
            {
                "sdk" => "melreto.sdk",
                "android-logcat" => "android.logcat",
                "apple-unified-log" => "apple.unified-log",
                _ => "imported.log",
            },
            DisplayName = streamId switch
            {
                "sdk" => "Melreto SDK",
                "android-logcat" => "Android Logcat",
                "apple-unified-log" => "Apple Unified Log",
                _ => streamId,
            },
            Status = "active",
        };
    }

    private void ApplySelectedLogStream()
    {
        // Uses the session's CreatedUtc, whereas ApplyLogs passes the incoming snapshot's creation
        // time.
        ApplySelectedLogStream(CreatedUtc);
    }

    /// <summary>
    /// Reset happens when forced, when the selection shrank below appliedLogCount (after a trim or
    /// a stream switch), when LogSource is empty but entries exist, or when
    /// HasAppliedLogTailChanged reports a different tail. Otherwise only the growth is appended:
    /// with 120 applied and 150 selected, entries 120 to 149 (30 entries) are converted and
    /// appended. Equal count with an unchanged tail pushes nothing.
    /// </summary>
    private void ApplySelectedLogStream(DateTimeOffset sessionCreatedUtc)
    {
        // Counts are captured before the update so property notifications fire only for values
        // that actually changed.
        bool hadLogs = HasLogs;
        int previousLogCount = LogCount;
        IReadOnlyList<LogEntry> selectedEntries = ResolveSelectedLogEntries();

        if (forceLogSourceReset ||
            selectedEntries.Count < appliedLogCount ||
            (appliedLogCount == 0 && LogSource.Count == 0 && selectedEntries.Count > 0) ||
            HasAppliedLogTailChanged(selectedEntries))
        {
            LogSource.Reset(sessionCreatedUtc, GetClientLogs(selectedEntries));
            appliedLogCount = selectedEntries.Count;
            forceLogSourceReset = false;
        }
        else if (selectedEntries.Count > appliedLogCount)
        {
            IReadOnlyList<LogEntry> addedLogs = GetClientLogs(
                selectedEntries,
                appliedLogCount,
                selectedEntries.Count - appliedLogCount);
            if (addedLogs.Count > 0)
            {
                LogSource.Append(addedLogs);
            }

            appliedLogCount = selectedEntries.Count;
        }

        // Refreshed on every path, including when nothing was pushed, so the next tail comparison
        // uses the current last entry.
        appliedLastLog = selectedEntries.Count == 0 ? null : selectedEntries[^1];

        if (hadLogs != HasLogs)
        {
            OnPropertyChanged(nameof(HasLogs));
            OnPropertyChanged(nameof(HasNoLogs));
        }

        if (previousLogCount != LogCount)
        {
            OnPropertyChanged(nameof(LogCount));
            OnPropertyChanged(nameof(CloudAiActionStatusText));
            OnPropertyChanged(nameof(CanSubmitCloudAiExtraction));
        }

        // Runs last, after LogSource and the counts reflect the new selection.
        UpdateSelectedLogPosition();
    }

    private IReadOnlyList<LogEntry> ResolveSelectedLogEntries()
    {
        // Returns the stored lists themselves, not copies, so later appends and trims show through
        // to callers holding the result.
        string? selectedStreamId = selectedLogStreamOption?.StreamId;
        if (string.IsNullOrWhiteSpace(selectedStreamId))
        {
            return allLogEntries;
        }

        // A stream id that has no stored list yields an empty array rather than falling back to
        // all entries.
        return logEntriesByStreamId.TryGetValue(
            selectedStreamId,
            out List<LogEntry>? entries)
                ? entries
                : Array.Empty<LogEntry>();
    }
}
