/*
 * Lists navigation targets, which mix pages, dialogs and sheets with Pop, PopToRoot and Unknown in
 * one enum.
 */
namespace Melreto.Studio.Navigation;

public enum NavigationRoute
{
    /// <summary>
    /// Apps comes first, so it is default(NavigationRoute). Reordering the members changes the
    /// numbers of every later member.
    /// </summary>
    Apps,
    Dashboard,
    Tools,
    Profile,
    Settings,
    PairingDialog,
    SessionFiltersDialog,
    SessionCleanupOptionsDialog,
    SessionAnnotationDialog,
    SessionDetail,
    DeviceProperties,
    ToolsExplorerDialog,
    McpAuditLogDialog,
    AppInstallInfoDialog,
    OperationProgressDialog,
    SessionArchiveBreakdownSheet,
    SessionExportSheet,
    SessionPropertiesSheet,
    Pop,
    PopToRoot,
    Unknown,
}
