/*
 * Carries one change notice from a log source: a reset flag plus the optional added and removed
 * change sets, either of which is null unless the caller passes it.
 */
namespace Melreto.Studio.Logs;

internal sealed class LogEntriesChangedEventArgs : EventArgs
{
    public LogEntriesChangedEventArgs(
        ILogSource logSource,
        bool isReset,
        LogChangeSet? addedChange = null,
        LogChangeSet? removedChange = null)
    {
        LogSource = logSource;
        IsReset = isReset;
        AddedChange = addedChange;
        RemovedChange = removedChange;
    }

    public ILogSource LogSource { get; }

    public bool IsReset { get; }

    public LogChangeSet? AddedChange { get; }

    public LogChangeSet? RemovedChange { get; }
}
