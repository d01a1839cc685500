/*
 * Registration helpers that create a NavigationBinding and store it under its route. Because they
 * assign through the indexer, binding the same route twice replaces the earlier binding instead of
 * throwing.
 */
using System;
using System.Collections.Generic;

namespace Melreto.Studio.Navigation;

public static class NavigationBindingExtensions
{
    public static void Bind(
        this IDictionary<NavigationRoute, NavigationBinding> bindings,
        NavigationRoute route,
        params string[] routes)
    {
        ArgumentNullException.ThrowIfNull(bindings);
        bindings[route] = new NavigationBinding(route, routes, null);
    }

    public static void BindWithViewModel<TViewModel>(
        this IDictionary<NavigationRoute, NavigationBinding> bindings,
        NavigationRoute route,
        params string[] routes)
    {
        ArgumentNullException.ThrowIfNull(bindings);
        // The type stored here becomes the key of NavigationBindingsCollection's
        // view-model-to-route index.
        bindings[route] = new NavigationBinding(route, routes, typeof(TViewModel));
    }
}
