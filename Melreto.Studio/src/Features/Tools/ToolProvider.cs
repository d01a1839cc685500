using Melreto.Studio.ViewModels;

namespace Melreto.Studio.Features.Tools;

/// <summary>
/// One tool group of the Tools panel: the remote tools it drives and the view that drives them.
/// It is offered when the app exposes at least one of its tools.
/// </summary>
internal sealed class ToolProvider(
    string providerId,
    string title,
    string description,
    string iconGlyph,
    IReadOnlyList<string> toolIds,
    Func<ToolsViewModel, View> createView) : IToolProvider
{
    public string ProviderId { get; } = providerId;

    public string Title { get; } = title;

    public string Description { get; } = description;

    public string IconGlyph { get; } = iconGlyph;

    public IReadOnlyList<string> ToolIds { get; } = toolIds;

    public bool IsAvailable(IReadOnlySet<string> availableToolIds) => CountAvailableTools(availableToolIds) > 0;

    public int CountAvailableTools(IReadOnlySet<string> availableToolIds) => ToolIds.Count(availableToolIds.Contains);

    public View CreateView(ToolsViewModel toolsViewModel) => createView(toolsViewModel);
}
