/*
 * Two sidebar modes, Local and Team; Local is the default value.
 */
namespace Melreto.Studio.ViewModels;

internal enum DashboardSessionSidebarMode
{
    Local,
    Team
}
