/*
 * Ties one NavigationRoute value to the route strings it answers to.
 */
using System.Collections.Generic;

namespace Melreto.Studio.Routing;

public interface IRoute
{
    Navigation.NavigationRoute NavigationRoute { get; }

    IReadOnlyCollection<string> SupportedRoutes { get; }
}
