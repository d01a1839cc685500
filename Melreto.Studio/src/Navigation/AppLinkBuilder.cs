using System;
using System.Collections.Generic;
using System.Text;

namespace Melreto.Studio.Navigation;

public static class AppLinkBuilder
{
    public static string Build(
        NavigationRoute route,
        IReadOnlyDictionary<string, string>? arguments = null,
        string host = "app.melreto.example")
    {
        // Routes keeps the order in which the segments were bound, so routes[0] is the first alias
        // listed in BuildBindings, e.g. "dashboard" rather than "home" for Dashboard.
        var routes = NavigationBindingsCollection.Instance.RoutesFor(route);
        if (routes.Count == 0)
        {
            // A route with no binding or no usable segments gives an empty string rather than a
            // link with an empty path.
            return string.Empty;
        }

        return Build(routes[0], arguments, host);
    }

    public static string Build(NavigationRoute route, params RouteArgument[] arguments)
    {
        if (arguments is null || arguments.Length == 0)
        {
            // The cast is needed to pick the dictionary overload, because a bare null could also
            // match this params overload.
            return Build(route, arguments: (IReadOnlyDictionary<string, string>?)null);
        }

        var dictionary = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var argument in arguments)
        {
            // Pairs with a blank key or value are dropped, and a later duplicate key overwrites
            // the earlier one. If every pair is dropped, the empty dictionary yields a link with
            // no query.
            if (string.IsNullOrWhiteSpace(argument.Key) || string.IsNullOrWhiteSpace(argument.Value))
            {
                continue;
            }

            dictionary[argument.Key] = argument.Value;
        }

        return Build(route, dictionary);
    }

    public static string Build(
        string route,
        IReadOnlyDictionary<string, string>? arguments = null,
        string host = "app.melreto.example")
    {
        if (string.IsNullOrWhiteSpace(route))
        {
            return string.Empty;
        }

        var sb = new StringBuilder();
        sb.Append("applink");
        sb.Append("://");
        sb.Append(host);
        sb.Append('/');
        // Trimming slashes keeps "/apps/" from producing a doubled slash after the host.
        sb.Append(route.Trim('/'));

        if (arguments is null || arguments.Count == 0)
        {
            return sb.ToString();
        }

        // The index counts only emitted pairs, so a skipped blank key never uses up the '?'. For
        // example {"a": "x y"} gives ".../dashboard?a=x%20y".
        var index = 0;
        foreach (var kvp in arguments)
        {
            if (string.IsNullOrWhiteSpace(kvp.Key))
            {
                continue;
            }

            sb.Append(index == 0 ? '?' : '&');
            sb.Append(Uri.EscapeDataString(kvp.Key));
            sb.Append('=');
            sb.Append(Uri.EscapeDataString(kvp.Value ?? string.Empty));
            index++;
        }

        return sb.ToString();
    }
}
