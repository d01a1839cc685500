/*
 * Defines the event data that carries one dashboard session detail section when a change to that
 * section is requested.
 */
using Melreto.Studio.Pages.WorkspacePanels;

namespace Melreto.Studio.Controls;

internal sealed class DashboardSessionDetailSectionRequestedEventArgs(DashboardSessionDetailSection section)
    : EventArgs
{
    public DashboardSessionDetailSection Section { get; } = section;
}
