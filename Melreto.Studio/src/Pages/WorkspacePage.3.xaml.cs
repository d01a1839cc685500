using Melreto.Studio.Models;
using Melreto.Studio.Models.Scaffolding;
using Melreto.Studio.Models.Workspaces;
using Melreto.Studio.ViewModels;

namespace Melreto.Studio.Pages;

/// <summary>
/// Code-behind for <see cref="WorkspacePage"/>. The page is laid out in XAML and bound to a <see cref="WorkspaceViewModel"/>.
/// </summary>
internal sealed partial class WorkspacePage : ContentPage
{
    /// <summary>
    /// Initializes a new instance of the <see cref="WorkspacePage"/> class. Hosts the workspace shell with the apps, settings and sign-in chrome bound to a <see cref="WorkspaceViewModel"/>.
    /// </summary>
    public WorkspacePage()
    {
        InitializeComponent();
    }

    /// <inheritdoc />
    protected override async void OnAppearing()
    {
        base.OnAppearing();

        // Only a WorkspaceViewModel context is refreshed; with any other or a null BindingContext
        // the page appears without a refresh.
        if (BindingContext is WorkspaceViewModel viewModel)
        {
            try
            {
                // This runs on every appearance, not just the first, so returning to the page
                // re-reads the context; exceptions are swallowed because an async void handler
                // would otherwise crash the app.
                await viewModel.RefreshContextAsync();
            }
            catch (System.Exception)
            {
                // best-effort refresh — failures leave the existing chrome visible.
            }
        }
    }
}
