/*
 * Code-behind for a MAUI content view that passes taps, pointer and selection events from its XAML
 * to a VisualTreeToolViewModel held as the BindingContext. Each action tap awaits one view-model
 * operation and shows an alert through the resolved dialogs service only when the returned
 * OperationResult is not a success. A selection request from the screenshot canvas can open an
 * action sheet so the user can pick one of several candidate nodes. A detail tab tap updates the
 * view model first and then recolors the three tab borders from the view model's selection flags.
 */
using Melreto.Host;
using Melreto.Infrastructure.IOC;
using Melreto.Studio.Controls;
using Melreto.Studio.ViewModels;
using Melreto.Studio.Services;

namespace Melreto.Studio.Pages.ToolProviders;

internal sealed partial class VisualTreeToolProviderView : ContentView
{
    public VisualTreeToolProviderView(VisualTreeToolViewModel viewModel)
    {
        InitializeComponent();
        BindingContext = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        // Runs after InitializeComponent, which creates the tab border fields, and after
        // BindingContext is set, because the ViewModel getter throws without a view model.
        ApplyDetailTabState();
    }

    /// <summary>
    /// Every handler reads the view model through this getter. If the BindingContext is replaced
    /// with another type, the next event throws instead of being silently ignored.
    /// </summary>
    private VisualTreeToolViewModel ViewModel =>
        BindingContext as VisualTreeToolViewModel
        ?? throw new InvalidOperationException("VisualTreeToolProviderView binding context was not VisualTreeToolViewModel.");

    private async void RefreshTreeSurfaceOnTapped(object? sender, TappedEventArgs e)
    {
        // Each action handler follows the same pattern: await the operation, then pass its result
        // to ShowFailureAsync with a title naming the action.
        OperationResult result = await ViewModel.RefreshTreeAsync();
        await ShowFailureAsync(result, "Unable to Refresh Tree");
    }

    private async void InspectNodeSurfaceOnTapped(object? sender, TappedEventArgs e)
    {
        OperationResult result = await ViewModel.InspectSelectedNodeAsync();
        await ShowFailureAsync(result, "Unable to Inspect Node");
    }

    private async void ReadPropertySurfaceOnTapped(object? sender, TappedEventArgs e)
    {
        OperationResult result = await ViewModel.ReadSelectedBindablePropertyAsync();
        await ShowFailureAsync(result, "Unable to Read Property");
    }

    private async void SetPropertySurfaceOnTapped(object? sender, TappedEventArgs e)
    {
        OperationResult result = await ViewModel.SetSelectedBindablePropertyAsync();
        await ShowFailureAsync(result, "Unable to Set Property");
    }

    private async void ReadBindingContextSurfaceOnTapped(object? sender, TappedEventArgs e)
    {
        OperationResult result = await ViewModel.ReadBindingContextAsync();
        await ShowFailureAsync(result, "Unable to Read Binding Context");
    }

    private async void ReadCommandMetadataSurfaceOnTapped(object? sender, TappedEventArgs e)
    {
        OperationResult result = await ViewModel.ReadCommandMetadataAsync();
        await ShowFailureAsync(result, "Unable to List Commands");
    }

    private async void InvokeCommandSurfaceOnTapped(object? sender, TappedEventArgs e)
    {
        OperationResult result = await ViewModel.InvokeSelectedCommandAsync();
        await ShowFailureAsync(result, "Unable to Invoke Command");
    }

    private async void CaptureScreenshotSurfaceOnTapped(object? sender, TappedEventArgs e)
    {
        OperationResult result = await ViewModel.CaptureScreenshotAsync();
        await ShowFailureAsync(result, "Unable to Capture Screenshot");
    }

    /// <summary>
    /// The canvas supplies its candidate nodes in order. The first node wins unless the event asks
    /// for a chooser.
    /// </summary>
    private async void ScreenshotViewOnNodeSelectionRequested(object? sender, VisualTreeNodeSelectionRequestedEventArgs e)
    {
        // An empty candidate list leaves the current selection untouched.
        if (e.Nodes.Count == 0)
        {
            return;
        }

        VisualTreeNodeViewModel selectedNode = e.Nodes[0];

        if (e.ShowChooser)
        {
            // The labels start with "1.", "2." and so on, so two nodes with identical details
            // still get distinct labels, and IndexOf maps a label back to its node.
            string[] choices = [.. e.Nodes.Select(static (node, index) => CreateNodeChoiceLabel(node, index))];

            string? selection = await Resolver
                .Resolve<IStudioDialogsService>()
                .ActionSheetAsync("Choose Element", "Cancel", null, choices, CancellationToken.None);

            // Cancel, dismissing the sheet or any text that is not in choices gives -1, and then
            // nothing is selected.
            int selectedIndex = Array.IndexOf(choices, selection);

            if (selectedIndex < 0)
            {
                return;
            }

            selectedNode = e.Nodes[selectedIndex];
        }

        // The total candidate count is passed along with the chosen node.
        ViewModel.SelectNodeFromCanvas(selectedNode, e.Nodes.Count);
    }

    private void ScreenshotViewOnNodeHoverChanged(object? sender, VisualTreeNodeHoverChangedEventArgs e)
    {
        ViewModel.SetHoveredNode(e.Node);
    }

    private void NodesCollectionOnSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // A cleared selection or an item that is not a node is ignored, so SelectedNode keeps its
        // previous value.
        if (e.CurrentSelection.FirstOrDefault() is not VisualTreeNodeViewModel selectedNode)
        {
            return;
        }

        ViewModel.SelectedNode = selectedNode;
    }

    private void NodeCardPointerEntered(object? sender, PointerEventArgs e)
    {
        if (sender is BindableObject bindable
            && bindable.BindingContext is VisualTreeNodeViewModel node)
        {
            ViewModel.SetHoveredNode(node);
        }
    }

    private void NodeCardPointerExited(object? sender, PointerEventArgs e)
    {
        if (sender is BindableObject bindable
            && bindable.BindingContext is VisualTreeNodeViewModel node)
        {
            // Passes the node the pointer left when the sender's context identifies it, and null
            // otherwise.
            ViewModel.ClearHoveredNode(node);
        }
        else
        {
            ViewModel.ClearHoveredNode(null);
        }
    }

    private void BindablePropertiesCollectionOnSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Unlike the node list, clearing this selection sets SelectedBindableProperty to null.
        ViewModel.SelectedBindableProperty = e.CurrentSelection.FirstOrDefault() as VisualTreeBindablePropertyViewModel;
    }

    private void BindablePropertyCardOnTapped(object? sender, TappedEventArgs e)
    {
        // A tap on a property card sets the same property as the collection's selection handler.
        // Senders without a property view model as context are ignored.
        if (sender is not BindableObject bindable
            || bindable.BindingContext is not VisualTreeBindablePropertyViewModel propertyViewModel)
        {
            return;
        }

        ViewModel.SelectedBindableProperty = propertyViewModel;
    }

    private void CommandTargetsCollectionOnSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        ViewModel.SelectedCommandTarget = e.CurrentSelection.FirstOrDefault() as VisualTreeCommandTargetViewModel;
    }

    private void CommandTargetCardOnTapped(object? sender, TappedEventArgs e)
    {
        if (sender is not BindableObject bindable
            || bindable.BindingContext is not VisualTreeCommandTargetViewModel commandTarget)
        {
            return;
        }

        // Sets the same property as CommandTargetsCollectionOnSelectionChanged, taking the target
        // from the tapped card's context.
        ViewModel.SelectedCommandTarget = commandTarget;
    }

    private void CommandOptionCardOnTapped(object? sender, TappedEventArgs e)
    {
        if (sender is not BindableObject bindable
            || bindable.BindingContext is not VisualTreeCommandOptionViewModel option)
        {
            return;
        }

        ViewModel.SelectCommandOption(option);
    }

    private void PropertiesDetailTabOnTapped(object? sender, TappedEventArgs e)
    {
        // The view model must change first, because ApplyDetailTabState reads its selection flags.
        ViewModel.SelectPropertiesDetailTab();
        ApplyDetailTabState();
    }

    private void BindingContextDetailTabOnTapped(object? sender, TappedEventArgs e)
    {
        ViewModel.SelectBindingContextDetailTab();
        ApplyDetailTabState();
    }

    private void CommandsDetailTabOnTapped(object? sender, TappedEventArgs e)
    {
        ViewModel.SelectCommandsDetailTab();
        ApplyDetailTabState();
    }

    private async Task ShowFailureAsync(OperationResult result, string title)
    {
        // Successful results produce no dialog. A failure shows result.Message under the given
        // title.
        if (result.IsSuccess)
        {
            return;
        }

        await Resolver
            .Resolve<IStudioDialogsService>()
            .AlertAsync(title, result.Message, "OK", CancellationToken.None);
    }

    /// <summary>
    /// Example: index 0, DisplayName "Button", a blank AutomationId, NodeId "n7", depth 3 and
    /// bounds 120.4 by 43.6 give "1. Button · n7 · depth 3 · 120x44". With null bounds the size
    /// suffix is dropped.
    /// </summary>
    private static string CreateNodeChoiceLabel(VisualTreeNodeViewModel node, int index)
    {
        string identity = string.IsNullOrWhiteSpace(node.AutomationId) ? node.NodeId : node.AutomationId!;
        string boundsText = node.AbsoluteBounds is null
            ? string.Empty
            : $" · {Math.Round(node.AbsoluteBounds.Width)}x{Math.Round(node.AbsoluteBounds.Height)}";

        return $"{index + 1}. {node.DisplayName} · {identity} · depth {node.Depth}{boundsText}";
    }

    private void ApplyDetailTabState()
    {
        ApplyDetailTabState(propertiesDetailTabBorder, ViewModel.IsPropertiesDetailSelected);
        ApplyDetailTabState(bindingContextDetailTabBorder, ViewModel.IsBindingContextDetailSelected);
        ApplyDetailTabState(commandsDetailTabBorder, ViewModel.IsCommandsDetailSelected);
    }

    /// <summary>
    /// SetDynamicResource looks the colors up by resource key, so a selected tab takes
    /// SelectionBackground and SelectionBorder, and the colors follow later changes to those
    /// resources.
    /// </summary>
    private static void ApplyDetailTabState(Border border, bool isSelected)
    {
        border.SetDynamicResource(
            BackgroundColorProperty,
            isSelected ? "SelectionBackground" : "PanelBackground");
        border.SetDynamicResource(
            Border.StrokeProperty,
            isSelected ? "SelectionBorder" : "PanelBorder");
    }
}
