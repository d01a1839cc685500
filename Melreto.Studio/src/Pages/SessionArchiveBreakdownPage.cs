/*
 * Shows a modal sheet with a session's storage breakdown, fading the sheet in each time it appears
 * and fading it out before popping the modal. The isClosing flag is reset on every appearance, so
 * repeated close taps pop the page only once.
 */
using Microsoft.Maui.Controls;

namespace Melreto.Studio.Pages;

internal sealed partial class SessionArchiveBreakdownPage : ContentPage
{
    public SessionArchiveBreakdownPage(ViewModels.SessionViewModel session)
    {
        ArgumentNullException.ThrowIfNull(session);

        InitializeComponent();

        BindingContext = new SessionArchiveBreakdownSheetViewModel(session);
    }

    private bool isClosing;

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        isClosing = false;
        await Task.Yield();

        sheetBorder.TranslationY = 0;
        sheetBorder.Opacity = 0;

        await sheetBorder.FadeToAsync(1, 160, Easing.CubicOut);
    }

    private async void CloseButtonOnClicked(object sender, EventArgs e)
    {
        await CloseAsync();
    }

    private async Task CloseAsync()
    {
        if (isClosing)
        {
            return;
        }

        // Set before the 120 ms fade is awaited, so a second click during the animation returns
        // early.
        isClosing = true;
        await sheetBorder.FadeToAsync(0, 120, Easing.CubicIn);
        // Passing false turns off the navigation animation, so only the fade shows on close.
        await Navigation.PopModalAsync(false);
    }
}
