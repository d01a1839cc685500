/*
 * Builds one route per navigation binding and a lookup from every declared segment to its route,
 * then resolves either single segments or whole URI paths through that lookup. Incoming segments
 * are normalized before lookup, but the stored keys are the declared segments exactly as given.
 */
using Melreto.Studio.Navigation;
using Melreto.Studio.Utilities;

namespace Melreto.Studio.Routing;

public sealed class RouteCollection : IRouteCollection
{
	private readonly Dictionary<string, IRoute> routeLookup;

	public RouteCollection(NavigationBindingsCollection bindingsCollection)
	{
		ArgumentNullException.ThrowIfNull(bindingsCollection);

		Routes = bindingsCollection.Bindings.Values
			.Select(binding => (IRoute)new Route(
				binding.Route,
				binding.Routes))
			.ToArray();

		// The keys are compared ordinally, and a segment declared by two routes makes ToDictionary
		// throw, so the constructor fails.
		routeLookup = Routes
			.SelectMany(route => route.SupportedRoutes
				.Select(segment => new KeyValuePair<string, IRoute>(segment, route)))
			.ToDictionary(
				kvp => kvp.Key,
				kvp => kvp.Value,
				StringComparer.Ordinal);
	}

	public IReadOnlyList<IRoute> Routes { get; }

	public IReadOnlyList<IRoute> ResolveRoute(IReadOnlyList<string> path)
	{
		if (path is null || path.Count is 0)
			return [];

		List<IRoute> resolvedRoutes = [];

		foreach (string segment in path)
		{
			// Uri.Segments begins with "/" and ends inner segments with a slash, so "/settings/"
			// arrives as ["/", "settings/"]; the bare "/" is skipped here.
			if (string.IsNullOrWhiteSpace(segment) ||
				segment == "/")
			{
				continue;
			}

			IRoute? route = ResolveRouteSegment(segment);

			// Segments that match no route are dropped without error, so the result can be shorter
			// than the path, or empty.
			if (route is not null)
				resolvedRoutes.Add(route);
		}

		return resolvedRoutes;
	}

	public bool CanResolveRouteSegment(string segment)
	{
		if (string.IsNullOrWhiteSpace(segment))
			return false;

		string key = CleanSegment(segment);

		return routeLookup.ContainsKey(key);
	}

	public IRoute? ResolveRouteSegment(string segment)
	{
		if (string.IsNullOrWhiteSpace(segment))
			return null;

		string key = CleanSegment(segment);

		return routeLookup.GetValueOrDefault(key);
	}

	public IRoute? ResolveRouteSegment(NavigationRoute route)
	{
		// This is a linear scan that returns the first route with that target, or null.
		return Routes.FirstOrDefault(value => value.NavigationRoute == route);
	}

	/// <summary>
	/// For example, " Settings/ " becomes "settings" after trimming, removing every trailing slash
	/// and lowercasing, and then passes through RemoveWhitespace and RemoveDiacritics.
	/// </summary>
	private static string CleanSegment(string segment)
	{
		return segment.Trim().TrimEnd('/')
			.ToLowerInvariant()
			.RemoveWhitespace()
			.RemoveDiacritics();
	}
}
