using System.Collections.Generic;
using Melreto.Studio.ViewModels;
using Microsoft.Maui.Controls;

namespace Melreto.Studio.Features.Tools;

internal interface IToolProvider
{
    string ProviderId { get; }

    string Title { get; }
    string Description { get; }
    string IconGlyph { get; }

    // Every runtime tool id this provider exposes (used to decide availability).
    IReadOnlyList<string> ToolIds { get; }

    /// <summary>
    /// The set holds the tool ids the connected runtime offers; compare it with ToolIds.
    /// </summary>
    bool IsAvailable(IReadOnlySet<string> availableToolIds);
    /// <summary>
    /// Counts how many of ToolIds appear in the given set.
    /// </summary>
    int CountAvailableTools(IReadOnlySet<string> availableToolIds);

    /// <summary>
    /// Builds a fresh view bound to the shared tools view model.
    /// </summary>
    View CreateView(ToolsViewModel toolsViewModel);
}
