/*
 * Keeps the replay selection state of a session view model in step: the timeline probe time, the
 * chosen annotations, the visual-tree snapshot with its node and hover overlay, the shown screen
 * image, the touches active on it and the focused log range. Public entry points normalize their
 * input and then call shared Apply/Update helpers, which rewrite the backing fields, set
 * IsSelected on the tab view models and raise property changes for the views. When a new
 * AppSessionSnapshot arrives, the Apply*(snapshot) methods rebuild their sorted record arrays, but
 * only when the source list instance or the chart range has changed. Where selected ids still
 * match the rebuilt tabs, those selections are kept. Order matters: the probe field is written
 * before any image or log update runs, because those updates read it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using Melreto.Infrastructure;
using Melreto.Studio.Logs;
using Melreto.Studio.Mvvm;
using Melreto.Studio.Utilities;
using Melreto.Host.Rendering;

namespace Melreto.Studio.ViewModels;

internal sealed partial class SessionViewModel : BaseViewModel
{
    public void SetTimelineProbeTimestamp(DateTimeOffset? timestampUtc)
    {
        // DateTimeOffset equality compares instants, so two equal times with different offsets
        // count as no change; the conversion only fixes the offset that is stored.
        DateTimeOffset? normalized = timestampUtc?.ToUniversalTime();
        if (timelineProbeUtc == normalized)
        {
            return;
        }

        // The field must be set before the updates below, because the playback time for the image
        // and the touches is taken from timelineProbeUtc.
        timelineProbeUtc = normalized;
        OnPropertyChanged(nameof(TimelineProbeUtc));
        UpdateSelectedSessionImage();
        UpdateSelectedLogPosition();
    }

    public void FocusReplayAtLogEntry(LogDisplayEntry? logEntry)
    {
        // Live sessions have no replay timeline to move, so log clicks are ignored while live.
        if (logEntry is null || IsLive)
        {
            return;
        }

        DateTimeOffset normalizedTimestampUtc = logEntry.TimestampUtc.ToUniversalTime();
        int focusIndex = logEntry.SourceIndex;
        // A repeat click on the same entry does nothing, but the same time with a different
        // SourceIndex still refocuses the log.
        if (timelineProbeUtc == normalizedTimestampUtc && selectedLogPosition == focusIndex)
        {
            return;
        }

        timelineProbeUtc = normalizedTimestampUtc;
        OnPropertyChanged(nameof(TimelineProbeUtc));
        UpdateSelectedSessionImage();
        // Passing the entry's own index makes the log range focus that row rather than some other
        // row with the same timestamp.
        UpdateSelectedLogPosition(focusIndex);
    }

    public void ClearTimelineProbe()
    {
        // With no probe, the playback time falls back to the selected frame's capture time in
        // replay, or to the current time when live.
        SetTimelineProbeTimestamp(null);
    }

    public void SelectAnnotation(string? annotationId, bool updateTimelineProbe = false)
    {
        // A blank or whitespace id becomes null, and ApplySelectedAnnotation then clears the whole
        // selection.
        string? normalizedAnnotationId = string.IsNullOrWhiteSpace(annotationId)
            ? null
            : annotationId.Trim();
        ApplySelectedAnnotation(normalizedAnnotationId);

        // The probe moves only when asked and only when the id matches a loaded annotation;
        // otherwise the selection changes but the timeline stays put.
        if (updateTimelineProbe && TryGetAnnotation(normalizedAnnotationId, out SessionAnnotation? annotation) && annotation is not null)
        {
            SetTimelineProbeTimestamp(BuildAnnotationFocusTimestamp(annotation));
        }
    }

    public void SelectVisualTreeSnapshot(string? snapshotId, bool updateTimelineProbe = false)
    {
        string? normalizedSnapshotId = string.IsNullOrWhiteSpace(snapshotId)
            ? null
            : snapshotId.Trim();
        ApplySelectedVisualTreeSnapshot(normalizedSnapshotId);

        if (updateTimelineProbe && TryGetVisualTreeSnapshot(normalizedSnapshotId, out SessionVisualTreeSnapshot? visualTreeSnapshot) && visualTreeSnapshot is not null)
        {
            SetTimelineProbeTimestamp(visualTreeSnapshot.CapturedAtUtc);
        }
    }

    public void SelectVisualTreeSnapshotNode(VisualTreeNodeViewModel node)
    {
        ArgumentNullException.ThrowIfNull(node);
        ApplySelectedVisualTreeSnapshotNode(node);
    }

    public void SetHoveredVisualTreeSnapshotNode(VisualTreeNodeViewModel? node)
    {
        // Repeated hover events for the same node skip rebuilding the overlay rectangles.
        if (ReferenceEquals(hoveredVisualTreeSnapshotNode, node))
        {
            return;
        }

        hoveredVisualTreeSnapshotNode = node;
        ApplySelectedVisualTreeSnapshotOverlay();
    }

    public SessionAnnotation? GetSelectedAnnotationRecord()
    {
        return selectedAnnotation?.Annotation;
    }

    public SessionVisualTreeSnapshot? GetSelectedVisualTreeSnapshotRecord()
    {
        return selectedVisualTreeSnapshot?.Snapshot;
    }

    public IReadOnlyList<SessionAnnotation> GetSelectedAnnotationRecords()
    {
        // The result follows the sorted annotation order, not the order in which items were
        // selected.
        return selectedAnnotationIds.Count == 0
            ? Array.Empty<SessionAnnotation>()
            : annotations
                .Where(annotation => selectedAnnotationIds.Contains(annotation.AnnotationId))
                .ToArray();
    }

    public void SelectAnnotationRange(string? annotationId)
    {
        string? normalizedAnnotationId = NormalizeAnnotationId(annotationId);
        if (normalizedAnnotationId is null)
        {
            ApplySelectedAnnotation(null);
            return;
        }

        // An id with no tab is ignored and the current selection is left as it is.
        int targetIndex = FindAnnotationTabIndex(normalizedAnnotationId);
        if (targetIndex < 0)
        {
            return;
        }

        // The anchor is the stored anchor, then the primary selection, then the clicked item
        // itself, so a first range click just selects that one item.
        string anchorAnnotationId = NormalizeAnnotationId(selectionAnchorAnnotationId)
            ?? NormalizeAnnotationId(selectedAnnotationId)
            ?? normalizedAnnotationId;
        int anchorIndex = FindAnnotationTabIndex(anchorAnnotationId);
        if (anchorIndex < 0)
        {
            ApplySelectedAnnotation(normalizedAnnotationId);
            return;
        }

        // Example: tabs A,B,C,D with anchor B and click on D give start 1 and end 3, so Take(3)
        // selects B,C,D; D becomes primary and B stays the anchor for the next range click.
        int startIndex = Math.Min(anchorIndex, targetIndex);
        int endIndex = Math.Max(anchorIndex, targetIndex);
        string[] rangeAnnotationIds = AnnotationTabs
            .Skip(startIndex)
            .Take(endIndex - startIndex + 1)
            .Select(tab => tab.AnnotationId)
            .ToArray();
        ApplyAnnotationSelection(normalizedAnnotationId, rangeAnnotationIds, anchorAnnotationId);
    }

    public void PrepareAnnotationContextSelection(string? annotationId, bool extendRange)
    {
        string? normalizedAnnotationId = NormalizeAnnotationId(annotationId);
        if (normalizedAnnotationId is null)
        {
            return;
        }

        if (extendRange)
        {
            SelectAnnotationRange(normalizedAnnotationId);
            return;
        }

        // If the item is already part of a multi-selection, the whole selection is kept and only
        // the primary moves to it, so a context action can work on every selected item.
        if (selectedAnnotationIds.Contains(normalizedAnnotationId))
        {
            ApplyAnnotationSelection(
                normalizedAnnotationId,
                selectedAnnotationIds,
                selectionAnchorAnnotationId ?? normalizedAnnotationId);
            return;
        }

        // An item outside the selection replaces it with a single selection.
        ApplySelectedAnnotation(normalizedAnnotationId);
    }

    public void SetAppPresentation(
        string? appDisplayName,
        string? appIconGlyph,
        string? codebasePath,
        string? appIconImagePath)
    {
        // A missing display name falls back to ClientName, so the app always has a title.
        this.appDisplayName = string.IsNullOrWhiteSpace(appDisplayName)
            ? ClientName
            : appDisplayName.Trim();
        // Unlike the other inputs, the glyph is not trimmed.
        AppIconGlyph = string.IsNullOrWhiteSpace(appIconGlyph)
            ? "\uE1E0"
            : appIconGlyph;
        AppIconImagePath = string.IsNullOrWhiteSpace(appIconImagePath)
            ? null
            : appIconImagePath.Trim();
        CodebasePath = string.IsNullOrWhiteSpace(codebasePath) ? null : codebasePath.Trim();
        // These notifications cover properties that are worked out from the name and icon fields
        // set above.
        OnPropertyChanged(nameof(AppDisplayName));
        OnPropertyChanged(nameof(DisplayTitle));
        OnPropertyChanged(nameof(AppIdentityDisplay));
        OnPropertyChanged(nameof(SessionListTitle));
        OnPropertyChanged(nameof(TabTitle));
    }

    private void ApplyAnnotations(AppSessionSnapshot snapshot)
    {
        // Sorting by start, then end (an open annotation counts its start as its end), then
        // ordinal id gives a stable tab order; range selection relies on that order through tab
        // indices.
        annotations = snapshot.Annotations
            .OrderBy(static annotation => annotation.StartUtc)
            .ThenBy(static annotation => annotation.EndUtc ?? annotation.StartUtc)
            .ThenBy(static annotation => annotation.AnnotationId, StringComparer.Ordinal)
            .ToArray();

        // The old selection is copied before the tabs are replaced, because the new
        // SessionAnnotationViewModel objects start out unselected and have to be marked again.
        string? previousSelectedAnnotationId = selectedAnnotationId;
        string[] previousSelectedAnnotationIds = selectedAnnotationIds.ToArray();
        string? previousSelectionAnchorAnnotationId = selectionAnchorAnnotationId;
        SessionAnnotationViewModel[] previousTabs = AnnotationTabs.ToArray();
        SessionAnnotationViewModel[] nextTabs = annotations
            .Select(annotation => new SessionAnnotationViewModel(annotation))
            .ToArray();
        ObservableCollectionSync.Replace(AnnotationTabs, nextTabs);

        HashSet<string> nextTabIds = nextTabs
            .Select(tab => tab.AnnotationId)
            .ToHashSet(StringComparer.Ordinal);
        // Only ids that still exist survive, and they keep their previous order.
        string[] restoredSelectedAnnotationIds = previousSelectedAnnotationIds
            .Where(nextTabIds.Contains)
            .ToArray();
        string? restoredSelectionAnchorAnnotationId = !string.IsNullOrWhiteSpace(previousSelectionAnchorAnnotationId) &&
                                                      nextTabIds.Contains(previousSelectionAnchorAnnotationId)
            ? previousSelectionAnchorAnnotationId
            : null;
        if (restoredSelectedAnnotationIds.Length > 0)
        {
            // The previous primary is kept if it survived; otherwise the first surviving id is
            // used, and the anchor falls back to that primary.
            string restoredPrimaryAnnotationId = !string.IsNullOrWhiteSpace(previousSelectedAnnotationId) &&
                                                 nextTabIds.Contains(previousSelectedAnnotationId)
                ? previousSelectedAnnotationId
                : restoredSelectedAnnotationIds[0];
            ApplyAnnotationSelection(
                restoredPrimaryAnnotationId,
                restoredSelectedAnnotationIds,
                restoredSelectionAnchorAnnotationId ?? restoredPrimaryAnnotationId);
            return;
        }

        // With nothing to restore, the annotation at the current timeline position is preferred.
        // ApplyAnnotationSelection drops any id with no current tab, so the previous-id fallback
        // selects something only if that id is among the rebuilt tabs.
        string? fallbackId = ResolveCurrentAnnotationId() ??
                             (previousSelectedAnnotationId is not null &&
                              previousTabs.Any(tab => string.Equals(tab.AnnotationId, previousSelectedAnnotationId, StringComparison.Ordinal))
                                 ? previousSelectedAnnotationId
                                 : null);
        ApplySelectedAnnotation(fallbackId);
    }

    private void ApplyVisualTreeSnapshots(AppSessionSnapshot snapshot)
    {
        // The same list instance means nothing changed, so tabs and selection are left alone.
        if (ReferenceEquals(appliedVisualTreeSnapshotSource, snapshot.VisualTreeSnapshots))
        {
            return;
        }

        appliedVisualTreeSnapshotSource = snapshot.VisualTreeSnapshots;
        visualTreeSnapshots = snapshot.VisualTreeSnapshots
            .OrderBy(static visualTreeSnapshot => visualTreeSnapshot.CapturedAtUtc)
            .ThenBy(static visualTreeSnapshot => visualTreeSnapshot.SnapshotId, StringComparer.Ordinal)
            .ToArray();

        string? previousSelectedSnapshotId = selectedVisualTreeSnapshotId;
        SessionVisualTreeSnapshotViewModel[] nextTabs = visualTreeSnapshots
            .Select(visualTreeSnapshot => new SessionVisualTreeSnapshotViewModel(visualTreeSnapshot))
            .ToArray();
        ObservableCollectionSync.Replace(VisualTreeSnapshotTabs, nextTabs);

        // The previous snapshot stays selected if it is still present; otherwise the most recently
        // captured snapshot is chosen. An empty list gives null, which clears the selection.
        string? fallbackId = previousSelectedSnapshotId is not null &&
                             nextTabs.Any(tab => string.Equals(tab.SnapshotId, previousSelectedSnapshotId, StringComparison.Ordinal))
            ? previousSelectedSnapshotId
            : nextTabs.LastOrDefault()?.SnapshotId;
        ApplySelectedVisualTreeSnapshot(fallbackId);
    }

    private string? ResolveRecordedAppIconImagePath(SessionAppIcon? appIcon)
    {
        if (appIcon is null)
        {
            return null;
        }

        string path = SessionAppIconArtifactPath.ResolveSessionIconPath(
            sessionCapturesRootPath,
            AppId,
            SessionId,
            appIcon);
        // Null is returned when the resolved icon file is not on disk, so callers never get a path
        // that points nowhere.
        return File.Exists(path) ? path : null;
    }

    private void ApplySessionImages(AppSessionSnapshot snapshot)
    {
        if (ReferenceEquals(appliedSessionImageSource, snapshot.Images))
        {
            return;
        }

        appliedSessionImageSource = snapshot.Images;
        // Frames are ordered by capture time for the selection logic that uses them.
        sessionImages = snapshot.Images
            .OrderBy(static frame => frame.CapturedAtUtc)
            .ToArray();
        // Both the snapshot screenshot and the main session image are resolved from sessionImages,
        // so both are refreshed once the array is replaced.
        UpdateSelectedVisualTreeSnapshotImage();
        UpdateSelectedSessionImage();
    }

    private void ApplyTouches(AppSessionSnapshot snapshot)
    {
        if (ReferenceEquals(appliedTouchSource, snapshot.Touches))
        {
            return;
        }

        appliedTouchSource = snapshot.Touches;
        // The secondary ordinal id sort keeps the order stable for touches with the same time,
        // which TouchListsEqual needs because it compares by position.
        touchRecords = snapshot.Touches
            .OrderBy(static touch => touch.CapturedAtUtc)
            .ThenBy(static touch => touch.Id, StringComparer.Ordinal)
            .ToArray();
        UpdateCurrentSessionImageTouches();
        RefreshTelemetryLegend();
    }

    private void ApplyMetricSnapshot(AppSessionSnapshot snapshot)
    {
        // A rebuild is needed when either source list instance is new or when the chart's time
        // range or live flag no longer matches the snapshot.
        bool metricSourceChanged = !ReferenceEquals(appliedMetricSource, snapshot.Metrics) ||
                                   !ReferenceEquals(appliedMetricChannelSource, snapshot.MetricChannels);
        bool chartRangeChanged = MetricChart.SessionStartUtc != snapshot.CreatedUtc ||
                                 MetricChart.SessionEndUtc != snapshot.LastUpdatedUtc ||
                                 MetricChart.UpdatedAtUtc != snapshot.LastUpdatedUtc ||
                                 MetricChart.IsLive != IsLive;

        if (!metricSourceChanged && !chartRangeChanged)
        {
            return;
        }

        appliedMetricSource = snapshot.Metrics;
        appliedMetricChannelSource = snapshot.MetricChannels;
        // ToDictionary throws on a duplicate ChannelId, so each channel id must appear only once
        // in the snapshot.
        Dictionary<byte, SessionMetricChannel> mergedChannels = snapshot.MetricChannels.ToDictionary(static channel => channel.ChannelId);
        MetricChart = new HostMetricChartState(
            snapshot.Metrics,
            mergedChannels,
            snapshot.CreatedUtc,
            snapshot.LastUpdatedUtc,
            snapshot.LastUpdatedUtc,
            IsLive);
        // Example: 120 samples over 3 channels give "120 samples across 3 channels."
        MetricSummary = snapshot.Metrics.Count == 0
            ? "No telemetry samples received."
            : $"{snapshot.Metrics.Count} samples across {mergedChannels.Count} channels.";

        // Analysis events are reset only when the data itself changed; a change in range or live
        // state alone keeps them.
        if (metricSourceChanged)
        {
            ResetTelemetryAnalysisEvents();
            RefreshTelemetryLegend();
        }

        NotifyTelemetryAnalysisStateChanged();
    }

    private void UpdateSelectedSessionImage()
    {
        SessionImageFrame? selectedFrame = ResolveSelectedSessionImage();
        // With no frame, path and frame id become empty strings and the size becomes 0 rather than
        // null.
        CurrentSessionImagePath = selectedFrame is null
            ? string.Empty
            : SessionImageArtifactPath.ResolveCapturedImagePath(
                sessionCapturesRootPath,
                AppId,
                SessionId,
                selectedFrame);
        CurrentSessionImageFrameId = selectedFrame?.FrameId ?? string.Empty;
        CurrentSessionImageCapturedAtUtc = selectedFrame?.CapturedAtUtc;
        CurrentSessionImagePlaybackUtc = ResolveCurrentSessionImagePlaybackUtc(selectedFrame);
        CurrentSessionImageWidth = selectedFrame?.Width ?? 0;
        CurrentSessionImageHeight = selectedFrame?.Height ?? 0;
        SessionImageSummary = BuildSessionImageSummary(selectedFrame);

        // Touches are recomputed after CurrentSessionImagePlaybackUtc has been set above, because
        // the touch filter reads that value.
        UpdateCurrentSessionImageTouches();
        OnPropertyChanged(nameof(SessionImageStateGlyph));
        OnPropertyChanged(nameof(SessionImageStateLabel));
        OnPropertyChanged(nameof(SessionImageStateBackgroundColor));
        OnPropertyChanged(nameof(SessionImageStateForegroundColor));
        OnPropertyChanged(nameof(ShowSessionImageBackgroundOverlay));
        OnPropertyChanged(nameof(SessionImageBackgroundOverlayMessage));
        OnPropertyChanged(nameof(SessionImageRecords));
        OnPropertyChanged(nameof(SessionImageCount));
    }

    private DateTimeOffset? ResolveCurrentSessionImagePlaybackUtc(SessionImageFrame? selectedFrame)
    {
        // Precedence is the probe time, then in replay the frame's capture time, then the current
        // time when live. Replay with no frame gives null.
        if (timelineProbeUtc is DateTimeOffset probeUtc)
        {
            return probeUtc.ToUniversalTime();
        }

        if (!IsLive)
        {
            return selectedFrame?.CapturedAtUtc;
        }

        return DateTimeOffset.UtcNow;
    }

    private void UpdateCurrentSessionImageTouches()
    {
        // With no touches, no image or no playback time, the overlay list is emptied.
        if (touchRecords.Count == 0 || !HasSessionImage)
        {
            CurrentSessionImageTouches = Array.Empty<SessionTouchInputRecord>();
            return;
        }

        DateTimeOffset? playbackUtc = CurrentSessionImagePlaybackUtc?.ToUniversalTime();
        if (playbackUtc is null)
        {
            CurrentSessionImageTouches = Array.Empty<SessionTouchInputRecord>();
            return;
        }

        SessionTouchInputRecord[] matchingTouches = touchRecords
            .Where(touch => TouchIsActiveAt(touch, playbackUtc.Value))
            .ToArray();
        // When the same touch ids come out in the same order, the existing list is kept rather
        // than replaced.
        if (TouchListsEqual(CurrentSessionImageTouches, matchingTouches))
        {
            return;
        }

        CurrentSessionImageTouches = matchingTouches;
    }

    private static bool TouchIsActiveAt(SessionTouchInputRecord touch, DateTimeOffset playbackUtc)
    {
        DateTimeOffset touchCapturedUtc = touch.CapturedAtUtc.ToUniversalTime();
        // A touch counts from its capture time through 1600 ms after it, both ends included.
        // Example: for a touch at 10:00:00.000, a playback time of 10:00:01.600 matches but
        // 10:00:01.601 or any time before capture does not.
        return playbackUtc >= touchCapturedUtc &&
               playbackUtc - touchCapturedUtc <= TimeSpan.FromMilliseconds(1600);
    }

    private static bool TouchListsEqual(
        IReadOnlyList<SessionTouchInputRecord> left,
        IReadOnlyList<SessionTouchInputRecord> right)
    {
        // Lists are equal only when they hold the same ids in the same positions; the order
        // matters.
        if (left.Count != right.Count)
        {
            return false;
        }

        for (int index = 0; index < left.Count; index++)
        {
            if (!string.Equals(left[index].Id, right[index].Id, StringComparison.Ordinal))
            {
                return false;
            }
        }

        return true;
    }

    private void UpdateSelectedLogPosition(int? preferredFocusIndex = null)
    {
        LogProbeRange? selectedRange = ResolveSelectedLogRange(preferredFocusIndex);
        int? selectedIndex = selectedRange?.FocusIndex;
        // The object Equals overload handles null on either side, and each property is raised only
        // when its value changed.
        if (!Equals(selectedLogRange, selectedRange))
        {
            selectedLogRange = selectedRange;
            OnPropertyChanged(nameof(SelectedLogRange));
        }

        if (selectedLogPosition != selectedIndex)
        {
            selectedLogPosition = selectedIndex;
            OnPropertyChanged(nameof(SelectedLogPosition));
        }

        // LogScrollMode is raised on every call, even when neither range nor position changed.
        OnPropertyChanged(nameof(LogScrollMode));
    }

    private void UpdateSelectedAnnotationFromTimeline()
    {
        // A multi-selection chosen by the user is not replaced as the timeline moves.
        if (HasMultipleSelectedAnnotations)
        {
            return;
        }

        string? resolvedAnnotationId = ResolveCurrentAnnotationId();
        if (string.Equals(selectedAnnotationId, resolvedAnnotationId, StringComparison.Ordinal))
        {
            return;
        }

        ApplySelectedAnnotation(resolvedAnnotationId);
    }

    private void ApplySelectedAnnotation(string? annotationId)
    {
        string? normalizedAnnotationId = NormalizeAnnotationId(annotationId);
        // A single id also becomes its own anchor; null clears the selection, the primary and the
        // anchor together.
        ApplyAnnotationSelection(
            normalizedAnnotationId,
            normalizedAnnotationId is null ? Array.Empty<string>() : [normalizedAnnotationId],
            normalizedAnnotationId);
    }

    private void ApplySelectedVisualTreeSnapshot(string? snapshotId)
    {
        string? normalizedSnapshotId = NormalizeVisualTreeSnapshotId(snapshotId);
        SessionVisualTreeSnapshot? previousSnapshotRecord = selectedVisualTreeSnapshot?.Snapshot;
        // The requested id is stored even if no tab matches, in which case the selected tab stays
        // null and the index stays -1.
        selectedVisualTreeSnapshotId = normalizedSnapshotId;
        selectedVisualTreeSnapshot = null;
        selectedVisualTreeSnapshotIndex = -1;

        for (int index = 0; index < VisualTreeSnapshotTabs.Count; index++)
        {
            bool isSelected = string.Equals(
                VisualTreeSnapshotTabs[index].SnapshotId,
                normalizedSnapshotId,
                StringComparison.Ordinal);
            VisualTreeSnapshotTabs[index].IsSelected = isSelected;
            if (isSelected)
            {
                selectedVisualTreeSnapshot = VisualTreeSnapshotTabs[index];
                selectedVisualTreeSnapshotIndex = index;
            }
        }

        SessionVisualTreeSnapshot? nextSnapshotRecord = selectedVisualTreeSnapshot?.Snapshot;
        // The node tree is rebuilt only when the snapshot record itself changes, so choosing the
        // same snapshot again keeps the chosen node and the hover state.
        if (!ReferenceEquals(previousSnapshotRecord, nextSnapshotRecord))
        {
            ApplySelectedVisualTreeSnapshotPayload(nextSnapshotRecord);
        }

        NotifyVisualTreeSnapshotSelectionChanged();
    }

    private void ApplySelectedVisualTreeSnapshotPayload(SessionVisualTreeSnapshot? snapshot)
    {
        SessionImageFrame? visualTreeScreenShot = snapshot is null
            ? null
            : ResolveVisualTreeSnapshotImageFrame(snapshot);
        // When a screenshot frame exists, the payload is adjusted to that frame's width and height
        // so the node rectangles line up with the image.
        JsonObject? normalizedPayload = visualTreeScreenShot is null
            ? snapshot?.Payload
            : VisualTreeToolViewModel.CreatePayloadWithInferredScreenshotCoordinateSpace(
                snapshot?.Payload,
                visualTreeScreenShot.Width,
                visualTreeScreenShot.Height);
        IReadOnlyList<VisualTreeNodeViewModel> nodes = snapshot is null
            ? Array.Empty<VisualTreeNodeViewModel>()
            : VisualTreeToolViewModel.BuildSnapshotNodes(normalizedPayload);
        ObservableCollectionSync.Replace(
            SelectedVisualTreeSnapshotCanvasNodes,
            nodes);

        // The old nodes are gone, so hover and selection are cleared before the overlay is
        // recomputed.
        hoveredVisualTreeSnapshotNode = null;
        ApplySelectedVisualTreeSnapshotNode(null);
        UpdateSelectedVisualTreeSnapshotImage();
        OnPropertyChanged(nameof(IsReplayVisualTreeSnapshotElementSelectionVisible));
    }

    private void ApplySelectedVisualTreeSnapshotNode(VisualTreeNodeViewModel? node)
    {
        // Picking the current node again only refreshes the overlay, for example after a hover
        // ends, and raises no selection change.
        if (ReferenceEquals(selectedVisualTreeSnapshotNode, node))
        {
            ApplySelectedVisualTreeSnapshotOverlay();
            return;
        }

        // Only one node at a time has IsSelected set: the old one is cleared before the new one is
        // marked.
        if (selectedVisualTreeSnapshotNode is not null)
        {
            selectedVisualTreeSnapshotNode.IsSelected = false;
        }

        selectedVisualTreeSnapshotNode = node;

        if (selectedVisualTreeSnapshotNode is not null)
        {
            selectedVisualTreeSnapshotNode.IsSelected = true;
        }

        ApplySelectedVisualTreeSnapshotOverlay();
        NotifyVisualTreeSnapshotNodeSelectionChanged();
    }

    private void ApplySelectedVisualTreeSnapshotOverlay()
    {
        // A hovered node takes precedence over the selected one; once hover clears, the selected
        // node's rectangles return.
        VisualTreeNodeViewModel? overlayNode = hoveredVisualTreeSnapshotNode ?? selectedVisualTreeSnapshotNode;
        ObservableCollectionSync.Replace(
            SelectedVisualTreeSnapshotOverlayRects,
            overlayNode?.OverlayRects ?? Array.Empty<VisualTreeOverlayRectViewModel>());
    }

    private void UpdateSelectedVisualTreeSnapshotImage()
    {
        SessionVisualTreeSnapshot? snapshot = selectedVisualTreeSnapshot?.Snapshot;
        SessionImageFrame? frame = snapshot is null
            ? null
            : ResolveVisualTreeSnapshotImageFrame(snapshot);
        string path = frame is null
            ? string.Empty
            : SessionImageArtifactPath.ResolveCapturedImagePath(
                sessionCapturesRootPath,
                AppId,
                SessionId,
                frame);
        // The path is set only when the image file exists on disk, and otherwise becomes empty.
        SelectedVisualTreeSnapshotImagePath = !string.IsNullOrWhiteSpace(path) && File.Exists(path)
            ? path
            : string.Empty;
        OnPropertyChanged(nameof(IsReplayVisualTreeSnapshotElementSelectionVisible));
    }

    private void ApplyAnnotationSelection(
        string? primaryAnnotationId,
        IEnumerable<string> selectedAnnotationIdsSource,
        string? anchorAnnotationId)
    {
        HashSet<string> allTabIds = AnnotationTabs
            .Select(static tab => tab.AnnotationId)
            .ToHashSet(StringComparer.Ordinal);
        // Ids are trimmed, nulls removed and only ids with a current tab kept, so stale or unknown
        // ids never enter the selection.
        HashSet<string> normalizedAnnotationIds = selectedAnnotationIdsSource
            .Select(NormalizeAnnotationId)
            .Where(static annotationId => annotationId is not null)
            .Select(static annotationId => annotationId!)
            .Where(allTabIds.Contains)
            .ToHashSet(StringComparer.Ordinal);

        string? normalizedPrimaryAnnotationId = NormalizeAnnotationId(primaryAnnotationId);
        if (normalizedPrimaryAnnotationId is not null && allTabIds.Contains(normalizedPrimaryAnnotationId))
        {
            normalizedAnnotationIds.Add(normalizedPrimaryAnnotationId);
        }

        // If the primary is missing or unknown, the first selected id in tab order is used
        // instead. Example: tabs A,B,C, ids {C, X} and primary X leave {C}, so C becomes primary.
        // An empty set gives a null primary.
        if (normalizedPrimaryAnnotationId is null ||
            !normalizedAnnotationIds.Contains(normalizedPrimaryAnnotationId))
        {
            normalizedPrimaryAnnotationId = AnnotationTabs
                .Select(static tab => tab.AnnotationId)
                .FirstOrDefault(normalizedAnnotationIds.Contains);
        }

        selectedAnnotationId = normalizedPrimaryAnnotationId;
        selectedAnnotationIds.Clear();
        foreach (string annotationId in normalizedAnnotationIds)
        {
            selectedAnnotationIds.Add(annotationId);
        }

        string? normalizedAnchorAnnotationId = NormalizeAnnotationId(anchorAnnotationId);
        // An anchor with no tab falls back to the primary, so range selection always starts from
        // an item that exists.
        selectionAnchorAnnotationId = normalizedAnchorAnnotationId is not null &&
                                      allTabIds.Contains(normalizedAnchorAnnotationId)
            ? normalizedAnchorAnnotationId
            : selectedAnnotationId;
        selectedAnnotation = null;
        selectedAnnotationIndex = -1;
        // One pass marks every selected tab and records the primary tab and its index; with no
        // primary they stay null and -1.
        for (int index = 0; index < AnnotationTabs.Count; index++)
        {
            bool isSelected = selectedAnnotationIds.Contains(AnnotationTabs[index].AnnotationId);
            AnnotationTabs[index].IsSelected = isSelected;
            if (string.Equals(AnnotationTabs[index].AnnotationId, selectedAnnotationId, StringComparison.Ordinal))
            {
                selectedAnnotation = AnnotationTabs[index];
                selectedAnnotationIndex = index;
            }
        }

        // The linked snapshot is chosen after the selection fields are final, and listeners are
        // notified last so they see a consistent state.
        SelectVisualTreeSnapshotLinkedToSelectedAnnotation();
        NotifyAnnotationSelectionChanged();
    }
}
