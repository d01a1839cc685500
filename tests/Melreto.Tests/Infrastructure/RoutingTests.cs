/*
 * Checks that route segments match regardless of surrounding spaces, inner spaces, diacritics and
 * case, and that a view model type maps back to its route.
 */
using Melreto.Studio.Navigation;
using Melreto.Studio.Routing;
using Melreto.Studio.ViewModels;

namespace Melreto.Tests.Infrastructure;

public sealed class RoutingTests
{
    [Fact]
    public void Route_segments_match_with_spaces_diacritics_and_case_ignored()
    {
        var routes = new RouteCollection(NavigationBindingsCollection.Instance);

        // "/" and "nowhere" resolve to nothing, so only the settings and account segments give
        // routes.
        var resolved = routes.ResolveRoute(["/", " Séttings/", "Ác count ", "nowhere"]);

        Assert.Equal([NavigationRoute.Settings, NavigationRoute.Profile], resolved.Select(route => route.NavigationRoute));
        // A dialog's view model type finds the route that opens it.
        Assert.Equal(NavigationRoute.McpAuditLogDialog, NavigationBindingsCollection.Instance.RouteForViewModel<McpViewModel>());
    }
}
