/*
 * Turns a session snapshot into the bindable state for one session view. It builds log stream
 * choices and filters client log entries, and it picks the newest general analysis and flow chart.
 * It also lists saved artifact snapshots as tabs and lets the user browse a chosen snapshot's
 * files in linked columns, then tracks attachment drafts and busy flags. ApplyArtifactSnapshots
 * sorts the records and rebuilds the tabs. ApplySelectedArtifactSnapshot marks one tab and, when
 * the record changes, resets the columns to a root column. BrowseArtifactEntry then adds or trims
 * columns as entries are clicked. Derived properties are read-only, so each state change is
 * followed by the matching Notify… method to raise their change events.
 */
using System.Collections.ObjectModel;
using Melreto;

namespace Melreto.Studio.ViewModels;

internal sealed partial class SessionViewModel : Melreto.Studio.Mvvm.BaseViewModel
{
    /// <summary>
    /// Rebuilds the stream picker with the "All streams" option first, followed by one option per
    /// entry in logStreams. It then restores the previous choice by ordinal StreamId match, falling
    /// back to the first option.
    /// </summary>
    private void RefreshLogStreamOptions()
    {
        // The id is read before Replace because the old option objects are discarded, and matching
        // is done by id rather than by reference.
        var selectedStreamId = selectedLogStreamOption?.StreamId;
        var options = new System.Collections.Generic.List<SessionLogStreamOptionViewModel> { CreateAllLogStreamsOption() };
        options.AddRange(logStreams.Select(stream => new SessionLogStreamOptionViewModel
        {
            StreamId = stream.StreamId,
            DisplayText = stream.DisplayName
        }));

        Melreto.Studio.Utilities.ObservableCollectionSync.Replace(LogStreamOptions, options);
        // LogStreamOptions[0] always exists because the "All streams" option is always added
        // first. The backing field is assigned directly, so the change events are raised by hand
        // below.
        selectedLogStreamOption = LogStreamOptions.FirstOrDefault(option => string.Equals(option.StreamId, selectedStreamId, System.StringComparison.Ordinal)) ?? LogStreamOptions[0];
        OnPropertyChanged(nameof(SelectedLogStreamOption));
        OnPropertyChanged(nameof(HasMultipleLogStreams));
    }

    /// <summary>
    /// StreamId is left at its default, which separates this option from the per-stream options
    /// built from logStreams.
    /// </summary>
    private static SessionLogStreamOptionViewModel CreateAllLogStreamsOption() => new()
    {
        DisplayText = "All streams"
    };

    /// <summary>
    /// True only when the list has as many entries as were last applied but its last entry differs
    /// by !=, a change that a count comparison alone misses. For example, with 5 applied entries
    /// ending in A, 5 entries now ending in B gives true. It gives false when nothing has been
    /// applied yet (appliedLogCount 0).
    /// </summary>
    private bool HasAppliedLogTailChanged(System.Collections.Generic.IReadOnlyList<LogEntry> logs) =>
        appliedLogCount != 0 &&
        logs.Count == appliedLogCount &&
        appliedLastLog is not null &&
        logs.Count > 0 &&
        logs[logs.Count - 1] != appliedLastLog;

    private static System.Collections.Generic.IReadOnlyList<LogEntry> GetClientLogs(System.Collections.Generic.IReadOnlyList<LogEntry> logs) =>
        GetClientLogs(logs, 0, logs.Count);

    /// <summary>
    /// Copies logs[startIndex..endIndex) while skipping entries whose StreamId is exactly "sdk" and
    /// whose Source is "Host" in any case. A zero or negative count returns an empty array at once.
    /// </summary>
    private static System.Collections.Generic.IReadOnlyList<LogEntry> GetClientLogs(System.Collections.Generic.IReadOnlyList<LogEntry> logs, int startIndex, int count)
    {
        if (count <= 0)
        {
            return System.Array.Empty<LogEntry>();
        }

        System.Collections.Generic.List<LogEntry>? clientLogs = null;
        // Clamps the range to the list, so logs.Count 10, startIndex 8 and count 5 gives endIndex
        // 10 and examines indexes 8 and 9 only.
        var endIndex = System.Math.Min(logs.Count, startIndex + count);
        for (var index = startIndex; index < endIndex; index++)
        {
            var log = logs[index];
            if (string.Equals(log.StreamId, "sdk", System.StringComparison.Ordinal) &&
                string.Equals(log.Source, "Host", System.StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // The list is allocated only when the first entry is kept, sized for the most entries
            // that could remain. When every entry is skipped, no list is created and the shared
            // empty array is returned.
            clientLogs ??= new System.Collections.Generic.List<LogEntry>(endIndex - index);
            clientLogs.Add(log);
        }

        return (System.Collections.Generic.IReadOnlyList<LogEntry>?)clientLogs ?? System.Array.Empty<LogEntry>();
    }

    /// <summary>
    /// Each latest item is ordered by CompletedUtc, falling back to StartedUtc when the run has not
    /// completed. Missing items produce placeholder summaries and empty text, so the HTML sources
    /// are still built from an empty string.
    /// </summary>
    private void ApplyAnalysis(AppSessionSnapshot snapshot)
    {
        var latestAnalysis = snapshot.Analyses.Where(IsGeneralAnalysis).OrderByDescending(analysis => analysis.CompletedUtc ?? analysis.StartedUtc).FirstOrDefault();
        var latestFlowChart = snapshot.Analyses.Where(analysis => SessionAnalysisKind.Normalize(analysis.AnalysisKind) == "FlowChart").OrderByDescending(analysis => analysis.CompletedUtc ?? analysis.StartedUtc).FirstOrDefault();
        LatestAnalysisSummary = latestAnalysis is null ? "No saved analysis yet." : BuildAnalysisSummary(latestAnalysis);
        LatestFlowChartSummary = latestFlowChart is null ? "No saved flow chart yet." : BuildAnalysisSummary(latestFlowChart);
        // FinalResponse is preferred, and the transcript is used only when the final response is
        // null or whitespace.
        LatestAnalysisText = latestAnalysis is null
            ? string.Empty
            : string.IsNullOrWhiteSpace(latestAnalysis.FinalResponse)
                ? latestAnalysis.Transcript ?? string.Empty
                : latestAnalysis.FinalResponse;
        LatestAnalysisSource = Features.SessionAnalysis.AnalysisHtmlBuilder.CreateSource(LatestAnalysisText);
        LatestFlowChartMermaid = latestFlowChart?.MermaidDefinition?.Trim() ?? string.Empty;
        LatestFlowChartSource = Features.SessionAnalysis.MermaidHtmlBuilder.CreateSource(LatestFlowChartMermaid);
    }

    /// <summary>
    /// Holds one tab per record in artifactSnapshots, in the same sorted order.
    /// selectedArtifactSnapshotIndex indexes into this collection.
    /// </summary>
    public System.Collections.ObjectModel.ObservableCollection<SessionArtifactSnapshotViewModel> ArtifactSnapshotTabs { get; } = new();

    /// <summary>
    /// The first column lists the root of the selected snapshot. Each later column lists the
    /// children of the directory selected in the column before it.
    /// </summary>
    public System.Collections.ObjectModel.ObservableCollection<SessionArtifactColumnViewModel> SelectedArtifactColumns { get; } = new();

    public System.Collections.Generic.IReadOnlyList<SessionArtifactSnapshot> ArtifactSnapshotRecords => artifactSnapshots;

    public int ArtifactSnapshotCount => ArtifactSnapshotTabs.Count;

    public bool HasArtifactSnapshots => ArtifactSnapshotCount > 0;

    public bool HasNoArtifactSnapshots => !HasArtifactSnapshots;

    /// <summary>
    /// The tab strip is hidden only when exactly one snapshot exists and it is selected. With two
    /// snapshots, or with one that is unselected, it is shown.
    /// </summary>
    public bool ShowArtifactSnapshotTabs => HasArtifactSnapshots && (ArtifactSnapshotCount > 1 || !HasSelectedArtifactSnapshot);

    public string? SelectedArtifactSnapshotId => selectedArtifactSnapshotId;

    public SessionArtifactSnapshotViewModel? SelectedArtifactSnapshot => selectedArtifactSnapshot;

    public int SelectedArtifactSnapshotIndex => selectedArtifactSnapshotIndex;

    public bool HasSelectedArtifactSnapshot => SelectedArtifactSnapshot is not null;

    public SessionArtifactEntryViewModel? SelectedArtifactEntry => selectedArtifactEntry;

    public bool HasSelectedArtifactEntry => SelectedArtifactEntry is not null;

    /// <summary>
    /// Recomputed on every read from the selected snapshot and entry, so it changes only through
    /// NotifyArtifactEntrySelectionChanged.
    /// </summary>
    public string SelectedArtifactEntryLocalPath => BuildSelectedArtifactEntryLocalPath();

    public string SelectedArtifactSnapshotTitle => SelectedArtifactSnapshot?.Title ?? "No artifact snapshot selected";

    public string SelectedArtifactSnapshotTimeDisplay
    {
        get
        {
            if (SelectedArtifactSnapshot is not { } snapshot)
            {
                return string.Empty;
            }

            // Converts the UTC capture time to local time and shows only hours, minutes and
            // seconds, with no date.
            return $"Captured at {snapshot.CapturedAtUtc.ToLocalTime():HH:mm:ss}";
        }
    }

    public string SelectedArtifactSnapshotDetailSummary => SelectedArtifactSnapshot?.DetailSummary ?? string.Empty;

    public string SelectedArtifactSnapshotIdDisplay => SelectedArtifactSnapshot?.SnapshotIdDisplay ?? string.Empty;

    public string ArtifactSnapshotInteractionHint
    {
        get
        {
            if (IsLive)
            {
                return "Browse the live app sandbox, then right-click a file or folder to save a replayable artifact snapshot.";
            }

            return HasSelectedArtifactSnapshot
                ? "Open folders in the saved snapshot. Right-click a file or folder for more actions."
                : "Saved artifact snapshots from the live app appear here.";
        }
    }

    /// <summary>
    /// The timeline probe moves only when the caller asks and the trimmed id matches a stored
    /// record. An unknown id still clears the tab selection.
    /// </summary>
    public void SelectArtifactSnapshot(string? snapshotId, bool updateTimelineProbe = false)
    {
        var normalizedSnapshotId = NormalizeArtifactSnapshotId(snapshotId);
        ApplySelectedArtifactSnapshot(normalizedSnapshotId);

        if (updateTimelineProbe && TryGetArtifactSnapshot(normalizedSnapshotId, out var snapshot) && snapshot is not null)
        {
            SetTimelineProbeTimestamp(snapshot.CapturedAtUtc);
        }
    }

    /// <summary>
    /// A null entry does nothing. Without a column, the entry's column is looked up. If the entry
    /// sits in no column, only the selected entry changes and no highlight flags are touched.
    /// </summary>
    public void BrowseArtifactEntry(SessionArtifactColumnViewModel? column, SessionArtifactEntryViewModel? entry)
    {
        if (entry is null)
        {
            return;
        }

        column ??= FindArtifactColumn(entry);
        if (column is not null)
        {
            SelectArtifactEntryInColumn(column, entry);
        }
        else
        {
            selectedArtifactEntry = entry;
        }

        // A directory opens a new column of its children after its own column. A file closes every
        // deeper column, so clicking a file in the root of Files > src > lib leaves only Files.
        if (entry.IsDirectory)
        {
            ReplaceArtifactColumnsAfter(column, CreateArtifactColumn(entry.Name, entry.SnapshotRelativePath));
        }
        else if (column is not null)
        {
            RemoveArtifactColumnsAfter(column);
        }

        NotifyArtifactEntrySelectionChanged();
    }

    public SessionArtifactSnapshot? GetSelectedArtifactSnapshotRecord() => SelectedArtifactSnapshot?.Snapshot;

    /// <summary>
    /// The reference check skips work when the same collection instance arrives again. A new
    /// instance with equal contents is still fully rebuilt.
    /// </summary>
    private void ApplyArtifactSnapshots(AppSessionSnapshot snapshot)
    {
        if (ReferenceEquals(appliedArtifactSnapshotSource, snapshot.ArtifactSnapshots))
        {
            return;
        }

        appliedArtifactSnapshotSource = snapshot.ArtifactSnapshots;
        // Records are ordered by capture time, with ordinal snapshot id breaking ties, so the last
        // tab is the newest.
        artifactSnapshots = snapshot.ArtifactSnapshots
            .OrderBy(artifactSnapshot => artifactSnapshot.CapturedAtUtc)
            .ThenBy(artifactSnapshot => artifactSnapshot.SnapshotId, System.StringComparer.Ordinal)
            .ToArray();

        var previousSelectedSnapshotId = selectedArtifactSnapshotId;
        var tabs = artifactSnapshots.Select(artifactSnapshot => new SessionArtifactSnapshotViewModel(artifactSnapshot)).ToArray();
        Melreto.Studio.Utilities.ObservableCollectionSync.Replace(ArtifactSnapshotTabs, tabs);
        // Keeps the previous selection if that id still exists, otherwise selects the newest tab.
        // An empty list yields null, which leaves nothing selected.
        var selectedSnapshotId = previousSelectedSnapshotId is not null
            && tabs.Any(tab => string.Equals(tab.SnapshotId, previousSelectedSnapshotId, System.StringComparison.Ordinal))
                ? previousSelectedSnapshotId
                : tabs.LastOrDefault()?.SnapshotId;

        ApplySelectedArtifactSnapshot(selectedSnapshotId);
    }

    /// <summary>
    /// Raises change events for the properties derived from the tab count and IsLive.
    /// </summary>
    private void NotifySnapshotArtifactStateChanged()
    {
        OnPropertyChanged(nameof(ArtifactSnapshotRecords));
        OnPropertyChanged(nameof(ArtifactSnapshotCount));
        OnPropertyChanged(nameof(HasArtifactSnapshots));
        OnPropertyChanged(nameof(HasNoArtifactSnapshots));
        OnPropertyChanged(nameof(ShowArtifactSnapshotTabs));
        OnPropertyChanged(nameof(ArtifactSnapshotInteractionHint));
    }

    /// <summary>
    /// Clears the selection first, then marks every tab's IsSelected. An unknown or blank id leaves
    /// all tabs unselected, with the snapshot null and the index -1.
    /// </summary>
    private void ApplySelectedArtifactSnapshot(string? snapshotId)
    {
        var normalizedSnapshotId = NormalizeArtifactSnapshotId(snapshotId);
        var previousSnapshot = selectedArtifactSnapshot?.Snapshot;
        selectedArtifactSnapshotId = normalizedSnapshotId;
        selectedArtifactSnapshot = null;
        selectedArtifactSnapshotIndex = -1;

        for (var index = 0; index < ArtifactSnapshotTabs.Count; index++)
        {
            var selected = string.Equals(ArtifactSnapshotTabs[index].SnapshotId, normalizedSnapshotId, System.StringComparison.Ordinal);
            ArtifactSnapshotTabs[index].IsSelected = selected;
            if (selected)
            {
                selectedArtifactSnapshot = ArtifactSnapshotTabs[index];
                selectedArtifactSnapshotIndex = index;
            }
        }

        var newSelectedSnapshot = selectedArtifactSnapshot?.Snapshot;
        // The columns are reset only when the underlying record instance changes. Reselecting the
        // same snapshot therefore keeps the open columns and the selected entry.
        if (!ReferenceEquals(previousSnapshot, newSelectedSnapshot))
        {
            // Must run after selectedArtifactSnapshot is set, because building the root column
            // reads that field to list entries.
            ApplySelectedArtifactSnapshotPayload(newSelectedSnapshot);
        }

        NotifyArtifactSnapshotSelectionChanged();
    }

    /// <summary>
    /// Drops the entry selection and resets the columns to a single root column titled "Files" with
    /// an empty parent path. With no snapshot, no columns remain.
    /// </summary>
    private void ApplySelectedArtifactSnapshotPayload(SessionArtifactSnapshot? snapshot)
    {
        selectedArtifactEntry = null;
        var columns = snapshot is null ? Array.Empty<SessionArtifactColumnViewModel>() : new[] { CreateArtifactColumn("Files", string.Empty) };
        Melreto.Studio.Utilities.ObservableCollectionSync.Replace(SelectedArtifactColumns, columns);
        NotifyArtifactEntrySelectionChanged();
    }

    /// <summary>
    /// A blank title becomes "Artifacts". The entries come from the currently selected snapshot, so
    /// that selection must already be in place.
    /// </summary>
    private SessionArtifactColumnViewModel CreateArtifactColumn(string title, string? parentPath)
    {
        var normalizedParentPath = global::SessionArtifactPathNormalizer.Normalize(parentPath);
        var column = new SessionArtifactColumnViewModel
        {
            Title = string.IsNullOrWhiteSpace(title) ? "Artifacts" : title,
            ParentPath = normalizedParentPath
        };
        Melreto.Studio.Utilities.ObservableCollectionSync.Replace(column.Entries, BuildArtifactEntriesForParent(normalizedParentPath));
        return column;
    }

    /// <summary>
    /// Keeps the entries whose normalized parent path equals the requested one, with directories
    /// first and then names ignoring case. For parent "a", the entries "a/b.txt", "a/c" (a
    /// directory) and "d.txt" yield c then b.txt.
    /// </summary>
    private System.Collections.Generic.IReadOnlyList<SessionArtifactEntryViewModel> BuildArtifactEntriesForParent(string? parentPath)
    {
        var snapshot = selectedArtifactSnapshot?.Snapshot;
        if (snapshot is null)
        {
            return Array.Empty<SessionArtifactEntryViewModel>();
        }

        var normalizedParentPath = global::SessionArtifactPathNormalizer.Normalize(parentPath);
        return snapshot.Entries
            .Where(entry => string.Equals(global::SessionArtifactPathNormalizer.GetParentPath(entry.SnapshotRelativePath), normalizedParentPath, System.StringComparison.Ordinal))
            .OrderByDescending(entry => IsArtifactDirectory(entry.Kind))
            .ThenBy(entry => entry.Name, StringComparer.OrdinalIgnoreCase)
            .Select(entry => new SessionArtifactEntryViewModel(entry, ResolveArtifactEntryLocalPath(snapshot, entry)))
            .ToArray();
    }

    /// <summary>
    /// Compares entries by reference across all open columns, so only the clicked entry stays
    /// highlighted. Every other column's SelectedEntry becomes null.
    /// </summary>
    private void SelectArtifactEntryInColumn(SessionArtifactColumnViewModel column, SessionArtifactEntryViewModel entry)
    {
        selectedArtifactEntry = entry;
        foreach (var artifactColumn in SelectedArtifactColumns)
        {
            SessionArtifactEntryViewModel? selectedEntry = null;
            foreach (var artifactEntry in artifactColumn.Entries)
            {
                var selected = ReferenceEquals(artifactEntry, entry);
                artifactEntry.IsSelected = selected;
                if (selected)
                {
                    selectedEntry = artifactEntry;
                }
            }

            artifactColumn.SelectedEntry = selectedEntry;
        }
    }

    /// <summary>
    /// A null or unknown source column counts as the last column, so the new column is appended.
    /// For example, with three columns and a source at index 0, two columns are removed and the new
    /// one is added, leaving two.
    /// </summary>
    private void ReplaceArtifactColumnsAfter(SessionArtifactColumnViewModel? sourceColumn, SessionArtifactColumnViewModel newColumn)
    {
        var sourceIndex = sourceColumn is null ? SelectedArtifactColumns.Count - 1 : SelectedArtifactColumns.IndexOf(sourceColumn);
        if (sourceIndex < 0)
        {
            sourceIndex = SelectedArtifactColumns.Count - 1;
        }

        while (SelectedArtifactColumns.Count > sourceIndex + 1)
        {
            SelectedArtifactColumns.RemoveAt(SelectedArtifactColumns.Count - 1);
        }

        SelectedArtifactColumns.Add(newColumn);
    }

    /// <summary>
    /// An unknown column leaves the columns unchanged.
    /// </summary>
    private void RemoveArtifactColumnsAfter(SessionArtifactColumnViewModel sourceColumn)
    {
        var sourceIndex = SelectedArtifactColumns.IndexOf(sourceColumn);
        if (sourceIndex < 0)
        {
            return;
        }

        while (SelectedArtifactColumns.Count > sourceIndex + 1)
        {
            SelectedArtifactColumns.RemoveAt(SelectedArtifactColumns.Count - 1);
        }
    }

    /// <summary>
    /// Returns the first column whose entry list contains the entry.
    /// </summary>
    private SessionArtifactColumnViewModel? FindArtifactColumn(SessionArtifactEntryViewModel entry) =>
        SelectedArtifactColumns.FirstOrDefault(column => column.Entries.Contains(entry));

    /// <summary>
    /// Raises change events for every property read from the selected tab, including the hint and
    /// tab visibility that depend on it.
    /// </summary>
    private void NotifyArtifactSnapshotSelectionChanged()
    {
        OnPropertyChanged(nameof(SelectedArtifactSnapshotId));
        OnPropertyChanged(nameof(SelectedArtifactSnapshot));
        OnPropertyChanged(nameof(SelectedArtifactSnapshotIndex));
        OnPropertyChanged(nameof(HasSelectedArtifactSnapshot));
        OnPropertyChanged(nameof(ShowArtifactSnapshotTabs));
        OnPropertyChanged(nameof(SelectedArtifactSnapshotTitle));
        OnPropertyChanged(nameof(SelectedArtifactSnapshotTimeDisplay));
        OnPropertyChanged(nameof(SelectedArtifactSnapshotDetailSummary));
        OnPropertyChanged(nameof(SelectedArtifactSnapshotIdDisplay));
        OnPropertyChanged(nameof(ArtifactSnapshotInteractionHint));
    }

    private void NotifyArtifactEntrySelectionChanged()
    {
        OnPropertyChanged(nameof(SelectedArtifactEntry));
        OnPropertyChanged(nameof(HasSelectedArtifactEntry));
        OnPropertyChanged(nameof(SelectedArtifactEntryLocalPath));
    }

    /// <summary>
    /// Returns an empty string until both a snapshot and an entry are selected.
    /// </summary>
    private string BuildSelectedArtifactEntryLocalPath()
    {
        var snapshot = selectedArtifactSnapshot?.Snapshot;
        var entry = selectedArtifactEntry?.Entry;
        return snapshot is null || entry is null
            ? string.Empty
            : ResolveArtifactEntryLocalPath(snapshot, entry);
    }

    /// <summary>
    /// The path is built as SessionFolderPath/artifacts/ArtifactDirectoryName followed by the
    /// segments of the entry's ArchiveRelativePath, while the column tree uses
    /// SnapshotRelativePath. For example, "logs/app.txt" resolves to that root plus logs and
    /// app.txt.
    /// </summary>
    private string ResolveArtifactEntryLocalPath(SessionArtifactSnapshot snapshot, SessionArtifactEntry entry)
    {
        var artifactsRoot = System.IO.Path.Combine(SessionFolderPath, "artifacts", snapshot.ArtifactDirectoryName);
        var relativePath = global::SessionArtifactPathNormalizer.Normalize(entry.ArchiveRelativePath);
        if (string.IsNullOrWhiteSpace(relativePath))
        {
            return artifactsRoot;
        }

        // Splitting on '/' and dropping empty segments lets Path.Combine insert the platform
        // separator, so doubled or trailing slashes add no empty parts.
        return System.IO.Path.Combine([artifactsRoot, .. relativePath.Split('/', System.StringSplitOptions.RemoveEmptyEntries)]);
    }

    /// <summary>
    /// A blank id becomes null, and any other id is trimmed, so " id " matches the stored "id".
    /// </summary>
    private static string? NormalizeArtifactSnapshotId(string? snapshotId) =>
        string.IsNullOrWhiteSpace(snapshotId) ? null : snapshotId.Trim();

    /// <summary>
    /// Runs an ordinal, linear search over the sorted records and returns false for blank ids.
    /// </summary>
    private bool TryGetArtifactSnapshot(string? snapshotId, out SessionArtifactSnapshot? snapshot)
    {
        snapshot = null;
        var resolvedSnapshotId = NormalizeArtifactSnapshotId(snapshotId);
        if (resolvedSnapshotId is null)
        {
            return false;
        }

        snapshot = artifactSnapshots.FirstOrDefault(candidate => string.Equals(candidate.SnapshotId, resolvedSnapshotId, System.StringComparison.Ordinal));
        return snapshot is not null;
    }

    /// <summary>
    /// Matches "directory" in any case, and BuildArtifactEntriesForParent uses it to sort
    /// directories before files.
    /// </summary>
    private static bool IsArtifactDirectory(string? kind) =>
        string.Equals(kind, "directory", StringComparison.OrdinalIgnoreCase);

    public System.Collections.ObjectModel.ObservableCollection<SessionAttachmentViewModel> Attachments { get; } = new();

    /// <summary>
    /// The loading, uploading and opening setters follow one pattern. An equal value returns early.
    /// On a real change they notify the shared attachment state and then raise every flag derived
    /// from the busy state.
    /// </summary>
    public bool IsAttachmentLoading
    {
        get => isAttachmentLoading;
        private set
        {
            if (isAttachmentLoading == value)
            {
                return;
            }

            if (SetProperty(ref isAttachmentLoading, value))
            {
                NotifyAttachmentStateChanged();
            }

            OnPropertyChanged(nameof(IsAttachmentBusy));
            OnPropertyChanged(nameof(CanPickAttachment));
            OnPropertyChanged(nameof(CanAddAttachment));
            OnPropertyChanged(nameof(CanOpenSelectedAttachment));
        }
    }

    public bool IsAttachmentUploading
    {
        get => isAttachmentUploading;
        private set
        {
            if (isAttachmentUploading == value)
            {
                return;
            }

            if (SetProperty(ref isAttachmentUploading, value))
            {
                NotifyAttachmentStateChanged();
            }

            OnPropertyChanged(nameof(IsAttachmentBusy));
            OnPropertyChanged(nameof(CanPickAttachment));
            OnPropertyChanged(nameof(CanAddAttachment));
            OnPropertyChanged(nameof(CanOpenSelectedAttachment));
        }
    }

    public bool IsAttachmentOpening
    {
        get => isAttachmentOpening;
        private set
        {
            if (isAttachmentOpening == value)
            {
                return;
            }

            if (SetProperty(ref isAttachmentOpening, value))
            {
                NotifyAttachmentStateChanged();
            }

            OnPropertyChanged(nameof(IsAttachmentBusy));
            OnPropertyChanged(nameof(CanPickAttachment));
            OnPropertyChanged(nameof(CanAddAttachment));
            OnPropertyChanged(nameof(CanOpenSelectedAttachment));
        }
    }

    /// <summary>
    /// Busy while any one of loading, uploading or opening is set, which blocks picking, adding and
    /// opening.
    /// </summary>
    public bool IsAttachmentBusy => IsAttachmentLoading || IsAttachmentUploading || IsAttachmentOpening;

    /// <summary>
    /// A null message is stored as an empty string.
    /// </summary>
    public string AttachmentMessage
    {
        get => attachmentMessage;
        private set
        {
            if (string.Equals(attachmentMessage, value, StringComparison.Ordinal))
            {
                return;
            }

            if (!SetProperty(ref attachmentMessage, value ?? string.Empty))
            {
                return;
            }

            OnPropertyChanged(nameof(HasAttachmentMessage));
        }
    }

    public bool HasAttachmentMessage => !string.IsNullOrWhiteSpace(AttachmentMessage);

    /// <summary>
    /// The draft name is one input to CanAddAttachment, so each change re-raises that flag.
    /// </summary>
    public string AttachmentDraftName
    {
        get => attachmentDraftName;
        set
        {
            if (string.Equals(attachmentDraftName, value, StringComparison.Ordinal))
            {
                return;
            }

            if (SetProperty(ref attachmentDraftName, value ?? string.Empty))
            {
                NotifyAttachmentStateChanged();
            }

            OnPropertyChanged(nameof(CanAddAttachment));
        }
    }

    public string AttachmentDraftNotes
    {
        get => attachmentDraftNotes;
        set
        {
            if (string.Equals(attachmentDraftNotes, value, StringComparison.Ordinal))
            {
                return;
            }

            SetProperty(ref attachmentDraftNotes, value ?? string.Empty);
        }
    }

    public string AttachmentDraftFileName => attachmentDraftFileName;

    public string AttachmentDraftFilePath => attachmentDraftFilePath;

    /// <summary>
    /// Shows the draft file name with its formatted size, or a placeholder when no file is chosen.
    /// </summary>
    public string AttachmentDraftFileDisplay => string.IsNullOrWhiteSpace(AttachmentDraftFileName)
        ? "No file selected"
        : $"{AttachmentDraftFileName} - {SessionCleanupPolicy.FormatByteSize(attachmentDraftFileSize, false)}";

    public bool HasAttachmentDraftFile => !string.IsNullOrWhiteSpace(AttachmentDraftFilePath);

    public bool CanPickAttachment => IsCloudSyncedForAnalysis && !IsLive && !IsAttachmentBusy;

    /// <summary>
    /// Adding requires a synced, non-live and idle session, a non-blank name, and a draft size that
    /// is positive and within the per-file limit. The existing attachments plus the draft must also
    /// fit the total limit, with negative sizes counted as 0. For example, a 100 MB total limit
    /// with 60 MB stored rejects a 50 MB draft.
    /// </summary>
    public bool CanAddAttachment =>
        IsCloudSyncedForAnalysis &&
        !IsLive &&
        !IsAttachmentBusy &&
        HasAttachmentDraftFile &&
        attachmentDraftFileSize > 0 &&
        attachmentDraftFileSize <= attachmentMaxFileBytes &&
        Attachments.Sum(attachment => Math.Max(0L, attachment.Attachment.ByteSize)) + attachmentDraftFileSize <= attachmentMaxTotalBytes &&
        !string.IsNullOrWhiteSpace(AttachmentDraftName);

    public int AttachmentCount => Attachments.Count;

    public bool HasAttachments => AttachmentCount > 0;

    public bool HasNoAttachments => !HasAttachments;

    public string AttachmentMaxFileSizeDisplay => SessionCleanupPolicy.FormatByteSize(attachmentMaxFileBytes, false);

    /// <summary>
    /// Formats the summed ByteSize of the current attachments against the total limit.
    /// </summary>
    public string AttachmentTotalSizeDisplay => SessionCleanupPolicy.FormatByteSize(Attachments.Sum(attachment => attachment.Attachment.ByteSize), false) + " of " + SessionCleanupPolicy.FormatByteSize(attachmentMaxTotalBytes, false);

    public string AttachmentLimitSummary => $"Max file {AttachmentMaxFileSizeDisplay}. {AttachmentTotalSizeDisplay} used.";
}
