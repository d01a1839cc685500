/*
 * Presents session cleanup settings as a modal page on click, or shows an alert when no window
 * navigation is available.
 */
using System;
using System.Linq;
using Melreto.Studio.ViewModels;
using Microsoft.Maui.Controls;

namespace Melreto.Studio.Pages.WorkspacePanels;

internal sealed partial class SettingsPanelView : PanelViewBase
{
    private async void OnConfigureSessionCleanupClicked(object? sender, EventArgs eventArgs)
    {
        // Prefers this view's own window and falls back to the first window the application lists.
        var navigation = Window?.Page?.Navigation
            ?? Application.Current?.Windows.FirstOrDefault()?.Page?.Navigation;
        if (navigation is null)
        {
            await DisplayAlertAsync(
                "Unable to Open Session Cleanup",
                "The current window could not present session cleanup settings.",
                "OK");
            return;
        }

        // The page gets the dashboard plus its CreateCleanupOptionsDraft result, and false pushes
        // it without animation.
        await navigation.PushModalAsync(
            new SessionCleanupOptionsPage(
                ViewModel.Dashboard.CreateCleanupOptionsDraft(),
                ViewModel.Dashboard),
            false);
    }
}
