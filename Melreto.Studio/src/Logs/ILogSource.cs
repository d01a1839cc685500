/*
 * Gives read access to a changing list of log entries, with a start time, count, indexed lookup
 * and an EntriesChanged event.
 */
using System;
using System.Collections.Generic;

namespace Melreto.Studio.Logs;

internal interface ILogSource
{
    event EventHandler<LogEntriesChangedEventArgs> EntriesChanged;

    DateTimeOffset StartUtc { get; }

    IReadOnlyList<LogDisplayEntry> Logs { get; }

    int Count { get; }

    bool TryGetLogAt(int index, out LogDisplayEntry entry);
}
