/*
 * Event arguments that pass one SharedSessionViewModel, set once in the constructor, to the
 * event's handlers.
 */
using Melreto.Studio.ViewModels;

namespace Melreto.Studio.Controls;

internal sealed class DashboardSharedSessionRequestedEventArgs : EventArgs
{
    public DashboardSharedSessionRequestedEventArgs(SharedSessionViewModel sharedSession)
    {
        SharedSession = sharedSession;
    }

    /// <summary>
    /// Get-only, so handlers cannot replace it; the constructor does not reject null.
    /// </summary>
    public SharedSessionViewModel SharedSession { get; }
}
