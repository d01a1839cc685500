/*
 * Declares deep-link routing: it exposes the supported hosts and schemes, checks whether a URI is
 * handled, runs a URI as navigation and splits a URI into matched routes and parameters.
 */
using Melreto.Studio.Navigation;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Melreto.Studio.Routing;

public interface IRoutingService
{
    IReadOnlyList<string> SupportedHosts { get; }

    IReadOnlyList<string> SupportedSchemes { get; }

    bool CanHandleUri(string uri);

    bool CanHandleUri(Uri uri);

    /// <summary>
    /// This string overload mirrors the Uri overload. By default requestSource is InApp and
    /// allowExternalRedirect is false, so an external redirect must be asked for explicitly.
    /// </summary>
    Task Execute(string uri, NavigationRequestSource requestSource = NavigationRequestSource.InApp, object? parameter = null, bool allowExternalRedirect = false, CancellationToken cancellationToken = default);
    
    Task Execute(Uri uri, NavigationRequestSource requestSource = NavigationRequestSource.InApp, object? parameter = null, bool allowExternalRedirect = false, CancellationToken cancellationToken = default);

    /// <summary>
    /// Results come back through out parameters: the matched route chain and a mutable parameter
    /// dictionary.
    /// </summary>
    void ExtractRouteAndParameters(Uri uri, out IReadOnlyList<IRoute> route, out Dictionary<string, string> parameters);
}
