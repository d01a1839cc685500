/*
 * Shows one telemetry analysis event for a session as a modal sheet, bound to a sheet view model
 * built from both. The buttons copy the event's investigation prompt to the clipboard, pass a
 * timeline annotation to the injected creation delegate, or close the sheet. Toasts and alerts
 * report the outcome. The sheet border fades in on appearing and fades out before the modal is
 * popped.
 */
using Melreto.Host;
using Melreto.Studio.ViewModels;

using Microsoft.Maui.ApplicationModel.DataTransfer;

namespace Melreto.Studio.Pages;

internal sealed partial class TelemetryAnalysisEventPage : ContentPage
{
    private readonly Func<SessionAnnotation, OperationResult> createAnnotation;
    private readonly Func<string, Task> showToastAsync;

    public TelemetryAnalysisEventPage(
        SessionViewModel session,
        TelemetryAnalysisEventViewModel analysisEvent,
        Func<SessionAnnotation, OperationResult> createAnnotation,
        Func<string, Task> showToastAsync)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(analysisEvent);

        // Both delegates are checked here because the click handlers call them without null
        // checks.
        this.createAnnotation = createAnnotation ?? throw new ArgumentNullException(nameof(createAnnotation));
        this.showToastAsync = showToastAsync ?? throw new ArgumentNullException(nameof(showToastAsync));

        InitializeComponent();
        // The ViewModel property relies on this binding context and throws if it is replaced by
        // another type.
        BindingContext = new TelemetryAnalysisEventSheetViewModel(session, analysisEvent);
    }

    private TelemetryAnalysisEventSheetViewModel ViewModel
        => BindingContext as TelemetryAnalysisEventSheetViewModel
           ?? throw new InvalidOperationException("TelemetryAnalysisEventPage binding context was not TelemetryAnalysisEventSheetViewModel.");

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Yielding runs the fade in a later continuation, after the base appearing work has
        // returned.
        await Task.Yield();

        // Resetting position and opacity makes every appearance fade in from fully hidden.
        sheetBorder.TranslationY = 0;
        sheetBorder.Opacity = 0;
        await sheetBorder.FadeToAsync(1, 160, Easing.CubicOut);
    }

    private async void CloseButtonOnClicked(object? sender, EventArgs e)
    {
        await CloseAsync();
    }

    private async void CopyPromptButtonOnClicked(object? sender, EventArgs e)
    {
        try
        {
            await Clipboard.Default.SetTextAsync(ViewModel.AnalysisEvent.InvestigationPrompt);
            await showToastAsync("Copied telemetry investigation prompt.");
        }
        catch
        {
            await DisplayAlertAsync("Unable to Copy Prompt", "Could not copy the telemetry investigation prompt.", "OK");
        }
    }

    private async void CreateAnnotationButtonOnClicked(object? sender, EventArgs e)
    {
        var result = createAnnotation(ViewModel.AnalysisEvent.CreateTimelineAnnotation());
        // On failure the sheet stays open and the result's message is shown.
        if (!result.IsSuccess)
        {
            await DisplayAlertAsync("Unable to Create Annotation", result.Message, "OK");
            return;
        }

        await showToastAsync(result.Message);
        await CloseAsync();
    }

    private async Task CloseAsync()
    {
        await sheetBorder.FadeToAsync(0, 120, Easing.CubicIn);
        // The pop is not animated because the fade has already hidden the sheet.
        await Navigation.PopModalAsync(animated: false);
    }
}
