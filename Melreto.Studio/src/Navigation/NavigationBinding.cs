/*
 * Pairs a NavigationRoute with its normalized URL segments and an optional view model type used
 * for reverse lookup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Melreto.Studio.Utilities;

namespace Melreto.Studio.Navigation;

public sealed class NavigationBinding
{
    public NavigationBinding(NavigationRoute route, IReadOnlyList<string> routes, Type? viewModelType)
    {
        Route = route;
        // Blank entries are dropped and the rest are normalized, and duplicates that appear after
        // normalization are removed keeping the first. Routes[0] is therefore the first valid
        // segment passed in.
        Routes = routes
            .Where(routeValue => !string.IsNullOrWhiteSpace(routeValue))
            .Select(routeValue => routeValue.Trim().RemoveWhitespace().RemoveDiacritics().ToLowerInvariant())
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        ViewModelType = viewModelType;
    }

    public NavigationRoute Route { get; }
    public IReadOnlyList<string> Routes { get; }
    public Type? ViewModelType { get; }
}
