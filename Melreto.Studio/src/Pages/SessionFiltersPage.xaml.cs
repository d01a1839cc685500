/*
 * Lets the user edit a draft of dashboard session filters and sends the result back through
 * app-link routing. Apply asks the bound view model to build criteria; invalid input shows an
 * alert and keeps the page open. Apply and Clear each run a dashboard link carrying filter
 * arguments and an action, then a pop link. Cancel and Close only pop.
 */
using Melreto.Studio.Controls;
using Melreto.Studio.Mvvm;
using Melreto.Studio.Navigation;
using Melreto.Studio.Routing;
using Melreto.Studio.Services;
using Melreto.Studio.ViewModels;
using Melreto.Infrastructure.IOC;

namespace Melreto.Studio.Pages;

internal sealed partial class SessionFiltersPage : ContentPage
{
    private readonly IRoutingService routingService;

    /// <summary>
    /// Looked up through the static Resolver on every access instead of being injected in the
    /// constructor.
    /// </summary>
    private static IStudioDialogsService DialogsService
        => Resolver.Resolve<IStudioDialogsService>();

    public SessionFiltersPage(DashboardSessionFilterDraftViewModel viewModel, IRoutingService routingService)
    {
        ArgumentNullException.ThrowIfNull(viewModel);

        this.routingService = routingService
            ?? throw new ArgumentNullException(nameof(routingService));

        InitializeComponent();
        this.BindViewModel(viewModel);
    }

    /// <summary>
    /// Throws if BindingContext has been replaced by anything other than the draft view model,
    /// including null.
    /// </summary>
    private DashboardSessionFilterDraftViewModel ViewModel
        => BindingContext as DashboardSessionFilterDraftViewModel
            ?? throw new InvalidOperationException("SessionFiltersPage binding context was not DashboardSessionFilterDraftViewModel.");

    private async void ApplyButtonOnClicked(object? sender, EventArgs e)
    {
        // The alert shows errorMessage, or a generic message when that is null, then returns
        // without routing.
        if (!ViewModel.TryBuildCriteria(out var criteria, out var errorMessage))
        {
            await DialogsService.AlertAsync("Invalid Filters", errorMessage ?? "Review the filter values and try again.");
            return;
        }

        var args = DashboardFilterRouteParameters.BuildArguments(criteria, DashboardFilterRouteAction.Apply);

        // The dashboard link with the arguments runs and is awaited before the pop link, so the
        // two always run in that order.
        await routingService.Execute(
            AppLinkBuilder.Build(
                NavigationRoute.Dashboard,
                args,
                "app.studio.example"));

        await routingService.Execute(
            AppLinkBuilder.Build(
                NavigationRoute.Pop,
                host: "app.studio.example"));
    }

    private async void ClearButtonOnClicked(object? sender, EventArgs e)
    {
        // Clear sends the empty criteria with the Clear action through the same dashboard route as
        // Apply.
        var args = DashboardFilterRouteParameters.BuildArguments(
            DashboardSessionFilterCriteria.None,
            DashboardFilterRouteAction.Clear);

        await routingService.Execute(
            AppLinkBuilder.Build(
                NavigationRoute.Dashboard,
                args,
                "app.studio.example"));

        await routingService.Execute(
            AppLinkBuilder.Build(
                NavigationRoute.Pop,
                host: "app.studio.example"));
    }

    private async void CancelButtonOnClicked(object? sender, EventArgs e)
    {
        // No filter arguments are routed here; only the pop link runs.
        await routingService.Execute(
            AppLinkBuilder.Build(
                NavigationRoute.Pop,
                host: "app.studio.example"));
    }

    private async void CloseButtonOnClicked(object? sender, EventArgs e)
    {
        await routingService.Execute(
            AppLinkBuilder.Build(
                NavigationRoute.Pop,
                host: "app.studio.example"));
    }
}
