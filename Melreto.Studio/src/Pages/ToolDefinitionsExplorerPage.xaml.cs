/*
 * Handles the tool definitions explorer modal over a ToolsViewModel. Tapping a tree node selects
 * it, and the node's expand button toggles it. The copy button puts the selected node's text on
 * the clipboard. Blank copy text means no tool or group is selected, so the user gets an alert
 * instead. Close sends a Pop link through the routing service.
 */
using Melreto.Infrastructure.IOC;
using Melreto.Studio.Models;
using Melreto.Studio.Navigation;
using Melreto.Studio.Routing;
using Melreto.Studio.Services;
using Melreto.Studio.ViewModels;
using Microsoft.Maui.ApplicationModel.DataTransfer;

namespace Melreto.Studio.Pages;

/// <summary>
/// Modal tree of the tool definitions the selected app installed, with the selected node's JSON.
/// </summary>
internal sealed partial class ToolDefinitionsExplorerPage : ContentPage
{
    public ToolDefinitionsExplorerPage(ToolsViewModel viewModel)
    {
        InitializeComponent();
        BindingContext = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
    }

    private ToolsViewModel ViewModel => (ToolsViewModel)BindingContext;

    private void TreeNodeOnTapped(object? sender, TappedEventArgs e)
    {
        // The tapped row's own binding context supplies the node. A sender not bound to a tree
        // node does nothing.
        if (sender is BindableObject { BindingContext: ToolDefinitionTreeNodeViewModel node })
        {
            ViewModel.SelectToolDefinitionNode(node);
        }
    }

    private void ExpandButtonOnClicked(object? sender, EventArgs e)
    {
        // The expand button shares its row's binding context, so the toggle acts on that row's
        // node and not on the current selection.
        if (sender is BindableObject { BindingContext: ToolDefinitionTreeNodeViewModel node })
        {
            ViewModel.ToggleToolDefinitionNode(node);
        }
    }

    private async void CopyButtonOnClicked(object? sender, EventArgs e)
    {
        var text = ViewModel.BuildSelectedToolDefinitionClipboardText();
        // Whitespace-only text is treated as nothing selected, and the clipboard is left
        // unchanged.
        if (string.IsNullOrWhiteSpace(text))
        {
            await Resolver.Resolve<IStudioDialogsService>().AlertAsync("Unable to Copy Definition", "Select a tool or group first.");
            return;
        }

        await Clipboard.Default.SetTextAsync(text);
    }

    private async void CloseButtonOnClicked(object? sender, EventArgs e)
    {
        await Resolver.Resolve<IRoutingService>().Execute(AppLinkBuilder.Build(NavigationRoute.Pop), NavigationRequestSource.InApp);
    }
}
