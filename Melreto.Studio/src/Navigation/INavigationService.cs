using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;


namespace Melreto.Studio.Navigation;

/// <summary>
/// Provides navigation operations for the Melreto Studio application.
/// </summary>
/// <remarks>Use this service to programmatically navigate between pages, handle modal dialogs, 
/// and manage back navigation within the application.</remarks>
public interface INavigationService
{
    /// <summary>
    /// Gets the window instance used to manage application-level interactions and events.
    /// </summary>
    Window? Window { get; }

    /// <summary>
    /// Sets the <see cref="Microsoft.Maui.Controls.Window"/> instance used by all sub-pages as navigation service host.
    /// </summary>
    /// <param name="window">The <see cref="Microsoft.Maui.Controls.Window"/> instance to serve as host for all sub-pages for this navigation service.</param>
    void SetWindow(Window? window);

    /// <summary>
    /// Requests navigation to the specified route, optionally passing a parameter and arguments.
    /// </summary>
    Task<bool> Navigate(
        NavigationRoute route,
        object? parameter = null,
        IReadOnlyDictionary<string, string>? arguments = null,
        NavigationRequestSource requestSource = NavigationRequestSource.InApp,
        [CallerMemberName] string context = "",
        [CallerFilePath] string filePath = "",
        CancellationToken cancellationToken = default);
}
