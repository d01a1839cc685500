/*
 * Event data that pairs a clicked or double-clicked log entry with the log source it was shown
 * from.
 */
using Melreto.Studio.Logs;

namespace Melreto.Studio.Controls;

internal sealed class LogEntrySelectionEventArgs : EventArgs
{
    public LogEntrySelectionEventArgs(LogDisplayEntry logEntry, ILogSource logSource)
    {
        LogEntry = logEntry;
        LogSource = logSource;
    }

    public LogDisplayEntry LogEntry { get; }

    public ILogSource LogSource { get; }
}
