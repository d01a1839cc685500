/*
 * Shows the pairing sheet of a shared apps view model and keeps its scroll position steady while
 * the QR panel changes size. The constructor binds the view model and opens the sheet. Appearing
 * subscribes to property changes and prepares the sheet, and disappearing unsubscribes.
 * Layout-related property changes and content resizes schedule a dispatcher callback that scrolls
 * back to the user's last offset. Buttons call into the view model and show its results as sheet
 * status. Closing is guarded, unsubscribes, hides the sheet, then pops the page through the
 * routing service.
 */
using System;
using System.Threading.Tasks;
using System.ComponentModel;

using Melreto.Host;
using Melreto.Studio.Controls;
using Melreto.Studio.Mvvm;
using Melreto.Studio.Navigation;
using Melreto.Studio.Routing;
using Melreto.Studio.ViewModels;

using Microsoft.Maui.Controls;

namespace Melreto.Studio.Pages;

internal sealed partial class PairingPage : ContentPage
{
    private readonly IRoutingService routingService;
    /// <summary>
    /// Set once by CloseAsync and never reset, so it stops repeat closes and any later scroll
    /// restores.
    /// </summary>
    private bool isClosing;
    private bool isObservingViewModel;
    /// <summary>
    /// True while a restore runs, so the scroll events that restore raises do not overwrite the
    /// saved offset and a second restore cannot overlap.
    /// </summary>
    private bool isRestoringPairingScroll;
    private double lastPairingScrollY;

    public PairingPage(AppsViewModel viewModel, IRoutingService routingService)
    {
        ArgumentNullException.ThrowIfNull(viewModel);
        this.routingService = routingService ?? throw new ArgumentNullException(nameof(routingService));

        InitializeComponent();
        this.BindViewModel(viewModel);
        this.ViewModel.ShowPairingSheet();
    }

    /// <summary>
    /// Throws rather than returning null if the binding context is anything other than an
    /// AppsViewModel.
    /// </summary>
    private AppsViewModel ViewModel => this.BindingContext as AppsViewModel ?? throw new InvalidOperationException("PairingPage binding context was not AppsViewModel.");

    protected override bool OnBackButtonPressed()
    {
        // Returning true consumes the back press, and closing goes through the same guarded path
        // as the close button.
        _ = this.CloseAsync();
        return true;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        this.StartObservingViewModel();
        _ = this.ViewModel.PreparePairingSheetAsync();
    }

    protected override void OnDisappearing()
    {
        this.StopObservingViewModel();
        base.OnDisappearing();
    }

    private void PairingScrollViewOnScrolled(object? sender, ScrolledEventArgs e)
    {
        if (this.isRestoringPairingScroll)
        {
            return;
        }

        this.lastPairingScrollY = e.ScrollY;
    }

    private void PairingContentLayoutOnSizeChanged(object? sender, EventArgs e)
    {
        this.SchedulePairingScrollRestore();
    }

    private void ViewModelOnPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only properties that can change the QR panel's size trigger a restore.
        if (e.PropertyName is nameof(AppsViewModel.PairingQrImageSource)
            or nameof(AppsViewModel.IsPairingQrPreviewLoading)
            or nameof(AppsViewModel.PairingQrImageDisplaySize)
            or nameof(AppsViewModel.PairingQrPanelHeight)
            or nameof(AppsViewModel.PairingQrHostAddressesText)
            or nameof(AppsViewModel.HasPairingQrHostAddresses))
        {
            this.SchedulePairingScrollRestore();
        }
    }

    private void StartObservingViewModel()
    {
        // Makes subscribing idempotent, so repeated appearances never attach the handler twice.
        if (this.isObservingViewModel)
        {
            return;
        }

        this.ViewModel.PropertyChanged += this.ViewModelOnPropertyChanged;
        this.isObservingViewModel = true;
    }

    private void StopObservingViewModel()
    {
        if (!this.isObservingViewModel)
        {
            return;
        }

        this.ViewModel.PropertyChanged -= this.ViewModelOnPropertyChanged;
        this.isObservingViewModel = false;
    }

    private void SchedulePairingScrollRestore()
    {
        // An offset of 1 or less counts as the top, so there is nothing to restore.
        if (this.isClosing || this.lastPairingScrollY <= 1)
        {
            return;
        }

        // The offset is read when the queued callback runs, not when it is scheduled.
        _ = this.Dispatcher.Dispatch(() => _ = this.RestorePairingScrollPositionAsync(this.lastPairingScrollY));
    }

    private async Task RestorePairingScrollPositionAsync(double targetY)
    {
        if (this.isRestoringPairingScroll || this.isClosing)
        {
            return;
        }

        this.isRestoringPairingScroll = true;
        try
        {
            // Waits about one 60 Hz frame so the new layout settles before the position is
            // compared.
            await Task.Delay(16);
            // A 1-unit tolerance skips small drift; for example, a target of 240 with a current
            // offset of 239.5 is left alone.
            if (Math.Abs(this.pairingScrollView.ScrollY - targetY) > 1)
            {
                await this.pairingScrollView.ScrollToAsync(0, targetY, animated: false);
            }
        }
        catch (ObjectDisposedException)
        {
        }
        finally
        {
            this.isRestoringPairingScroll = false;
        }
    }

    private async void CloseButtonOnClicked(object? sender, EventArgs e)
    {
        await this.CloseAsync();
    }

    private void IssuePairingButtonOnClicked(object? sender, EventArgs e)
    {
        this.ViewModel.IssuePairingSheetConfig();
    }

    private async void CopyPromptButtonOnClicked(object? sender, EventArgs e)
    {
        var result = await this.ViewModel.CopyAgentSetupPromptAsync();
        // Any result that is not a success is shown as an error status.
        this.ViewModel.SetPairingSheetStatus(result.Message, isError: result.IsSuccess == false);
    }

    private async void RegisterAppButtonOnClicked(object? sender, EventArgs e)
    {
        this.ViewModel.BeginCreateAppDraft();
        // The sheet closes before the app navigates to the Apps route where the new draft is
        // edited.
        await this.CloseAsync();
        await this.routingService.Execute(AppLinkBuilder.Build(NavigationRoute.Apps), NavigationRequestSource.InApp);
    }

    private async void ImportConfigButtonOnClicked(object? sender, EventArgs e)
    {
        var result = await this.ViewModel.ImportConfigAsync();
        // An unsuccessful result with exactly this message is ignored, so no error status is shown
        // for it.
        if (result.IsSuccess == false
            && string.Equals(result.Message, "No file selected.", StringComparison.Ordinal))
        {
            return;
        }

        this.ViewModel.SetPairingSheetStatus(result.Message, isError: result.IsSuccess == false);
    }

    private async Task CloseAsync()
    {
        if (this.isClosing)
        {
            return;
        }

        this.isClosing = true;
        this.StopObservingViewModel();
        this.ViewModel.HidePairingSheet();
        await this.routingService.Execute(AppLinkBuilder.Build(NavigationRoute.Pop), NavigationRequestSource.InApp);
    }
}
