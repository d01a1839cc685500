/*
 * Lists the dashboard filter actions a route can carry. None is the default value.
 */
namespace Melreto.Studio.Navigation;

internal enum DashboardFilterRouteAction
{
    None,
    Apply,
    Clear
}
