/*
 * Lists the sections of the session detail panel. Annotations comes first and is the default.
 */
namespace Melreto.Studio.Pages.WorkspacePanels;

internal enum DashboardSessionDetailSection
{
    Annotations,
    Analysis,
    Logs,
    VisualTrees,
    Artifacts,
    Attachments
}
