using Melreto.Studio.ViewModels;
using Microsoft.AspNetCore.Components.WebView.Maui;
using Microsoft.Maui.Controls;

namespace Melreto.Studio.Blazor;

/// <summary>
/// Hosts StudioPrototypeApp in a BlazorWebView and gives it the same workspace view model that the
/// page uses as its binding context.
/// </summary>
internal sealed class BlazorStudioPrototypePage : ContentPage
{
    private readonly BlazorWebView blazorWebView;

    public BlazorStudioPrototypePage(WorkspaceViewModel workspaceViewModel)
    {
        ArgumentNullException.ThrowIfNull(workspaceViewModel);

        Title = "Melreto Studio";
        BindingContext = workspaceViewModel;
        // This is a dynamic resource, so the background updates if the PageBackground resource is
        // replaced at run time.
        SetDynamicResource(BackgroundColorProperty, "PageBackground");

        blazorWebView = new BlazorWebView
        {
            HostPage = "wwwroot/index.html"
        };
        // The "Model" key must match a parameter on StudioPrototypeApp, or Blazor fails when it
        // sets parameters for rendering.
        blazorWebView.RootComponents.Add(new RootComponent
        {
            Selector = "#app",
            ComponentType = typeof(StudioPrototypeApp),
            Parameters = new Dictionary<string, object?>
            {
                ["Model"] = workspaceViewModel
            }
        });
        Content = blazorWebView;
    }

    protected override void OnHandlerChanging(HandlerChangingEventArgs args)
    {
        base.OnHandlerChanging(args);
        // A null new handler means the page is leaving the platform, so it drops its components,
        // content and view model reference.
        if (args.NewHandler is null)
        {
            blazorWebView.RootComponents.Clear();
            Content = null;
            BindingContext = null;
        }
    }
}
