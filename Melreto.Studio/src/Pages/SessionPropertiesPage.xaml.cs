/*
 * Runs a modal sheet for one session's properties, backed by a SessionPropertiesSheetViewModel
 * built from the dashboard and the session. Each text change in the metadata fields restarts a 600
 * ms delay. When that delay runs out without another edit, SaveMetadata asks the dashboard to save
 * and shows the outcome in the autosave status. Closing, by the button or the back key, saves any
 * edit still waiting, disposes the view model and pops the modal page. isClosing makes any second
 * close do nothing.
 */
using Melreto.Studio.Controls;
using Melreto.Studio.ViewModels;
using Microsoft.Maui.ApplicationModel.DataTransfer;

namespace Melreto.Studio.Pages;

/// <summary>
/// One sheet for a session's name, tags and notes (saved a moment after typing stops), its device
/// and custom properties and its storage.
/// </summary>
internal sealed partial class SessionPropertiesPage : ContentPage
{
    private static readonly TimeSpan MetadataAutosaveDelay = TimeSpan.FromMilliseconds(600);
    private readonly Func<string, Task> showToastAsync;
    /// <summary>
    /// Holds the delay for the latest edit, and is null when no save is waiting. CloseAsync checks
    /// it to decide whether to save before closing.
    /// </summary>
    private CancellationTokenSource? pendingAutosave;
    private bool isClosing;

    public SessionPropertiesPage(DashboardViewModel dashboard, SessionViewModel session, Func<string, Task> showToastAsync)
    {
        this.showToastAsync = showToastAsync ?? throw new ArgumentNullException(nameof(showToastAsync));
        InitializeComponent();
        BindingContext = new SessionPropertiesSheetViewModel(dashboard, session);
        Title = "Session Properties";
    }

    private SessionPropertiesSheetViewModel ViewModel => (SessionPropertiesSheetViewModel)BindingContext;

    protected override bool OnBackButtonPressed()
    {
        // Returning true cancels the default back navigation, so the sheet closes through
        // CloseAsync and pending edits are saved first.
        _ = CloseAsync();
        return true;
    }

    private void MetadataOnTextChanged(object? sender, TextChangedEventArgs e)
    {
        if (!ViewModel.Session.CanSaveMetadata)
        {
            return;
        }

        // Cancelling the previous token makes its delayed save return without saving. Typing "abc"
        // quickly gives one save 600 ms after the "c", not three saves.
        pendingAutosave?.Cancel();
        pendingAutosave = new CancellationTokenSource();
        _ = SaveMetadataAfterDelayAsync(pendingAutosave.Token);
    }

    private async Task SaveMetadataAfterDelayAsync(CancellationToken cancellationToken)
    {
        try
        {
            await Task.Delay(MetadataAutosaveDelay, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // A cancelled delay means a newer edit or a close has taken over, so nothing is saved
            // here.
            return;
        }

        SaveMetadata();
    }

    private void SaveMetadata()
    {
        // Clearing the field first marks that no save is waiting, so a close right after an
        // autosave does not save a second time.
        pendingAutosave = null;
        var result = ViewModel.Dashboard.SaveSessionMetadata(ViewModel.Session);
        ViewModel.AutosaveStatusText = result.IsSuccess ? "Saved." : result.Message;
    }

    private async void CopyDetailsButtonOnClicked(object? sender, EventArgs e)
    {
        await Clipboard.Default.SetTextAsync(ViewModel.Session.BuildCoreAppDetailsClipboardText());
        await showToastAsync("Copied session, app, device, and storage details.");
    }

    private void DevicePropertiesOnSearchTextChanged(object? sender, EventArgs e) =>
        ViewModel.DeviceProperties.ApplySearch(((DevicePropertiesSectionView)sender!).SearchText);

    private void CustomPropertiesOnSearchTextChanged(object? sender, EventArgs e) =>
        ViewModel.CustomProperties.ApplySearch(((DevicePropertiesSectionView)sender!).SearchText);

    private async void CloseButtonOnClicked(object? sender, EventArgs e) => await CloseAsync();

    /// <summary>
    /// An edit still waiting for its delay is saved before the sheet closes.
    /// </summary>
    private async Task CloseAsync()
    {
        // Back key and close button can both arrive, and only the first one runs the close.
        if (isClosing)
        {
            return;
        }

        isClosing = true;
        // Cancelling stops the delayed task, and the save runs right away, so the last edit is
        // stored before the view model is disposed.
        if (pendingAutosave is { } pending)
        {
            pending.Cancel();
            SaveMetadata();
        }

        ViewModel.Dispose();
        await Navigation.PopModalAsync(false);
    }
}
