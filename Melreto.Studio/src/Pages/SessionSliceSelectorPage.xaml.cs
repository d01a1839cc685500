/*
 * A modal page for choosing a time slice of a session. When the page appears, it sizes the sheet
 * to the window, resets the selection, loads the session's full telemetry, and refreshes the view
 * model. Size changes while the page is shown re-run the sizing. Closing fades the sheet and pops
 * the modal, and the isClosing flag blocks repeat closes and lets OnDisappearing dispose the view
 * model.
 */
using Melreto.Studio.ViewModels;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Media;
using System.Collections.Concurrent;

namespace Melreto.Studio.Pages;

internal sealed partial class SessionSliceSelectorPage : ContentPage
{
    private const uint SheetAnimationDuration = 160;
    private const double PreferredSheetWidth = 1180;
    private const double SheetHorizontalMargin = 40;
    private const double PreferredContentHeight = 820;
    private const double MinimumContentHeight = 420;
    private const double SheetVerticalMargin = 40;
    private const double SheetChromeHeight = 100;
    /// <summary>
    /// Set only by CloseAsync and never cleared. It stops repeat closes and decides whether
    /// disappearing disposes the view model.
    /// </summary>
    private bool isClosing;

    public SessionSliceSelectorPage(SessionViewModel session)
    {
        ArgumentNullException.ThrowIfNull(session);
        InitializeComponent();
        BindingContext = new SessionSliceSelectorViewModel(session);
    }

    private SessionSliceSelectorViewModel ViewModel => BindingContext as SessionSliceSelectorViewModel
        ?? throw new InvalidOperationException("SessionSliceSelectorPage binding context was not SessionSliceSelectorViewModel.");

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Removing the handler before adding it keeps a single subscription if OnAppearing runs
        // more than once.
        SizeChanged -= PageOnSizeChanged;
        SizeChanged += PageOnSizeChanged;
        await Task.Yield();
        ApplyResponsiveSheetSize();
        ViewModel.ResetSelectionToFullSession();
        ViewModel.IsBusy = true;
        try
        {
            bool loaded = await ViewModel.Session.EnsureFullTelemetrySliceSelectionContentLoadedAsync();
            // If a transient spool fails to load, the page closes instead of refreshing. The close
            // is not awaited, so the finally block still clears IsBusy.
            if (!loaded && ViewModel.Session.IsTransientTelemetrySpool)
            {
                _ = CloseAsync();
                return;
            }

            ViewModel.Refresh();
            // If the refresh leaves both ends of the range null, the full-session selection is
            // applied again.
            if (ViewModel.SelectedRangeStartUtc == null && ViewModel.SelectedRangeEndUtc == null)
            {
                ViewModel.ResetSelectionToFullSession();
            }
        }
        finally
        {
            ViewModel.IsBusy = false;
        }
    }

    protected override void OnDisappearing()
    {
        SizeChanged -= PageOnSizeChanged;

        // The view model is disposed only on a real close, not on every time the page disappears.
        if (isClosing)
        {
            ViewModel.Dispose();
        }

        base.OnDisappearing();
    }

    protected override bool OnBackButtonPressed()
    {
        _ = CloseAsync();
        // Returning true marks the back press as handled, so the page closes through the fade
        // instead.
        return true;
    }

    private void FullSessionButtonOnClicked(object? sender, EventArgs e)
    {
        ViewModel.SelectFullSession();
    }

    private async void CloseButtonOnClicked(object? sender, EventArgs e)
    {
        await CloseAsync();
    }

    private void PageOnSizeChanged(object? sender, EventArgs e)
    {
        ApplyResponsiveSheetSize();
    }

    private void ApplyResponsiveSheetSize()
    {
        // For example, a width of 900 gives an 860 sheet, while a width of 0 before layout falls
        // back to 1180.
        double availableWidth = Width > 0
            ? Math.Max(0, Width - SheetHorizontalMargin)
            : PreferredSheetWidth;
        sheetBorder.WidthRequest = Math.Min(PreferredSheetWidth, availableWidth);

        // For example, a height of 500 gives 360, which is raised to 420. A height of 1200 gives
        // 1060, which is capped at 820.
        double availableHeight = Height > 0
            ? Math.Max(0, Height - SheetVerticalMargin - SheetChromeHeight)
            : PreferredContentHeight;
        contentScroll.MaximumHeightRequest = Math.Min(
            PreferredContentHeight,
            Math.Max(MinimumContentHeight, availableHeight));
    }

    private async Task CloseAsync()
    {
        if (isClosing)
        {
            return;
        }

        isClosing = true;
        await sheetBorder.FadeToAsync(0, 120, Easing.CubicIn);
        // The fade has already run, so the pop itself is not animated.
        await Navigation.PopModalAsync(false);
    }
}
