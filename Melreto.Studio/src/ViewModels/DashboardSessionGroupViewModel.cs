using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Melreto.Studio.ViewModels;

/// <summary>
/// Grouping wrapper used by the session list.
/// </summary>
internal sealed class DashboardSessionGroupViewModel : ObservableCollection<SessionViewModel>
{
    /// <summary>
    /// Header is the group title shown above these sessions.
    /// </summary>
    public DashboardSessionGroupViewModel(string header, IEnumerable<SessionViewModel> sessions)
        : base(sessions)
    {
        Header = header;
    }

    public string Header { get; }
}

/// <summary>
/// Grouping wrapper used by the shared session list.
/// </summary>
internal sealed class DashboardSharedSessionGroupViewModel : ObservableCollection<SharedSessionViewModel>
{
    /// <summary>
    /// Header is the group title shown above these shared sessions.
    /// </summary>
    public DashboardSharedSessionGroupViewModel(
        string header,
        IEnumerable<SharedSessionViewModel> sessions)
        : base(sessions)
    {
        Header = header;
    }

    public string Header { get; }
}
