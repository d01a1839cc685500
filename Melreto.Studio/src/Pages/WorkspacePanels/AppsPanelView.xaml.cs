/*
 * Connects the apps panel's buttons and taps to the workspace view model's Apps object. Per-item
 * handlers take the config, team or app from the sender's BindingContext. They pass the work to
 * Apps and turn the returned result into an alert, a toast, navigation, or nothing. Config actions
 * first assign SelectedConfig, because the remove and export calls take no argument. Picker
 * cancellations come back as failures with fixed messages, which are matched by exact text and
 * stay silent. A version counter stops an older clipboard toast from hiding a newer one.
 */
namespace Melreto.Studio.Pages.WorkspacePanels;

using Melreto.Host;
using Melreto.Studio.Mvvm;
using Melreto.Studio.Navigation;
using Melreto.Studio.ViewModels;
using System;

internal sealed partial class AppsPanelView : PanelViewBase
{
    /// <summary>
    /// Width handed to ApplySidebarCollapseState for the expanded layout.
    /// </summary>
    private const double ExpandedAppsSidebarWidth = 340;
    private bool isAppsSidebarCollapsed;
    /// <summary>
    /// Incremented by each toast start, so a finishing toast can tell whether a newer one has
    /// replaced it.
    /// </summary>
    private int promptClipboardToastVersion;

    /// <summary>
    /// The public constructor uses the parameterless BindViewModel overload; the internal one
    /// supplies the workspace view model explicitly.
    /// </summary>
    public AppsPanelView()
        : this(bindViewModel: true, workspaceViewModel: null)
    {
    }

    internal AppsPanelView(WorkspaceViewModel workspaceViewModel)
        : this(bindViewModel: false, workspaceViewModel: workspaceViewModel)
    {
    }

    private AppsPanelView(bool bindViewModel, WorkspaceViewModel? workspaceViewModel)
    {
        // Runs before binding so the XAML-defined elements exist when the view model is attached.
        InitializeComponent();

        if (bindViewModel)
        {
            this.BindViewModel();
        }
        else
        {
            // The explicit path rejects null instead of falling back to the parameterless binding.
            this.BindViewModel(workspaceViewModel ?? throw new ArgumentNullException(nameof(workspaceViewModel)));
        }
    }

    private void AppsSidebarCollapseButtonOnClicked(object sender, EventArgs e)
    {
        SetAppsSidebarCollapsed(isCollapsed: true);
    }

    private void AppsSidebarExpandButtonOnClicked(object sender, EventArgs e)
    {
        SetAppsSidebarCollapsed(isCollapsed: false);
    }

    /// <summary>
    /// Both the collapse and expand buttons route here; the flag is stored, then applied to the
    /// root grid and both sidebar variants.
    /// </summary>
    private void SetAppsSidebarCollapsed(bool isCollapsed)
    {
        this.isAppsSidebarCollapsed = isCollapsed;
        ApplySidebarCollapseState(
            appsPanelRootGrid,
            appsExpandedSidebar,
            appsCollapsedSidebar,
            ExpandedAppsSidebarWidth,
            this.isAppsSidebarCollapsed);
    }

    private void NewAppButtonOnClicked(object sender, EventArgs e)
    {
        ViewModel.Apps.BeginCreateAppDraft();
    }

    private void ClearAppSearchButtonOnClicked(object sender, EventArgs e)
    {
        ViewModel.Apps.ClearAppSearch();
    }

    private void TeamSelectorButtonOnTapped(object sender, TappedEventArgs e)
    {
        ViewModel.Apps.ShowTeamSelectorDialog();
    }

    private void TeamSelectorTeamOnTapped(object sender, TappedEventArgs e)
    {
        // Taps from elements whose BindingContext is not a team are ignored.
        if (sender is not BindableObject bindableObject ||
            bindableObject.BindingContext is not SharedSessionTeamViewModel team)
        {
            return;
        }

        ViewModel.Apps.SelectSharedTeam(team);
    }

    private void TeamSelectorRefreshButtonOnClicked(object sender, EventArgs e)
    {
        ViewModel.Apps.RefreshSharedTeams();
    }

    private void TeamSelectorCloseButtonOnClicked(object sender, EventArgs e)
    {
        ViewModel.Apps.HideTeamSelectorDialog();
    }

    private void TeamSelectorDoneButtonOnClicked(object sender, EventArgs e)
    {
        // Done and Close behave the same: the team was already passed to SelectSharedTeam when its
        // row was tapped.
        ViewModel.Apps.HideTeamSelectorDialog();
    }

    private async void IssuePairingButtonOnClicked(object sender, EventArgs e)
    {
        OperationResult result = ViewModel.Apps.IssuePairingConfig();
        // An alert appears on both success and failure; only the title depends on the outcome.
        await DisplayAlertAsync(
            result.IsSuccess ? "Pairing Config" : "Unable to Issue Config",
            result.Message,
            "OK");
    }

    private async void RemoveAppButtonOnClicked(object sender, EventArgs e)
    {
        var result = ViewModel.Apps.RemoveSelectedApp();
        // Only failures are reported; a successful removal shows nothing here.
        if (!result.IsSuccess)
        {
            await DisplayAlertAsync("Unable to Remove App", result.Message, "OK");
        }
    }

    private void RefreshConfigsButtonOnClicked(object sender, EventArgs e)
    {
        ViewModel.Apps.RefreshConfigs();
    }

    private async void SyncTeamAppsButtonOnClicked(object sender, EventArgs e)
    {
        var result = await ViewModel.Apps.SyncTeamAppsAsync();
        if (!result.IsSuccess)
        {
            await DisplayAlertAsync("Unable to Sync Team Apps", result.Message, "OK");
        }
    }

    private void ConfigCardOnTapped(object sender, TappedEventArgs e)
    {
        if (sender is not BindableObject bindableObject ||
            bindableObject.BindingContext is not ConfigItemViewModel config)
        {
            return;
        }

        // Tapping a card only changes the selection.
        ViewModel.Apps.SelectedConfig = config;
    }

    private async void ExportConfigButtonOnClicked(object sender, EventArgs e)
    {
        if (sender is not BindableObject bindableObject ||
            bindableObject.BindingContext is not ConfigItemViewModel config)
        {
            return;
        }

        // ExportSelectedConfigAsync takes no argument, so the clicked config must be selected
        // first or a different one would be exported.
        ViewModel.Apps.SelectedConfig = config;
        var result = await ViewModel.Apps.ExportSelectedConfigAsync();
        if (!result.IsSuccess)
        {
            // Cancellation comes back as a failure with this exact message, compared ordinally; if
            // the view model's wording changes, cancelling would raise an error alert.
            if (!string.Equals(result.Message, "Config export was cancelled.", StringComparison.Ordinal))
            {
                await DisplayAlertAsync("Unable to Export Config", result.Message, "OK");
            }

            return;
        }

        // The containing folder is opened for the exported file, e.g. C:\exports\app.json gives
        // C:\exports. A null path, or a bare file name that yields an empty string, skips opening.
        var exportDirectory = result.ExportFilePath is null
            ? null
            : System.IO.Path.GetDirectoryName(result.ExportFilePath);
        if (!string.IsNullOrWhiteSpace(exportDirectory))
        {
            await StudioPickerService.OpenPathAsync(exportDirectory);
        }

        await DisplayAlertAsync("Config Exported", result.Message, "OK");
    }

    private async void CopyConfigButtonOnClicked(object sender, EventArgs e)
    {
        if (sender is not BindableObject bindableObject ||
            bindableObject.BindingContext is not ConfigItemViewModel config)
        {
            return;
        }

        // The config is passed directly to the copy call, but the selection is still updated,
        // matching the other config actions.
        ViewModel.Apps.SelectedConfig = config;
        var result = await ViewModel.Apps.CopyConfigJsonAsync(config);
        if (!result.IsSuccess)
        {
            await DisplayAlertAsync("Unable to Copy JSON", result.Message, "OK");
        }
    }

    private async void ImportConfigButtonOnClicked(object sender, EventArgs e)
    {
        var result = await ViewModel.Apps.ImportConfigAsync();
        if (!result.IsSuccess)
        {
            // A dismissed file picker returns this message and is treated as a silent cancel.
            if (!string.Equals(result.Message, "No file selected.", StringComparison.Ordinal))
            {
                await DisplayAlertAsync("Unable to Import App Config", result.Message, "OK");
            }

            return;
        }

        // Navigation to the imported app happens only while the panel is active and an id came
        // back; the success alert shows either way.
        if (IsPanelActive && !string.IsNullOrWhiteSpace(result.ImportedAppId))
        {
            await NavigateAsync(NavigationRoute.Apps, new[] { new RouteArgument("appId", result.ImportedAppId) });
        }

        await DisplayAlertAsync("App Config Imported", result.Message, "OK");
    }

    private async void CopyAgentSetupPromptButtonOnClicked(object sender, EventArgs e)
    {
        var result = await ViewModel.Apps.CopyAgentSetupPromptAsync();
        if (!result.IsSuccess)
        {
            await DisplayAlertAsync("Unable to Copy Prompt", result.Message, "OK");
            return;
        }

        // Success shows a short non-modal toast with the view model's message instead of an alert.
        await ShowPromptClipboardToastAsync(result.Message);
    }

    private async Task ShowPromptClipboardToastAsync(string message)
    {
        // Remembers which toast this call owns before any await.
        var version = ++this.promptClipboardToastVersion;

        this.promptClipboardToastLabel.Text = message;
        this.promptClipboardToast.IsVisible = true;
        this.promptClipboardToast.InputTransparent = true;
        // Stops a fade already running under the same name so the restarted toast begins from
        // opacity 0.
        this.promptClipboardToast.AbortAnimation("PromptClipboardToastFade");
        this.promptClipboardToast.Opacity = 0;

        var animation = new Animation();
        // Over the 900 ms run the toast fades in during 0–0.12 (about 108 ms), holds during
        // 0.12–0.76 (about 576 ms), and fades out during 0.76–1 (about 216 ms).
        animation.WithConcurrent((progress) => this.promptClipboardToast.Opacity = progress, 0, 1, Easing.CubicOut, 0, 0.12);
        animation.WithConcurrent((progress) => this.promptClipboardToast.Opacity = progress, 1, 1, Easing.Linear, 0.12, 0.76);
        animation.WithConcurrent((progress) => this.promptClipboardToast.Opacity = progress, 1, 0, Easing.CubicIn, 0.76, 1);

        var completedTcs = new TaskCompletionSource();
        // Ticks every 16 ms for 900 ms; the finished callback completes the task so the method can
        // await the whole animation.
        animation.Commit(this.promptClipboardToast, "PromptClipboardToastFade", 16, 900, Easing.Linear, (_, _) =>
        {
            completedTcs.TrySetResult();
        });

        await completedTcs.Task;

        // If another toast started meanwhile, it now owns the element, and hiding here would cut
        // it short.
        if (this.promptClipboardToastVersion != version)
        {
            return;
        }

        // Returns the toast to its hidden resting state.
        this.promptClipboardToast.IsVisible = false;
        this.promptClipboardToast.Opacity = 0;
        this.promptClipboardToast.InputTransparent = true;
    }

    private async void RemoveConfigButtonOnClicked(object sender, EventArgs e)
    {
        if (sender is not BindableObject bindableObject ||
            bindableObject.BindingContext is not ConfigItemViewModel config)
        {
            return;
        }

        // RemoveSelectedConfig works on the selection, so the clicked config is selected first.
        ViewModel.Apps.SelectedConfig = config;
        var result = ViewModel.Apps.RemoveSelectedConfig();
        if (!result.IsSuccess)
        {
            await DisplayAlertAsync("Unable to Remove Config", result.Message, "OK");
        }
    }

    private async void PickCodebaseFolderButtonOnClicked(object sender, EventArgs e)
    {
        var result = await ViewModel.Apps.PickCodebaseFolderAsync();
        // A cancelled folder picker returns this message and shows no alert.
        if (!result.IsSuccess && !string.Equals(result.Message, "No folder selected.", StringComparison.Ordinal))
        {
            await DisplayAlertAsync("Unable to Pick Folder", result.Message, "OK");
        }
    }

    private async void PickAppIconImageButtonOnClicked(object sender, EventArgs e)
    {
        var result = await ViewModel.Apps.PickIconImageAsync();
        // A cancelled image picker returns this message and shows no alert.
        if (!result.IsSuccess && !string.Equals(result.Message, "No image selected.", StringComparison.Ordinal))
        {
            await DisplayAlertAsync("Unable to Pick Image", result.Message, "OK");
        }
    }

    private async void AppCardOnTapped(object sender, TappedEventArgs e)
    {
        // While the panel is inactive, taps change neither the selection nor the route.
        if (!IsPanelActive)
        {
            return;
        }

        if (sender is not BindableObject bindableObject ||
            bindableObject.BindingContext is not AppViewModel app)
        {
            return;
        }

        // The selection is set before navigating to the Apps route with the app's id as the appId
        // argument.
        ViewModel.Apps.SelectedApp = app;
        await NavigateAsync(NavigationRoute.Apps, new[] { new RouteArgument("appId", app.AppId) });
    }
}
