/*
 * Keeps a filtered view of another log source and exposes it through the same ILogSource surface,
 * so consumers read and subscribe to it as they would to the source itself. SetSource and
 * SetCriteria attach the upstream source and the filter, and each one triggers a full rebuild. The
 * upstream EntriesChanged event then drives either an incremental append or another rebuild. While
 * a filter is active, each matching entry is rewrapped with its position in the filtered list, and
 * a map from source position to filtered position is kept so callers can translate indexes and
 * probe ranges. The gate lock guards the filtered list, start time and map, and events are raised
 * after it is released.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Melreto.Studio.Logs;

/// <summary>
/// A contiguous run of positions. Changes coming from the source are in source positions, while
/// changes this class raises are rewritten into positions in the filtered list.
/// </summary>
internal sealed record LogChangeSet(int StartIndex, int Count);

internal sealed class FilteredLogSource : ILogSource
{
    private readonly object gate = new();
    /// <summary>
    /// Maps a source position to the entry's position in logs. It is filled only while a filter is
    /// active and is refilled on each rebuild.
    /// </summary>
    private readonly Dictionary<int, int> sourceIndexToFilteredIndex = new();

    private ILogSource? source;
    private LogFilterCriteria criteria = LogFilterCriteria.None;
    /// <summary>
    /// Holds the filtered view. With no filter it holds the source's own entry objects; with a
    /// filter, each match is a new LogDisplayEntry carrying its filtered position.
    /// </summary>
    private List<LogDisplayEntry> logs = new();
    /// <summary>
    /// Zero point for the StartOffset and EndOffset filters, copied from the source on each
    /// rebuild.
    /// </summary>
    private DateTimeOffset startUtc = DateTimeOffset.UtcNow;
    private bool isDisposed;

    public event EventHandler<LogEntriesChangedEventArgs>? EntriesChanged;

    public DateTimeOffset StartUtc
    {
        get
        {
            lock (gate)
                return startUtc;
        }
    }

    public IReadOnlyList<LogDisplayEntry> Logs
    {
        get
        {
            lock (gate)
                return logs;
        }
    }

    public int Count
    {
        get
        {
            lock (gate)
                return logs.Count;
        }
    }

    public bool TryGetLogAt(int index, out LogDisplayEntry? entry)
    {
        lock (gate)
        {
            // The unsigned cast folds the negative check into one compare: -1 becomes 4294967295,
            // which is never below Count.
            if ((uint)index >= (uint)logs.Count)
            {
                entry = null;
                return false;
            }

            entry = logs[index];
            return true;
        }
    }

    public void SetSource(ILogSource? nextSource)
    {
        ThrowIfDisposed();

        // Setting the same source again does nothing and raises no event.
        if (ReferenceEquals(source, nextSource))
            return;

        // Detaches from the old source before attaching the new one, so only one source ever feeds
        // HandleSourceEntriesChanged.
        if (source is not null)
            source.EntriesChanged -= HandleSourceEntriesChanged;

        source = nextSource;

        if (source is not null)
            source.EntriesChanged += HandleSourceEntriesChanged;

        // Runs even for a null source, which empties the list, resets StartUtc to the current time
        // and raises a reset event.
        RebuildAndNotify();
    }

    public void SetCriteria(LogFilterCriteria nextCriteria)
    {
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(nextCriteria);

        // Criteria that compare equal to the current ones skip the rebuild and the event.
        if (criteria == nextCriteria)
            return;

        criteria = nextCriteria;
        RebuildAndNotify();
    }

    public int? MapSourceIndex(int? sourceIndex)
    {
        if (sourceIndex is not { } index)
            return null;

        lock (gate)
        {
            // Without a filter, the source index is returned unchanged as the position whenever it
            // lies within the list.
            if (!criteria.HasAnyFilter)
                return (uint)index < (uint)logs.Count ? index : null;

            // A missing key means the entry was filtered out. For example, if only source entries
            // 1 and 3 match, the map is {1:0, 3:1}, so 3 maps to 1 and 2 maps to null.
            return sourceIndexToFilteredIndex.TryGetValue(index, out var filteredIndex)
                ? filteredIndex
                : null;
        }
    }

    /// <summary>
    /// Scans the filtered list in order. Start and end are the first and last kept entries that
    /// sourceRange.Contains accepts, and focus is the kept entry at FocusIndex. The result is null
    /// when nothing in the range survives or when the focus entry was filtered out. For example,
    /// kept source entries 1, 3, 4 and 7 at positions 0 to 3, with a range accepting 3 and 4 and
    /// focus 4, give start 1, end 2 and focus 2.
    /// </summary>
    public LogProbeRange? MapProbeRange(LogProbeRange? sourceRange)
    {
        if (sourceRange is null)
            return null;

        lock (gate)
        {
            int? start = null;
            int? end = null;
            int? focus = null;

            foreach (var entry in logs)
            {
                if (!sourceRange.Contains(entry.SourceIndex))
                    continue;

                start ??= entry.Index;
                end = entry.Index;

                if (entry.SourceIndex == sourceRange.FocusIndex)
                    focus = entry.Index;
            }

            return start is null || end is null || focus is null
                ? null
                : new LogProbeRange(start.Value, end.Value, focus.Value);
        }
    }

    public void Dispose()
    {
        // Repeated calls do nothing; after the first call, SetSource and SetCriteria throw
        // ObjectDisposedException.
        if (isDisposed)
            return;

        if (source is not null)
        {
            source.EntriesChanged -= HandleSourceEntriesChanged;
            source = null;
        }

        isDisposed = true;
    }

    private void HandleSourceEntriesChanged(object? sender, LogEntriesChangedEventArgs e)
    {
        // Only a pure append (no reset, nothing removed, something added) is handled
        // incrementally. Every other change, including removals, rebuilds the whole view.
        if (!e.IsReset && e.RemovedChange is null && e.AddedChange is not null)
        {
            AppendAndNotify(e.AddedChange);
            return;
        }

        RebuildAndNotify();
    }

    private void AppendAndNotify(LogChangeSet addedChange)
    {
        var currentSource = source;
        if (currentSource is null || addedChange.Count <= 0)
            return;

        var appended = new List<LogDisplayEntry>(addedChange.Count);
        // Clamps to the source's current count in case fewer entries exist than the change
        // reported. For example, StartIndex 10 and Count 5 with 13 entries reads positions 10 to
        // 12.
        var endExclusive = Math.Min(currentSource.Count, addedChange.StartIndex + addedChange.Count);

        lock (gate)
        {
            for (var sourceIndex = addedChange.StartIndex; sourceIndex < endExclusive; sourceIndex++)
            {
                if (!currentSource.TryGetLogAt(sourceIndex, out var sourceEntry) || sourceEntry is null)
                    continue;

                // Uses the stored startUtc, the same zero point the last rebuild used, so appended
                // entries are timed consistently with existing ones.
                if (!Matches(sourceEntry, startUtc, criteria))
                    continue;

                // New positions continue after the existing list and after the entries already
                // appended in this batch.
                var filteredEntry = criteria.HasAnyFilter
                    ? new LogDisplayEntry(sourceEntry, logs.Count + appended.Count)
                    : sourceEntry;

                if (criteria.HasAnyFilter)
                    sourceIndexToFilteredIndex[filteredEntry.SourceIndex] = filteredEntry.Index;

                appended.Add(filteredEntry);
            }

            // When nothing matched, no event is raised.
            if (appended.Count == 0)
                return;

            var filteredStartIndex = logs.Count;
            logs.EnsureCapacity(logs.Count + appended.Count);
            logs.AddRange(appended);
            // The reported change is rewritten into filtered positions. For example, a list of 7
            // gaining two matches reports StartIndex 7 and Count 2.
            addedChange = new LogChangeSet(filteredStartIndex, appended.Count);
        }

        // Raised outside the lock, so other threads are not blocked on gate while handlers run.
        EntriesChanged?.Invoke(this, new LogEntriesChangedEventArgs(
            this,
            isReset: false,
            addedChange: addedChange,
            removedChange: null));
    }

    /// <summary>
    /// Refilters the entire source into a new list without holding the lock, then swaps it in under
    /// the lock. It raises a reset that reports the whole old list as removed and the whole new
    /// list as added, each null when empty.
    /// </summary>
    private void RebuildAndNotify()
    {
        var currentSource = source;
        var rebuilt = new List<LogDisplayEntry>();
        Dictionary<int, int>? rebuiltSourceIndexMap = criteria.HasAnyFilter
            ? new Dictionary<int, int>()
            : null;

        // StartUtc follows the source, or the current time when there is no source.
        var nextStartUtc = currentSource?.StartUtc ?? DateTimeOffset.UtcNow;
        if (currentSource is not null)
        {
            for (var sourceIndex = 0; sourceIndex < currentSource.Count; sourceIndex++)
            {
                if (!currentSource.TryGetLogAt(sourceIndex, out var sourceEntry)
                    || sourceEntry is null
                    || !Matches(sourceEntry, nextStartUtc, criteria))
                {
                    continue;
                }

                var filteredEntry = criteria.HasAnyFilter
                    ? new LogDisplayEntry(sourceEntry, rebuilt.Count)
                    : sourceEntry;

                if (rebuiltSourceIndexMap is not null)
                    rebuiltSourceIndexMap[filteredEntry.SourceIndex] = filteredEntry.Index;

                rebuilt.Add(filteredEntry);
            }
        }

        LogChangeSet? removedChange;
        LogChangeSet? addedChange;

        lock (gate)
        {
            removedChange = logs.Count > 0
                ? new LogChangeSet(0, logs.Count)
                : null;
            addedChange = rebuilt.Count > 0
                ? new LogChangeSet(0, rebuilt.Count)
                : null;

            logs = rebuilt;
            startUtc = nextStartUtc;
            // The map is cleared and refilled rather than replaced because the field is readonly;
            // with no filter it ends up empty.
            sourceIndexToFilteredIndex.Clear();

            foreach (var pair in rebuiltSourceIndexMap ?? new Dictionary<int, int>())
                sourceIndexToFilteredIndex[pair.Key] = pair.Value;
        }

        EntriesChanged?.Invoke(this, new LogEntriesChangedEventArgs(
            this,
            isReset: true,
            addedChange: addedChange,
            removedChange: removedChange));
    }

    /// <summary>
    /// An entry passes only if every set criterion holds. Keyword and tags are checked first, then
    /// priority, then the time window.
    /// </summary>
    private static bool Matches(
        LogDisplayEntry entry,
        DateTimeOffset startUtc,
        LogFilterCriteria criteria)
    {
        if (!MatchesKeyword(entry, criteria.Keyword))
            return false;

        if (!MatchesTags(entry, criteria.TagsQuery))
            return false;

        // Compares by rank: a Warn minimum (4) rejects Info (3) and accepts Error (5). An unlisted
        // priority ranks 0 and fails any minimum.
        if (criteria.MinimumPriority is { } minimumPriority &&
            GetPriorityRank(entry.Priority) < GetPriorityRank(minimumPriority))
        {
            return false;
        }

        // Both offset bounds are inclusive and measured from startUtc. With StartOffset of 10 s,
        // an entry 5 s after start is rejected.
        var relativeTime = entry.TimestampUtc - startUtc;
        if (criteria.StartOffset.HasValue && relativeTime < criteria.StartOffset.Value)
            return false;

        if (criteria.EndOffset.HasValue && relativeTime > criteria.EndOffset.Value)
            return false;

        return true;
    }

    private static bool MatchesKeyword(LogDisplayEntry entry, string? keyword)
    {
        if (string.IsNullOrWhiteSpace(keyword))
            return true;

        // The keyword is trimmed and searched case-insensitively in both the display entry's
        // fields and those of its underlying Entry.
        var trimmed = keyword.Trim();
        return Contains(entry.Message, trimmed) ||
               Contains(entry.Tag, trimmed) ||
               Contains(entry.Source, trimmed) ||
               Contains(entry.LevelText, trimmed) ||
               Contains(entry.Entry.EventId, trimmed) ||
               Contains(entry.Entry.Message, trimmed) ||
               Contains(entry.Entry.Tag, trimmed) ||
               Contains(entry.Entry.Source, trimmed);
    }

    private static bool MatchesTags(LogDisplayEntry entry, string? tagsQuery)
    {
        if (string.IsNullOrWhiteSpace(tagsQuery))
            return true;

        // The query holds comma-separated terms, any of which may match either tag; for example,
        // "net, ui" matches a tag "UiThread". A query made only of commas yields no terms, so no
        // entry passes.
        return ParseTerms(tagsQuery)
            .Any(term => Contains(entry.Tag, term) || Contains(entry.Entry.Tag, term));
    }

    private static IEnumerable<string> ParseTerms(string query)
    {
        return query
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(term => !string.IsNullOrWhiteSpace(term));
    }

    private static bool Contains(string? value, string term)
    {
        // A null or empty field never matches.
        return !string.IsNullOrEmpty(value) &&
               value.Contains(term, StringComparison.OrdinalIgnoreCase);
    }

    private static int GetPriorityRank(LogPriority priority)
    {
        // Ranks run from Verbose at 1 to Silent at 7, so minimum-priority checks can compare
        // numbers.
        return priority switch
        {
            LogPriority.Verbose => 1,
            LogPriority.Debug => 2,
            LogPriority.Info => 3,
            LogPriority.Warn => 4,
            LogPriority.Error => 5,
            LogPriority.Fatal => 6,
            LogPriority.Silent => 7,
            _ => 0
        };
    }

    private void ThrowIfDisposed()
    {
        ObjectDisposedException.ThrowIf(isDisposed, this);
    }
}
