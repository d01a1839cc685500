/*
 * Stores the registered routes. It resolves a path of segments to a route list, and a single
 * segment or a NavigationRoute value to one route.
 */
using System.Collections.Generic;

namespace Melreto.Studio.Routing;

public interface IRouteCollection
{
    IReadOnlyList<IRoute> Routes { get; }

    IReadOnlyList<IRoute> ResolveRoute(IReadOnlyList<string> path);

    /// <summary>
    /// Lets a caller test a segment before calling ResolveRouteSegment.
    /// </summary>
    bool CanResolveRouteSegment(string segment);

    IRoute ResolveRouteSegment(string segment);

    IRoute ResolveRouteSegment(Navigation.NavigationRoute route);
}
