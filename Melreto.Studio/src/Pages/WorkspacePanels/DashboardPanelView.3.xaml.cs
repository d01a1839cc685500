/*
 * Handles the dashboard panel's UI events and passes their results to the workspace view model's
 * dashboard and session registry. Each click and node handler first resolves the workspace from
 * PageContext and returns quietly when there is none. The session handlers show a prompt, alert,
 * action sheet or file picker, check for blank or "Cancel" answers, and then apply changes, mostly
 * inside Dispatcher.DispatchAsync. The visual tree handlers await the matching workspace method
 * and do nothing else.
 */
using Melreto.Studio.ViewModels;
using Melreto.Studio.Services;
using Melreto.Studio.Services.Sessions;
using Melreto.Studio.Services.VisualTree;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;

namespace Melreto.Studio.Pages.WorkspacePanels;

internal sealed partial class DashboardPanelView : PanelViewBase
{
    protected override void OnShowing()
    {
        // The refresh is started and not awaited, so showing the panel does not wait for cloud
        // sessions to load. When PageContext is null, the whole chain evaluates to null and
        // nothing runs.
        _ = PageContext?.WorkspaceViewModel.Dashboard.RefreshCloudSessionsCommand.ExecuteAsync(null);
    }

    private async void OnRenameSelectedSessionClicked(object? sender, EventArgs e)
    {
        if (PageContext?.WorkspaceViewModel is not { } workspace)
        {
            return;
        }

        var dashboard = workspace.Dashboard;
        var selected = dashboard.SelectedSession;
        // Only a selected session with a persisted summary and a non-blank PersistedId can be
        // renamed, so a missing or unsaved selection returns before any prompt appears.
        if (selected?.HasPersistedSummary != true || string.IsNullOrWhiteSpace(selected.PersistedId))
        {
            return;
        }

        // The prompt is prefilled with the current title. Cancelling yields null, which the blank
        // check below treats the same as an empty entry.
        var result = await DisplayPromptAsync(
            "Rename session",
            "Enter a new title for this session.",
            accept: "Rename",
            cancel: "Cancel",
            initialValue: dashboard.SelectedSessionTitle);
        if (string.IsNullOrWhiteSpace(result))
        {
            return;
        }

        // The registry gets the text exactly as typed, while the dashboard title gets the trimmed
        // form. For example, "  Demo " reaches the registry unchanged and the title becomes
        // "Demo".
        await Dispatcher.DispatchAsync(() =>
        {
            workspace.SessionsRegistry.RenamePersistedSession(selected.PersistedId, result);
            dashboard.SelectedSessionTitle = result.Trim();
            return Task.CompletedTask;
        });
    }

    private async void OnDeleteSelectedSessionClicked(object? sender, EventArgs e)
    {
        if (PageContext?.WorkspaceViewModel is not { } workspace)
        {
            return;
        }

        var dashboard = workspace.Dashboard;
        var selected = dashboard.SelectedSession;
        // This uses the same guard as rename, so only persisted sessions reach the delete
        // confirmation.
        if (selected?.HasPersistedSummary != true || string.IsNullOrWhiteSpace(selected.PersistedId))
        {
            return;
        }

        var confirmed = await DisplayAlertAsync(
            "Delete session",
            $"Delete the session \"{selected.Title}\"? This cannot be undone.",
            accept: "Delete",
            cancel: "Cancel");
        if (!confirmed)
        {
            return;
        }

        await Dispatcher.DispatchAsync(() =>
        {
            workspace.SessionsRegistry.DeletePersistedSession(selected.PersistedId);
            // Clearing the selection after deletion keeps the dashboard from still pointing at the
            // removed session.
            dashboard.SelectedSession = null;
            return Task.CompletedTask;
        });
    }

    private async void OnChooseLogSourceClicked(object? sender, EventArgs e)
    {
        if (PageContext?.WorkspaceViewModel is not { } workspace)
        {
            return;
        }

        var dashboard = workspace.Dashboard;
        // The action sheet returns the text of the tapped button, the cancel text, or null when
        // dismissed, so both cases are checked below.
        var choice = await DisplayActionSheetAsync(
            "Import log source",
            "Cancel",
            destruction: null,
            dashboard.SharedLogSourceOptions.ToArray());
        if (string.IsNullOrWhiteSpace(choice) || string.Equals(choice, "Cancel", StringComparison.Ordinal))
        {
            return;
        }

        // Only the label is recorded here, and no import is started by this handler.
        dashboard.SelectedSharedLogSourceLabel = choice;
    }

    private async void OnChooseCloudSessionClicked(object? sender, EventArgs e)
    {
        if (PageContext?.WorkspaceViewModel is not { } workspace)
        {
            return;
        }

        var dashboard = workspace.Dashboard;
        var choice = await DisplayActionSheetAsync(
            "Open cloud session",
            "Cancel",
            destruction: null,
            dashboard.SharedSessionOptions.ToArray());
        if (string.IsNullOrWhiteSpace(choice) || string.Equals(choice, "Cancel", StringComparison.Ordinal))
        {
            return;
        }

        dashboard.SelectedSharedSessionLabel = choice;
        // Only desktop navigation opens the chosen session at once, without awaiting it. Other
        // navigations just keep the selected label.
        if (workspace.WorkspacePanelNavigation is DesktopWorkspacePanelNavigation)
        {
            _ = dashboard.OpenSharedSessionCommand.ExecuteAsync(null);
        }
    }

    private async void OnChooseSessionImageClicked(object? sender, EventArgs e)
    {
        if (PageContext?.WorkspaceViewModel is not { } workspace)
        {
            return;
        }

        var selected = workspace.Dashboard.SelectedSession;
        if (selected is null)
        {
            return;
        }

        // "Choose image" is always offered, and "Clear image" is added only when the session
        // already has an image. A session without an image gets the single entry ["Choose image"].
        string[] actions = ["Choose image", ..(selected.HasSessionImage ? ["Clear image"] : Array.Empty<string>())];
        var choice = await DisplayActionSheetAsync("Session image", "Cancel", destruction: null, actions);
        if (string.IsNullOrWhiteSpace(choice) || string.Equals(choice, "Cancel", StringComparison.Ordinal))
        {
            return;
        }

        if (string.Equals(choice, "Clear image", StringComparison.Ordinal))
        {
            // The dashboard path is cleared directly, while the session's image summary is cleared
            // through the dispatcher.
            workspace.Dashboard.SelectedSessionImagePath = null;
            await Dispatcher.DispatchAsync(() =>
            {
                selected.SessionImageSummary = null;
                return Task.CompletedTask;
            });
            return;
        }

        // PickAsync returns null when the user closes the picker without choosing, and that case
        // is handled just below.
        var file = await FilePicker.Default.PickAsync(new PickOptions
        {
            PickerTitle = "Choose session image",
        });
        if (file is null)
        {
            return;
        }

        await Dispatcher.DispatchAsync(() =>
        {
            // Only the dashboard path is set here. The session's image summary is not touched in
            // this handler.
            workspace.Dashboard.SelectedSessionImagePath = file.FullPath;
            return Task.CompletedTask;
        });
    }

    protected override void OnHiding()
    {
    }

    private async void OnRefreshVisualTreeClicked(object? sender, EventArgs e)
    {
        if (PageContext?.WorkspaceViewModel is not { } workspace)
        {
            return;
        }

        await workspace.RefreshSelectedSessionVisualTreeAsync();
    }

    private async void OnCaptureScreenshotClicked(object? sender, EventArgs e)
    {
        if (PageContext?.WorkspaceViewModel is not { } workspace)
        {
            return;
        }

        await workspace.CaptureSelectedVisualTreeScreenshotAsync();
    }

    private async void OnVisualTreeNodeHovered(object? sender, VisualTreeNodeHoverEventArgs e)
    {
        if (PageContext?.WorkspaceViewModel is not { } workspace)
        {
            return;
        }

        // The hovered node from the event args is handed on unchanged.
        await workspace.HoverVisualTreeNodeAsync(e.Node);
    }

    private async void OnVisualTreeNodeSelected(object? sender, VisualTreeNodeHoverEventArgs e)
    {
        if (PageContext?.WorkspaceViewModel is not { } workspace)
        {
            return;
        }

        // Selection reuses VisualTreeNodeHoverEventArgs and passes e.Node on the same way hover
        // does.
        await workspace.SelectVisualTreeNodeAsync(e.Node);
    }

    private async void OnChooseVisualTreeRootScopeClicked(object? sender, EventArgs e)
    {
        if (PageContext?.WorkspaceViewModel is not { } workspace)
        {
            return;
        }

        await workspace.ChooseVisualTreeRootScopeAsync();
    }

    private async void OnUseFullScreenRootScopeClicked(object? sender, EventArgs e)
    {
        if (PageContext?.WorkspaceViewModel is not { } workspace)
        {
            return;
        }

        await workspace.UseFullScreenVisualTreeRootScopeAsync();
    }
}
