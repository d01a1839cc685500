using Microsoft.Maui.Controls;

namespace Melreto.Studio.Navigation;

/// <summary>
/// Navigation service that performs no navigation and reports success for every known route.
/// </summary>
public sealed class NoOpNavigationService : INavigationService
{
    /// <summary>
    /// Holds the window only; no navigation uses it.
    /// </summary>
    public Window? Window { get; private set; }

    public void SetWindow(Window window)
        => Window = window;

    /// <summary>
    /// Every route except Unknown reports success, including routes that the real service would
    /// refuse.
    /// </summary>
    public Task<bool> Navigate(
        NavigationRoute route,
        object? parameter = null,
        IReadOnlyDictionary<string, string>? arguments = null,
        NavigationRequestSource requestSource = NavigationRequestSource.InApp,
        string context = "",
        string filePath = "",
        CancellationToken cancellationToken = default)
        => Task.FromResult(route != NavigationRoute.Unknown);
}
