/*
 * Holds the app's route table as bindings built once in the constructor, plus two reverse indexes:
 * segment to route and view model type to route. None of the three dictionaries changes after
 * construction, and Instance is the shared copy. AppLinkBuilder calls RoutesFor to choose a link
 * segment, RouteForSegment maps an incoming segment back to its route, and RouteForViewModel
 * resolves a route from a view model type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Melreto.Studio.Mvvm;
using Melreto.Studio.ViewModels;

namespace Melreto.Studio.Navigation;

public sealed class NavigationBindingsCollection
{
    private readonly IReadOnlyDictionary<NavigationRoute, NavigationBinding> bindings;
    private readonly IReadOnlyDictionary<string, NavigationRoute> routeToNavigation;
    private readonly IReadOnlyDictionary<Type, NavigationRoute> viewModelToNavigation;

    public NavigationBindingsCollection()
    {
        var bindings = BuildBindings();
        this.bindings = bindings;
        // This flattens every binding's normalized segments. ToDictionary throws if two routes
        // share a segment, which would make the static Instance fail to initialize, so segments
        // must be unique across all bindings.
        routeToNavigation = bindings.Values
            .SelectMany(binding => binding.Routes.Select(route => new KeyValuePair<string, NavigationRoute>(route, binding.Route)))
            .ToDictionary(kvp => kvp.Key, kvp => kvp.Value, StringComparer.Ordinal);
        // Only bindings with a view model type are indexed. Two routes bound to the same type
        // would also throw here.
        viewModelToNavigation = bindings.Values
            .Where(binding => binding.ViewModelType is not null)
            .ToDictionary(binding => binding.ViewModelType!, binding => binding.Route);
    }

    public static NavigationBindingsCollection Instance { get; } = new();

    public IReadOnlyDictionary<NavigationRoute, NavigationBinding> Bindings => bindings;

    public IReadOnlyList<string> RoutesFor(NavigationRoute route)
    {
        if (!bindings.TryGetValue(route, out var binding))
        {
            return Array.Empty<string>();
        }

        return binding.Routes;
    }

    public NavigationRoute RouteForSegment(string segment)
    {
        if (string.IsNullOrWhiteSpace(segment))
        {
            return NavigationRoute.Unknown;
        }

        // The incoming segment is only trimmed and lowercased, so " Home " becomes "home" and maps
        // to Dashboard. A segment that differs from its stored form by whitespace or diacritics
        // does not match.
        var normalized = segment.Trim().ToLowerInvariant();
        return routeToNavigation.TryGetValue(normalized, out var route)
            ? route
            : NavigationRoute.Unknown;
    }

    public NavigationRoute RouteForViewModel(Type viewModelType)
    {
        // A null type and any type that is not registered both give Unknown. Lookup uses exact
        // type equality, so a subclass of a registered view model does not match.
        if (viewModelType is null)
        {
            return NavigationRoute.Unknown;
        }

        return viewModelToNavigation.TryGetValue(viewModelType, out var route)
            ? route
            : NavigationRoute.Unknown;
    }

    public NavigationRoute RouteForViewModel<TViewModel>()
        where TViewModel : IViewModel
        => RouteForViewModel(typeof(TViewModel));

    private static Dictionary<NavigationRoute, NavigationBinding> BuildBindings()
    {
        var bindings = new Dictionary<NavigationRoute, NavigationBinding>();

        // The first segment listed for each route is the one AppLinkBuilder emits, and the rest
        // are accepted only as incoming aliases.
        bindings.Bind(NavigationRoute.Apps, "apps", "applications");
        bindings.Bind(NavigationRoute.Dashboard, "dashboard", "home", "analysis", "insights");
        bindings.Bind(NavigationRoute.Tools, "tools");
        bindings.Bind(NavigationRoute.Profile, "profile", "account");
        bindings.Bind(NavigationRoute.Settings, "settings", "mcp");
        bindings.Bind(NavigationRoute.PairingDialog, "pairing", "pair", "pair-app");
        bindings.Bind(NavigationRoute.SessionFiltersDialog, "session-filters", "filters");
        bindings.Bind(NavigationRoute.SessionCleanupOptionsDialog, "session-cleanup", "cleanup");
        bindings.Bind(NavigationRoute.SessionAnnotationDialog, "session-annotation", "annotation-editor");
        bindings.Bind(NavigationRoute.SessionDetail, "session");
        bindings.Bind(NavigationRoute.DeviceProperties, "device-properties", "properties");
        bindings.Bind(NavigationRoute.ToolsExplorerDialog, "tools-explorer", "tool-definitions");
        // These are the only two bindings with a view model type, so RouteForViewModel resolves
        // McpViewModel and AppInstallInfoViewModel and returns Unknown for every other type.
        bindings.BindWithViewModel<McpViewModel>(NavigationRoute.McpAuditLogDialog, "mcp-audit-log", "audit-log");
        bindings.BindWithViewModel<AppInstallInfoViewModel>(NavigationRoute.AppInstallInfoDialog, "app-install-info", "install-details", "app-info");
        bindings.Bind(NavigationRoute.OperationProgressDialog, "operation-progress", "progress");
        bindings.Bind(NavigationRoute.SessionArchiveBreakdownSheet, "session-archive", "session-storage");
        bindings.Bind(NavigationRoute.SessionExportSheet, "session-export", "export");
        bindings.Bind(NavigationRoute.SessionPropertiesSheet, "session-properties");
        // Pop and PopToRoot are bound like pages, so "back" or "root" in a link resolve through
        // RouteForSegment as well.
        bindings.Bind(NavigationRoute.Pop, "pop", "back");
        bindings.Bind(NavigationRoute.PopToRoot, "root");

        return bindings;
    }
}
