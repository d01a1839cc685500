/*
 * Shows a structured text viewer as a modal sheet whose view model, built from the request, is the
 * binding context. Search text goes to the view model, and the copy buttons put its visible or
 * original text on the clipboard. The sheet fades in on appearing. Every close path goes through
 * one guarded fade-out and modal pop.
 */
using Melreto.Studio.Features.StructuredText;
using System.Runtime.CompilerServices;

namespace Melreto.Studio.Pages;

internal sealed partial class StructuredTextViewerPage : ContentPage
{
    private const uint SheetAnimationDuration = 160;
    private bool isClosing;

    public StructuredTextViewerPage(StructuredTextViewerRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        InitializeComponent();
        BindingContext = new StructuredTextViewerViewModel(request);
        Title = ViewModel.Title;
    }

    /// <summary>
    /// Throws rather than returning null, so handlers fail loudly if the binding context is
    /// replaced.
    /// </summary>
    private StructuredTextViewerViewModel ViewModel => BindingContext as StructuredTextViewerViewModel
                                                         ?? throw new InvalidOperationException("StructuredTextViewerPage binding context was not StructuredTextViewerViewModel.");

    protected override async void OnAppearing()
    {
        base.OnAppearing();

        // Defers the fade to a later continuation, so it starts after OnAppearing has returned.
        await Task.Yield();
        sheetBorder.Opacity = 0;
        await sheetBorder.FadeToAsync(1, SheetAnimationDuration, Easing.CubicOut);
    }

    protected override bool OnBackButtonPressed()
    {
        // Returning true suppresses the default back navigation; the page then pops itself after
        // its fade.
        _ = CloseAsync();
        return true;
    }

    private void SearchEntryOnTextChanged(object? sender, TextChangedEventArgs e)
    {
        ViewModel.ApplySearch(e.NewTextValue);
    }

    private async void CopyVisibleButtonOnClicked(object? sender, EventArgs e)
    {
        await CopyTextAsync(ViewModel.BuildVisibleClipboardText(), "Unable to Copy Text");
    }

    private async void CopyOriginalButtonOnClicked(object? sender, EventArgs e)
    {
        await CopyTextAsync(ViewModel.BuildOriginalClipboardText(), "Unable to Copy Original Text");
    }

    private async void CloseButtonOnClicked(object? sender, EventArgs e)
    {
        await CloseAsync();
    }

    private async void CloseFooterButtonOnClicked(object? sender, EventArgs e)
    {
        await CloseAsync();
    }

    private async Task CopyTextAsync(string text, string failureTitle)
    {
        if (string.IsNullOrEmpty(text))
        {
            await DisplayAlertAsync(failureTitle, "There is no text to copy.", "OK");
            return;
        }

        try
        {
            await Microsoft.Maui.ApplicationModel.DataTransfer.Clipboard.Default.SetTextAsync(text);
        }
        catch
        {
            // Any clipboard exception is reported as an alert under the caller's title.
            await DisplayAlertAsync(failureTitle, "Could not copy the text to the clipboard.", "OK");
        }
    }

    private async Task CloseAsync()
    {
        if (isClosing)
        {
            return;
        }

        // Set before the first await, so a second close during the fade returns early.
        isClosing = true;

        await sheetBorder.FadeToAsync(0, 120, Easing.CubicIn);
        // The platform animation is skipped because the fade has already hidden the sheet.
        await Navigation.PopModalAsync(false);
    }
}
