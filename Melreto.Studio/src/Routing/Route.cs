/*
 * Pairs one navigation target with the path segments that lead to it, copying those segments into
 * an ordinal, case-sensitive set and treating a null list as empty.
 */
using Melreto.Studio.Navigation;

namespace Melreto.Studio.Routing;

public sealed class Route : IRoute
{
	public Route(NavigationRoute route, IReadOnlyList<string> supportedRoutes)
	{
		NavigationRoute = route;
		SupportedRoutes = new HashSet<string>(
			supportedRoutes ?? Array.Empty<string>(),
			StringComparer.Ordinal);
	}

	public NavigationRoute NavigationRoute { get; }

	public IReadOnlyCollection<string> SupportedRoutes { get; }
}
