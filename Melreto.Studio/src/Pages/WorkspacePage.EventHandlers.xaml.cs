/*
 * Routes two workspace events: a sidebar click maps the clicked item's feature tab to a navigation
 * route and awaits navigation, while a theme toggle flips the settings between dark and light.
 */
using Melreto.Studio.Models;
using Melreto.Studio.Navigation;
using Melreto.Studio.ViewModels;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using SkiaSharp;
using SkiaSharp.Views.Maui;
using SkiaSharp.Views.Maui.Controls;

namespace Melreto.Studio.Pages;

internal sealed partial class WorkspacePage : ContentPage
{
    private async void SidebarItemOnClicked(object sender, EventArgs e)
    {
        // Only senders bound to a sidebar item view model navigate; any other sender is ignored.
        if (sender is BindableObject { BindingContext: WorkspaceSidebarItemViewModel item })
        {
            // Any tab without its own arm falls back to the dashboard route.
            var route = item.Feature switch
            {
                FeatureTab.Apps => NavigationRoute.Apps,
                FeatureTab.Tools => NavigationRoute.Tools,
                FeatureTab.Profile => NavigationRoute.Profile,
                FeatureTab.Settings => NavigationRoute.Settings,
                _ => NavigationRoute.Dashboard
            };

            await NavigateAsync(route);
        }
    }

    private void WorkspaceStatusThemeToggleRequested(object sender, EventArgs e)
    {
        if (ViewModel.Settings.IsDarkThemeSelected)
        {
            ViewModel.Settings.SelectLightTheme();
            // Returning here stops the dark-theme call below from immediately undoing the switch
            // to light.
            return;
        }

        ViewModel.Settings.SelectDarkTheme();
    }
}
