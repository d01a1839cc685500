/*
 * Base for the workspace panel views. It reads a WorkspaceViewModel from the binding context and
 * builds in-app links for navigation. It forwards alert, confirm and prompt calls to the dialogs
 * service, and records whether the panel is active between Appearing and Disappearing. A static
 * helper switches a sidebar between its expanded and collapsed forms.
 */
using Melreto.Studio.Mvvm;
using Melreto.Studio.Navigation;
using Melreto.Studio.Routing;
using Melreto.Studio.Services;
using Melreto.Studio.ViewModels;
using Melreto.Infrastructure.IOC;
using Microsoft.Maui.Controls;

namespace Melreto.Studio.Pages.WorkspacePanels;

internal abstract class PanelViewBase : ContentView, IPanelView
{
    protected const double CollapsedSidebarRailWidth = 64;

    /// <summary>
    /// Throws instead of returning null, so any use before a WorkspaceViewModel is bound fails
    /// right away.
    /// </summary>
    protected WorkspaceViewModel ViewModel =>
        BindingContext as WorkspaceViewModel
        ?? throw new InvalidOperationException(GetType().Name + " binding context was not WorkspaceViewModel.");

    protected bool IsPanelActive { get; private set; }

    /// <summary>
    /// Turns the route and its arguments into an app link and runs it through the routing service
    /// as an in-app request, which is resolved again on each call.
    /// </summary>
    protected Task NavigateAsync(NavigationRoute route, params RouteArgument[] arguments)
    {
        var appLink = AppLinkBuilder.Build(route, arguments);
        return Resolver.Resolve<IRoutingService>()
            .Execute(appLink, NavigationRequestSource.InApp);
    }

    protected Task NavigateAsync(NavigationRoute route, IReadOnlyDictionary<string, string?> arguments)
    {
        var appLink = AppLinkBuilder.Build(route, arguments);
        return Resolver.Resolve<IRoutingService>()
            .Execute(appLink, NavigationRequestSource.InApp);
    }

    /// <summary>
    /// Each read resolves the service from the container again; neither property caches it.
    /// </summary>
    protected IStudioPickerService StudioPickerService => Resolver.Resolve<IStudioPickerService>();
    protected IStudioDialogsService DialogsService => Resolver.Resolve<IStudioDialogsService>();

    public virtual void Appearing()
    {
        IsPanelActive = true;
    }

    public virtual void Disappearing()
    {
        IsPanelActive = false;
    }

    protected async Task DisplayAlertAsync(string title, string message, string cancel)
    {
        await DialogsService.AlertAsync(title, message, cancel).ConfigureAwait(false);
    }

    protected async Task<bool> DisplayAlertAsync(string title, string message, string accept, string cancel)
    {
        return await DialogsService.ConfirmAsync(title, message, accept, cancel).ConfigureAwait(false);
    }

    protected async Task<string?> DisplayPromptAsync(string title, string message, string accept, string cancel, string? placeholder = null, string? initialValue = null)
    {
        return await DialogsService.PromptAsync(title, message, accept, cancel, placeholder, initialValue).ConfigureAwait(false);
    }

    protected static void ApplySidebarCollapseState(
        Grid hostGrid,
        View expandedSidebar,
        View collapsedSidebar,
        double expandedWidth,
        bool isCollapsed)
    {
        var sidebarWidth = isCollapsed
            ? CollapsedSidebarRailWidth
            : expandedWidth;

        // An Auto column takes its width from the host that is pinned below, rather than from a
        // fixed or star size.
        hostGrid.ColumnDefinitions[0].Width = GridLength.Auto;

        // The width is fixed only when the parent is a View; for example, collapsed gives 64 for
        // width, minimum and maximum, and expanded with expandedWidth 280 gives 280. Otherwise
        // only visibility changes.
        if (expandedSidebar.Parent is View expandedSidebarHost)
        {
            expandedSidebarHost.WidthRequest = sidebarWidth;
            expandedSidebarHost.MinimumWidthRequest = sidebarWidth;
            expandedSidebarHost.MaximumWidthRequest = sidebarWidth;
            expandedSidebarHost.HorizontalOptions = LayoutOptions.Start;
        }

        // Exactly one of the two sidebars is visible for either value of isCollapsed.
        expandedSidebar.IsVisible = !isCollapsed;
        collapsedSidebar.IsVisible = isCollapsed;
    }
}
