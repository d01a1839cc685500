/*
 * Turns strings or URIs into navigation calls. A string that does not parse as an absolute URI is
 * treated as one route segment. An absolute URI must use an accepted scheme, and, unless it is
 * applink, an accepted host. Its path segments then resolve to routes in order, and its query
 * becomes a parameter dictionary shared by every navigation. Unhandled http or https addresses may
 * be opened outside the app when the caller allows it.
 */
using System.Diagnostics;
using Melreto.Studio.Logging;
using Melreto.Studio.Navigation;
using Melreto.Studio.Utilities;

namespace Melreto.Studio.Routing;

public sealed class RoutingService : IRoutingService
{
	private static readonly ILogger log =
		Logger.Create(nameof(RoutingService), true);

	private static readonly IReadOnlyList<string> supportedSchemes = new[]
	{
		"https",
		"http",
		"applink"
	};

	private static readonly IReadOnlyList<string> supportedHosts = new[]
	{
		"app.melreto.ai"
	};

	private readonly INavigationService navigationService;
	private readonly IRouteCollection routeCollection;

	public RoutingService(
		INavigationService navigationService,
		IRouteCollection routeCollection)
	{
		this.navigationService =
			navigationService ?? throw new ArgumentNullException(nameof(navigationService));

		this.routeCollection =
			routeCollection ?? throw new ArgumentNullException(nameof(routeCollection));
	}

	public IReadOnlyList<string> SupportedHosts => supportedHosts;

	public IReadOnlyList<string> SupportedSchemes => supportedSchemes;

	public bool CanHandleUri(string uri)
	{
		if (string.IsNullOrWhiteSpace(uri))
			return false;

		// A relative string such as "settings" fails this parse and is checked as a bare segment
		// instead.
		if (!Uri.TryCreate(uri, UriKind.Absolute, out Uri? candidate))
			return routeCollection.CanResolveRouteSegment(uri);

		return CanHandleUri(candidate);
	}

	public bool CanHandleUri(Uri uri)
	{
		if (uri is null)
			return false;

		if (!supportedSchemes.Contains(uri.Scheme, StringComparer.OrdinalIgnoreCase))
			return false;

		// Applink addresses skip the host check, so any host is accepted for that scheme.
		if (string.Equals(uri.Scheme, "applink", StringComparison.OrdinalIgnoreCase))
			return true;

		return supportedHosts.Contains(uri.Host, StringComparer.OrdinalIgnoreCase);
	}

	public async Task Execute(
		string uri,
		NavigationRequestSource requestSource = NavigationRequestSource.InApp,
		object? parameter = null,
		bool allowExternalRedirect = false,
		CancellationToken cancellationToken = default)
	{
		if (string.IsNullOrWhiteSpace(uri))
			return;

		log.Info($"route_execute_requested uri={uri} requestSource={requestSource} allowExternalRedirect={allowExternalRedirect}");

		if (!Uri.TryCreate(uri, UriKind.Absolute, out Uri? candidate))
		{
			// This path passes null query parameters to Navigate, unlike the absolute-URI path.
			IRoute? route = routeCollection.ResolveRouteSegment(uri);

			if (route is null)
			{
				log.Info($"route_execute_failed uri={uri} reason=\"Route segment could not be resolved.\"");
				return;
			}

			await navigationService.Navigate(
				route.NavigationRoute,
				parameter,
				null,
				requestSource,
				cancellationToken: cancellationToken);
			return;
		}

		await Execute(
			candidate,
			requestSource,
			parameter,
			allowExternalRedirect,
			cancellationToken);
	}

	public async Task Execute(
		Uri? uri,
		NavigationRequestSource requestSource = NavigationRequestSource.InApp,
		object? parameter = null,
		bool allowExternalRedirect = false,
		CancellationToken cancellationToken = default)
	{
		if (uri is null)
			return;

		// Web addresses this app doesn't own open in the system browser only when the caller opts in.
		// Otherwise they are logged and dropped.
		if (!CanHandleUri(uri))
		{
			if (allowExternalRedirect && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp))
			{
				try
				{
					log.Info($"route_external_redirect uri={uri}");
					// UseShellExecute hands the address to the operating system's default handler.
					// Any launch failure is swallowed, so the method still returns normally.
					Process.Start(new ProcessStartInfo(uri.ToString())
					{
						UseShellExecute = true
					});
				}
				catch
				{
				}
			}
			else
			{
				log.Info($"route_execute_unhandled_uri uri={uri}");
			}

			return;
		}

		ExtractRouteAndParameters(uri, out IReadOnlyList<IRoute> route, out Dictionary<string, string> parameters);

		log.Info($"route_execute_resolved uri={uri} segments={string.Join(",", route.Select(segment => segment.NavigationRoute))} parameterCount={parameters.Count}");

		// Navigations are awaited one after another in path order. If nothing resolves, nothing
		// happens.
		foreach (IRoute segment in route)
		{
			await navigationService.Navigate(
				segment.NavigationRoute,
				parameter,
				parameters,
				requestSource,
				cancellationToken: cancellationToken);
		}
	}

	public void ExtractRouteAndParameters(
		Uri uri,
		out IReadOnlyList<IRoute> route,
		out Dictionary<string, string> parameters)
	{
		parameters = UriHelper.DecodeQueryParameters(uri);

		route = routeCollection
			.ResolveRoute(uri.Segments);
	}
}
