/*
 * Event data asking to mark a log entry as a slice boundary, holding the entry, the source it came
 * from and the boundary kind wanted.
 */
using Melreto.Studio.Logs;

namespace Melreto.Studio.Controls;

internal sealed class LogEntrySliceBoundaryRequestedEventArgs : EventArgs
{
    public LogEntrySliceBoundaryRequestedEventArgs(
        LogDisplayEntry logEntry,
        ILogSource logSource,
        LogSliceBoundaryKind boundary)
    {
        LogEntry = logEntry;
        LogSource = logSource;
        Boundary = boundary;
    }

    public LogDisplayEntry LogEntry { get; }

    public ILogSource LogSource { get; }

    public LogSliceBoundaryKind Boundary { get; }
}
