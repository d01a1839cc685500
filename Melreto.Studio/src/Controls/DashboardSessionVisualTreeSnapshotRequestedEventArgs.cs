/*
 * Event arguments carrying a single session visual-tree snapshot view model to handlers of a
 * snapshot request.
 */
using Melreto.Studio.ViewModels;

namespace Melreto.Studio.Controls;

internal sealed class DashboardSessionVisualTreeSnapshotRequestedEventArgs : EventArgs
{
    public DashboardSessionVisualTreeSnapshotRequestedEventArgs(SessionVisualTreeSnapshotViewModel snapshot)
    {
        Snapshot = snapshot;
    }

    public SessionVisualTreeSnapshotViewModel Snapshot { get; }
}
