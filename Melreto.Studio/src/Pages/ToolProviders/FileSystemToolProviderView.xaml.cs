/*
 * Binds the file system tool group to the FileSystem part of a ToolsViewModel, while keeping the
 * whole tools model to reach the selected app. Refresh, up, open and entry taps browse
 * directories. Download, snapshot, file picking and push act on the current selection or the push
 * sheet's state. Each async action's OperationResult goes to ToolProviderAlerts, which alerts only
 * on failure. Showing and hiding the push sheet is left to the view model and reports no result.
 */
using Melreto.Studio.ViewModels;

namespace Melreto.Studio.Pages.ToolProviders;

/// <summary>
/// The file system tool group: the app's roots in columns, downloads, pushes and snapshots of a
/// folder into the selected app's session.
/// </summary>
internal sealed partial class FileSystemToolProviderView : ContentView
{
    /// <summary>
    /// Kept beside the binding context because saving a snapshot needs the selected app's session
    /// id, which lives on the tools model and not on FileSystem.
    /// </summary>
    private readonly ToolsViewModel tools;

    public FileSystemToolProviderView(ToolsViewModel tools)
    {
        InitializeComponent();
        this.tools = tools ?? throw new ArgumentNullException(nameof(tools));
        // The binding context is set once from tools.FileSystem at construction.
        BindingContext = tools.FileSystem;
    }

    /// <summary>
    /// Reads tools.FileSystem on each access rather than storing its own reference.
    /// </summary>
    private FileSystemToolViewModel ViewModel => tools.FileSystem;

    private async void RefreshButtonOnClicked(object? sender, EventArgs e)
    {
        await ToolProviderAlerts.ShowFailureAsync(await ViewModel.RefreshDirectoryAsync(), "Unable to List Directory");
    }

    private async void UpButtonOnClicked(object? sender, EventArgs e)
    {
        await ToolProviderAlerts.ShowFailureAsync(await ViewModel.NavigateUpAsync(), "Unable to List Directory");
    }

    private async void OpenButtonOnClicked(object? sender, EventArgs e)
    {
        await ToolProviderAlerts.ShowFailureAsync(await ViewModel.OpenSelectedEntryAsync(), "Unable to Open Directory");
    }

    private async void EntryOnTapped(object? sender, TappedEventArgs e)
    {
        if (sender is BindableObject { BindingContext: FileSystemEntryViewModel entry })
        {
            // A tap browses the entry right away, rather than only selecting it. A failure raises
            // the open-directory alert.
            await ToolProviderAlerts.ShowFailureAsync(await ViewModel.BrowseEntryAsync(entry), "Unable to Open Directory");
        }
    }

    private async void DownloadButtonOnClicked(object? sender, EventArgs e)
    {
        await ToolProviderAlerts.ShowFailureAsync(await ViewModel.DownloadSelectedFileAsync(), "Unable to Download File");
    }

    private async void SaveSnapshotButtonOnClicked(object? sender, EventArgs e)
    {
        // With no selected app, an empty session id is passed on. The view model's result then
        // decides whether an alert shows.
        var result = await ViewModel.SaveArtifactSnapshotAsync(tools.SelectedApp?.SessionId ?? string.Empty, ViewModel.SelectedEntry);
        await ToolProviderAlerts.ShowFailureAsync(result, "Unable to Save Snapshot");
    }

    private void ShowPushSheetButtonOnClicked(object? sender, EventArgs e)
    {
        // Showing the push sheet is purely a view model state change, so no result or alert is
        // involved.
        ViewModel.ShowPushSheet();
    }

    private void HidePushSheetButtonOnClicked(object? sender, EventArgs e)
    {
        ViewModel.HidePushSheet();
    }

    private async void PickPushFileButtonOnClicked(object? sender, EventArgs e)
    {
        await ToolProviderAlerts.ShowFailureAsync(await ViewModel.PickPushFileAsync(), "Unable to Choose File");
    }

    private async void PushButtonOnClicked(object? sender, EventArgs e)
    {
        await ToolProviderAlerts.ShowFailureAsync(await ViewModel.PushFileAsync(), "Unable to Push File");
    }
}
