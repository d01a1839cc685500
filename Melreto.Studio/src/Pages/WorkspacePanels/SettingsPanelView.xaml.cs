/*
 * Settings panel that binds a workspace view model and forwards its button clicks and entry
 * completions to the view model's settings object, which does the tool detection, validation and
 * update checks. The panel itself only adds the alerts shown when opening a folder, checking for
 * updates or opening the install details sheet fails. Each time the panel appears, it refreshes
 * updater state and native tool status.
 */
using Melreto.Infrastructure.IOC;
using Melreto.Studio.Mvvm;
using Melreto.Studio.Navigation;
using Melreto.Studio.ViewModels;

namespace Melreto.Studio.Pages.WorkspacePanels
{
    internal sealed partial class SettingsPanelView : PanelViewBase
    {
        /// <summary>
        /// Used when no view model is supplied, so the panel binds itself through the parameterless
        /// BindViewModel overload.
        /// </summary>
        public SettingsPanelView()
            : this(bindViewModel: true, workspaceViewModel: null)
        {
        }

        /// <summary>
        /// Binds the given workspace view model instead; passing null throws ArgumentNullException
        /// from the shared constructor.
        /// </summary>
        internal SettingsPanelView(WorkspaceViewModel workspaceViewModel)
            : this(bindViewModel: false, workspaceViewModel: workspaceViewModel)
        {
        }

        private SettingsPanelView(
            bool bindViewModel,
            WorkspaceViewModel? workspaceViewModel)
        {
            // Controls are created here, before the view model is bound below.
            InitializeComponent();

            if (bindViewModel)
            {
                this.BindViewModel();
            }
            else
            {
                if (workspaceViewModel is null)
                {
                    throw new ArgumentNullException(nameof(workspaceViewModel));
                }

                this.BindViewModel(workspaceViewModel);
            }
        }

        /// <summary>
        /// Runs on every appearance, so the status shown is re-read each time the panel is opened.
        /// </summary>
        public override void Appearing()
        {
            base.Appearing();
            ViewModel.Settings.RefreshUpdaterState();
            // force: true asks for a fresh status check on each appearance.
            ViewModel.Settings.RefreshNativeToolStatusAsync(force: true);
        }

        private async void AutoDetectAdbButtonOnClicked(object? sender, EventArgs e)
        {
            await ViewModel.Settings.AutoDetectAdbAsync();
        }

        private async void ValidateAdbButtonOnClicked(object? sender, EventArgs e)
        {
            await ViewModel.Settings.ValidateAdbAsync();
        }

        /// <summary>
        /// Pressing Enter in the ADB path field runs the same validation as the Validate button;
        /// the Xcode path field does likewise below.
        /// </summary>
        private async void AdbPathEntryOnCompleted(object? sender, EventArgs e)
        {
            await ViewModel.Settings.ValidateAdbAsync();
        }

        private async void AutoDetectXcodeButtonOnClicked(object? sender, EventArgs e)
        {
            await ViewModel.Settings.AutoDetectXcodeAsync();
        }

        private async void ValidateXcodeButtonOnClicked(object? sender, EventArgs e)
        {
            await ViewModel.Settings.ValidateXcodeAsync();
        }

        private async void XcodePathEntryOnCompleted(object? sender, EventArgs e)
        {
            await ViewModel.Settings.ValidateXcodeAsync();
        }

        private async void OpenWorkingDirectoryButtonOnClicked(object? sender, EventArgs e)
        {
            var workingDirectoryPath = ViewModel.Settings.WorkingDirectoryPath;
            // An empty or whitespace-only path returns silently, with no alert.
            if (string.IsNullOrWhiteSpace(workingDirectoryPath))
            {
                return;
            }

            var opened = await StudioPickerService.OpenPathAsync(workingDirectoryPath);
            if (!opened)
            {
                await DisplayAlertAsync(
                    "Unable to Open Working Directory",
                    $"Could not open '{workingDirectoryPath}'.",
                    "OK");
            }
        }

        private async void CheckForUpdatesButtonOnClicked(object? sender, EventArgs e)
        {
            // The update check returns a result object; only a failed result shows its message to
            // the user.
            var result = ViewModel.Settings.CheckForUpdates();
            if (!result.IsSuccess)
            {
                await DisplayAlertAsync("Unable to Check for Updates", result.Message, "OK");
            }
        }

        private async void ViewMcpLogsButtonOnClicked(object? sender, EventArgs e)
        {
            await NavigateAsync(NavigationRoute.McpAuditLogDialog);
        }

        private async void ViewInstallDetailsButtonOnClicked(object? sender, EventArgs e)
        {
            try
            {
                // Unlike the MCP log handler, this one calls the resolved navigation service
                // itself, passing the handler's name as context.
                var navigationService = Resolver.Resolve<INavigationService>();
                var opened = await navigationService.Navigate(
                    NavigationRoute.AppInstallInfoDialog,
                    requestSource: NavigationRequestSource.InApp,
                    context: nameof(ViewInstallDetailsButtonOnClicked));
                // A false return and a thrown exception both end in the same alert title; for an
                // exception, its message is shown.
                if (!opened)
                {
                    await DisplayAlertAsync(
                        "Unable to Open Install Details",
                        "The install details sheet could not be opened.",
                        "OK");
                }
            }
            catch (Exception ex)
            {
                await DisplayAlertAsync(
                    "Unable to Open Install Details",
                    ex.Message,
                    "OK");
            }
        }
    }
}
