using System;
using Melreto.Studio.ViewModels;

namespace Melreto.Studio.Controls;

/// <summary>
/// Carries the session instance that backs one dashboard or workspace presentation request.
/// </summary>
internal sealed class DashboardSessionRequestedEventArgs : EventArgs
{
    /// <summary>
    /// Initializes a new session presentation argument wrapper.
    /// </summary>
    /// <param name="session">Selected session view model.</param>
    public DashboardSessionRequestedEventArgs(SessionViewModel session)
    {
        // The session is stored as given without a null check, so handlers receive whatever the
        // raiser passed.
        Session = session;
    }

    /// <summary>
    /// Gets the selected session view model.
    /// </summary>
    public SessionViewModel Session { get; }
}
