using Melreto.Studio.Pages.ToolProviders;
using Melreto.Studio.ViewModels;

namespace Melreto.Studio.Features.Tools;

/// <summary>
/// The Studio's tool groups, in the order the Tools panel lists them.
/// </summary>
internal sealed class ToolProviderRepository : IToolProviderRepository
{
    private static readonly IReadOnlyList<IToolProvider> Providers =
    [
        new ToolProvider(
            "file-system",
            "File System",
            "Browse the app's folders, download and push files, and snapshot a folder into the session.",
            "\uE24A",
            [RemoteToolIds.FilesListDirectory, RemoteToolIds.FilesDownloadFile, RemoteToolIds.FilesPushFile],
            tools => new FileSystemToolProviderView(tools)),
        new ToolProvider(
            "database",
            "Database",
            "List the app's SQL databases, read their schema and run queries.",
            "\uE1DE",
            [RemoteToolIds.DataListDatabases, RemoteToolIds.DataDescribeSchema, RemoteToolIds.DataQuery],
            tools => new DatabaseToolProviderView(tools.Database)),
        new ToolProvider(
            "navigation-state",
            "Navigation State",
            "Show the app's navigation stacks and Shell.",
            "\uE4E0",
            [RemoteToolIds.MauiGetNavigationState],
            tools => new NavigationStateToolProviderView(tools.NavigationState)),
        new ToolProvider(
            "artifacts",
            "Artifacts",
            "List what the app can hand over and capture it into the session.",
            "\uE4A6",
            [RemoteToolIds.ArtifactsQuery, RemoteToolIds.ArtifactsRequest],
            tools => new ArtifactToolProviderView(tools.Artifacts)),
        new ToolProvider(
            "visual-tree",
            "Visual Tree",
            "Inspect the app's visual tree, bindable properties, binding context and commands.",
            "\uE5D4",
            [
                RemoteToolIds.UiGetVisualTree,
                RemoteToolIds.MauiGetVisualTree,
                RemoteToolIds.ReactGetComponentTree,
                RemoteToolIds.ReactGetShadowTree,
                RemoteToolIds.MauiGetElement,
                RemoteToolIds.MauiGetBindableProperty,
                RemoteToolIds.MauiSetBindableProperty,
                RemoteToolIds.MauiGetBindingContext,
                RemoteToolIds.MauiInvokeBindingContextCommand,
                RemoteToolIds.MauiInvokeElementAction,
                RemoteToolIds.UiGetScreenshot,
                RemoteToolIds.UiClearOverlays,
            ],
            tools => new VisualTreeToolProviderView(tools.VisualTree)),
    ];

    public IReadOnlyList<ToolProviderItemViewModel> GetProviders(IReadOnlySet<string> availableToolIds)
        => Providers
            .Where(provider => provider.IsAvailable(availableToolIds))
            .Select(provider => new ToolProviderItemViewModel(provider, provider.CountAvailableTools(availableToolIds)))
            .ToArray();
}
