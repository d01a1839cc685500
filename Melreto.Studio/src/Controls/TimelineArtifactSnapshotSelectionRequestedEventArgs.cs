/*
 * Carries the id of a timeline artifact snapshot to select; the constructor rejects a null or
 * blank id and trims any other.
 */
namespace Melreto.Studio.Controls;

internal sealed class TimelineArtifactSnapshotSelectionRequestedEventArgs : EventArgs
{
    public TimelineArtifactSnapshotSelectionRequestedEventArgs(string snapshotId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(snapshotId);

        SnapshotId = snapshotId.Trim();
    }

    public string SnapshotId { get; }
}
