/*
 * Backs a modal page that lists MCP audit entries from an McpViewModel. Tapping a row makes it the
 * selected entry. The two copy buttons ask the view model for clipboard text, either for the
 * selected entry or for the whole log, and both go through CopyAsync. Closing sends a Pop link
 * through the routing service.
 */
using Melreto.Infrastructure.IOC;
using Melreto.Studio.Models;
using Melreto.Studio.Mvvm;
using Melreto.Studio.Navigation;
using Melreto.Studio.Routing;
using Melreto.Studio.Services;
using Melreto.Studio.ViewModels;
using Microsoft.Maui.ApplicationModel.DataTransfer;

namespace Melreto.Studio.Pages;

/// <summary>
/// Modal list of the MCP requests that passed through Studio, with the selected one's details.
/// </summary>
internal sealed partial class McpAuditLogPage : ContentPage
{
    public McpAuditLogPage(McpViewModel viewModel)
    {
        InitializeComponent();
        // Null is rejected before binding, because the ViewModel property below gets the model
        // back by casting BindingContext.
        this.BindViewModel(viewModel ?? throw new ArgumentNullException(nameof(viewModel)));
    }

    private McpViewModel ViewModel => (McpViewModel)BindingContext;

    private void AuditEntryOnTapped(object? sender, TappedEventArgs e)
    {
        // Each row's tap reads the entry from that row's own binding context. A tap on anything
        // not bound to an audit entry is ignored.
        if (sender is BindableObject { BindingContext: McpAuditLogEntryViewModel entry })
        {
            ViewModel.SelectedAuditEntry = entry;
        }
    }

    private async void CopyEntryButtonOnClicked(object? sender, EventArgs e)
    {
        await CopyAsync(ViewModel.BuildSelectedAuditEntryClipboardText());
    }

    private async void CopyAllButtonOnClicked(object? sender, EventArgs e)
    {
        await CopyAsync(ViewModel.BuildAuditLogClipboardText());
    }

    private async void CloseButtonOnClicked(object? sender, EventArgs e)
    {
        await Resolver.Resolve<IRoutingService>().Execute(AppLinkBuilder.Build(NavigationRoute.Pop), NavigationRequestSource.InApp);
    }

    private static async Task CopyAsync(string text)
    {
        // Whitespace-only text counts as empty, so an empty log shows an alert and leaves the
        // clipboard as it was.
        if (string.IsNullOrWhiteSpace(text))
        {
            await Resolver.Resolve<IStudioDialogsService>().AlertAsync("Unable to Copy", "There is no MCP log to copy.");
            return;
        }

        await Clipboard.Default.SetTextAsync(text);
    }
}
