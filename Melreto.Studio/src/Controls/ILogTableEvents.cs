/*
 * Declares the callbacks a log table raises for clicks, double-clicks, copy requests and
 * slice-boundary requests on a LogDisplayEntry. LogSliceBoundaryKind states which boundary is
 * meant.
 */
using Melreto.Studio.Logs;

namespace Melreto.Studio.Controls;

internal enum LogSliceBoundaryKind
{
    Start,
    End,
}

internal interface ILogTableEvents
{
    void OnLogEntryClicked(LogDisplayEntry logEntry);
    void OnLogEntryDoubleClicked(LogDisplayEntry logEntry);
    void OnLogEntryCopyRequested(LogDisplayEntry logEntry, LogEntryClipboardFormat format);
    void OnLogEntrySliceBoundaryRequested(LogDisplayEntry logEntry, LogSliceBoundaryKind boundary);
}
