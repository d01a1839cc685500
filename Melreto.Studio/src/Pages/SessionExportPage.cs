/*
 * Shows a modal sheet for exporting one session, backed by a SessionExportSheetViewModel built
 * from the dashboard and session passed in. When the page appears, the sheet fades in and team
 * loading starts without being awaited. The share and zip buttons call the view model. A failure
 * shows an alert and leaves the sheet open, while success shows a toast and closes it. Every close
 * path goes through CloseAsync, which detaches the view model, fades the sheet out and pops the
 * modal once.
 */
using Melreto.Host;
using Melreto.Studio.ViewModels;

namespace Melreto.Studio.Pages;

internal sealed partial class SessionExportPage : ContentPage
{
    /// <summary>
    /// Fade-in length in milliseconds; the fade-out in CloseAsync uses a fixed 120 instead.
    /// </summary>
    private const uint SheetAnimationDuration = 160;

    private readonly Func<string, Task> showToastAsync;
    private bool isClosing;

    public SessionExportPage(
        DashboardViewModel dashboard,
        SessionViewModel session,
        Func<string, Task> showToastAsync)
    {
        ArgumentNullException.ThrowIfNull(dashboard);
        ArgumentNullException.ThrowIfNull(session);

        InitializeComponent();

        this.showToastAsync = showToastAsync ?? throw new ArgumentNullException(nameof(showToastAsync));
        BindingContext = new SessionExportSheetViewModel(dashboard, session);
        Title = "Export Session";
    }

    /// <summary>
    /// Throws if BindingContext has been replaced, rather than letting later calls fail on null.
    /// </summary>
    private SessionExportSheetViewModel ViewModel =>
        BindingContext as SessionExportSheetViewModel
        ?? throw new InvalidOperationException("SessionExportPage binding context was not SessionExportSheetViewModel.");

    protected override async void OnAppearing()
    {
        base.OnAppearing();

        // Yields so the opacity reset and fade run after OnAppearing has returned to its caller.
        await Task.Yield();
        sheetBorder.Opacity = 0;
        await sheetBorder.FadeToAsync(1, SheetAnimationDuration, Easing.CubicOut);
        // Not awaited, so the sheet stays usable while teams load, and any exception from the load
        // is not observed here.
        _ = LoadTeamsAsync();
    }

    protected override bool OnBackButtonPressed()
    {
        // Returning true suppresses the default back navigation so the close still runs the fade
        // and the dispose.
        _ = CloseAsync();
        return true;
    }

    private async Task LoadTeamsAsync()
    {
        await ViewModel.LoadTeamsAsync();
    }

    private async void ShareToCloudButtonOnClicked(object sender, EventArgs e)
    {
        var result = await ViewModel.ShareToCloudAsync();
        if (!result.IsSuccess)
        {
            await DisplayAlertAsync("Unable to Share Session", result.Message, "OK");
            return;
        }

        await showToastAsync(result.Message);
        await CloseAsync();
    }

    private async void ExportZipButtonOnClicked(object sender, EventArgs e)
    {
        var result = await ViewModel.ExportZipAsync();
        if (!result.IsSuccess)
        {
            // Exact ordinal match on the cancellation message: a cancelled export shows no alert
            // and leaves the sheet open.
            if (!string.Equals(result.Message, "Session export was cancelled.", StringComparison.Ordinal))
            {
                await DisplayAlertAsync("Unable to Export Session", result.Message, "OK");
            }

            return;
        }

        await showToastAsync("Exported session archive.");
        await CloseAsync();
    }

    private async void CloseButtonOnClicked(object sender, EventArgs e)
    {
        await CloseAsync();
    }

    private async Task CloseAsync()
    {
        // The flag is set before the first await and never reset, so repeated clicks or back
        // presses during the fade-out close the page only once.
        if (isClosing)
        {
            return;
        }

        isClosing = true;
        // Detaches the dashboard handlers before the animation, so no notifications reach this
        // view model while the page is leaving.
        ViewModel.Dispose();
        await sheetBorder.FadeToAsync(0, 120, Easing.CubicIn);
        await Navigation.PopModalAsync(animated: false);
    }
}
