/*
 * Constructs the page and loads its XAML-declared layout through InitializeComponent.
 */
using Melreto.Studio.ViewModels;

namespace Melreto.Studio.Pages;

internal sealed partial class WorkspacePage : ContentPage
{
    public WorkspacePage(WorkspaceViewModel viewModel)
    {
        _ = viewModel;
        InitializeComponent();
    }
}
