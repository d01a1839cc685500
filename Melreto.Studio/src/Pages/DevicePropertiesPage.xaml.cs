/*
 * Device properties for a session are shown on a page that fades its sheet in when it appears and
 * fades it out before removing itself from the modal stack. Search text from the properties
 * section is passed to the sheet's view model. The back button and the close button both go
 * through one close path, and a flag stops a second request from fading and popping the page
 * again.
 */
using System;
using System.Threading.Tasks;
using Melreto.Studio.Controls;
using Melreto.Studio.ViewModels;
using Microsoft.Maui.Controls;

namespace Melreto.Studio.Pages;

internal sealed partial class DevicePropertiesPage : ContentPage
{
    private const uint SheetAnimationDuration = 160;
    /// <summary>
    /// Set once closing starts and never cleared, so any later close request returns at once.
    /// </summary>
    private bool isClosing;

    public DevicePropertiesPage(SessionViewModel session)
    {
        ArgumentNullException.ThrowIfNull(session);

        this.InitializeComponent();
        this.BindingContext = new DevicePropertiesSheetViewModel(session);
        this.Title = "Device Properties";
    }

    private DevicePropertiesSheetViewModel ViewModel
        => this.BindingContext as DevicePropertiesSheetViewModel
           ?? throw new InvalidOperationException("DevicePropertiesPage binding context was not DevicePropertiesSheetViewModel.");

    protected override async void OnAppearing()
    {
        base.OnAppearing();

        await Task.Yield();
        // The sheet starts fully transparent and fades to opaque over SheetAnimationDuration, 160
        // ms.
        this.sheetBorder.Opacity = 0;
        await this.sheetBorder.FadeToAsync(1, SheetAnimationDuration, Easing.CubicOut);
    }

    protected override bool OnBackButtonPressed()
    {
        _ = this.CloseAsync();
        // Returning true blocks the default back navigation, so the page closes only through
        // CloseAsync after its fade-out.
        return true;
    }

    private void DevicePropertiesSectionOnSearchTextChanged(object? sender, EventArgs e)
    {
        if (sender is DevicePropertiesSectionView sectionView)
        {
            this.ViewModel.ApplySearch(sectionView.SearchText);
        }
    }

    private async void CloseButtonOnClicked(object? sender, EventArgs e)
    {
        await this.CloseAsync();
    }

    private async Task CloseAsync()
    {
        if (this.isClosing)
        {
            return;
        }

        this.isClosing = true;
        await this.sheetBorder.FadeToAsync(0, 120, Easing.CubicIn);
        // The 120 ms fade-out finishes first, then the page is removed with no further transition.
        await this.Navigation.PopModalAsync(animated: false);
    }
}
