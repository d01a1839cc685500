/*
 * Profile panel whose buttons sign the user out or open the account portal through the view
 * model's LeadCapture. A failed portal open shows its message in an alert.
 */
using Melreto.Studio.Mvvm;
using Melreto.Studio.ViewModels;
using Microsoft.Maui.Controls;

namespace Melreto.Studio.Pages.WorkspacePanels;

internal sealed partial class ProfilePanelView : PanelViewBase
{
    public ProfilePanelView()
        : this(bindViewModel: true, workspaceViewModel: null)
    {
    }

    internal ProfilePanelView(WorkspaceViewModel workspaceViewModel)
        : this(bindViewModel: false, workspaceViewModel)
    {
    }

    /// <summary>
    /// The public constructor lets BindViewModel bind without arguments, while the internal one
    /// must pass a view model and throws ArgumentNullException on null.
    /// </summary>
    private ProfilePanelView(bool bindViewModel, WorkspaceViewModel? workspaceViewModel)
    {
        InitializeComponent();

        if (bindViewModel)
            this.BindViewModel();
        else
            this.BindViewModel(workspaceViewModel ?? throw new ArgumentNullException(nameof(workspaceViewModel)));
    }

    private async void SignOutButtonOnClicked(object? sender, EventArgs e)
    {
        await ViewModel.LeadCapture.SignOutAsync().ConfigureAwait(false);
    }

    private async void OpenAccountButtonOnClicked(object? sender, EventArgs e)
    {
        var result = await ViewModel.LeadCapture.OpenAccountPortalAsync();

        // On success nothing is shown; on failure the result's Message becomes the alert text.
        if (!result.IsSuccess)
        {
            await DisplayAlertAsync(
                "Unable to Open Account",
                result.Message,
                "OK").ConfigureAwait(false);
        }
    }
}
