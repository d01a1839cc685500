/*
 * In-memory list of display entries for one session, guarded by a single lock and raising
 * EntriesChanged after each change. Reset replaces the whole list and reports the old range as
 * removed and the new range as inserted, with the reset flag set. Append adds entries to the end
 * and reports only the inserted range. Both raise the event after leaving the lock, so handlers
 * run without holding the gate.
 */
using System.Collections.Generic;

namespace Melreto.Studio.Logs;

internal sealed class SessionLogSource : ILogSource
{
    private readonly object gate = new();
    private List<LogDisplayEntry> logs = [];
    private DateTimeOffset startUtc;

    public event EventHandler<LogEntriesChangedEventArgs>? EntriesChanged;

    public DateTimeOffset StartUtc
    {
        get
        {
            lock (gate)
            {
                return startUtc;
            }
        }
    }

    public IReadOnlyList<LogDisplayEntry> Logs
    {
        get
        {
            lock (gate)
            {
                return logs;
            }
        }
    }

    public int Count
    {
        get
        {
            lock (gate)
            {
                return logs.Count;
            }
        }
    }

    public bool TryGetLogAt(int index, out LogDisplayEntry entry)
    {
        lock (gate)
        {
            // The unsigned cast also rejects negative indices, because -1 becomes a very large
            // value.
            if ((uint)index >= (uint)logs.Count)
            {
                entry = null!;
                return false;
            }

            entry = logs[index];
            return true;
        }
    }

    public void Reset(DateTimeOffset startUtc, IReadOnlyList<LogEntry> entries)
    {
        LogChangeSet? removed;
        LogChangeSet? inserted;

        lock (gate)
        {
            this.startUtc = startUtc;
            // Each new entry gets its position in the new list, starting again from 0.
            List<LogDisplayEntry> nextLogs = new(entries.Count);
            for (int i = 0; i < entries.Count; i++)
                nextLogs.Add(new LogDisplayEntry(entries[i], i));

            // For example, 10 old entries replaced by 4 new ones give removed (0, 10) and inserted
            // (0, 4); either side is null when it is empty.
            removed = logs.Count > 0 ? new LogChangeSet(0, logs.Count) : null;
            inserted = nextLogs.Count > 0 ? new LogChangeSet(0, nextLogs.Count) : null;
            logs = nextLogs;
        }

        EntriesChanged?.Invoke(this, new LogEntriesChangedEventArgs(this, true, inserted, removed));
    }

    public void Append(IReadOnlyList<LogEntry> entries)
    {
        // An empty append raises no event.
        if (entries.Count == 0)
            return;

        int firstAppendedIndex = 0;
        lock (gate)
        {
            // With 5 existing entries and 3 new ones, the new entries get indices 5 to 7 and the
            // change set is built from (5, 3).
            firstAppendedIndex = logs.Count;
            logs.EnsureCapacity(firstAppendedIndex + entries.Count);
            for (int i = 0; i < entries.Count; i++)
                logs.Add(new LogDisplayEntry(entries[i], firstAppendedIndex + i));
        }

        EntriesChanged?.Invoke(this, new LogEntriesChangedEventArgs(
            this,
            false,
            new LogChangeSet(firstAppendedIndex, entries.Count),
            null));
    }
}
