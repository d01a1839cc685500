using Melreto.Studio.ViewModels;

namespace Melreto.Studio.Pages.ToolProviders;

/// <summary>
/// The navigation state tool group: the app's navigation stacks and Shell, with their graph.
/// </summary>
internal sealed partial class NavigationStateToolProviderView : ContentView
{
    public NavigationStateToolProviderView(NavigationStateToolViewModel viewModel)
    {
        InitializeComponent();
        BindingContext = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
    }

    private async void RefreshButtonOnClicked(object? sender, EventArgs e)
    {
        var result = await ((NavigationStateToolViewModel)BindingContext).RefreshNavigationStateAsync();
        await ToolProviderAlerts.ShowFailureAsync(result, "Unable to Read Navigation State");
    }
}
