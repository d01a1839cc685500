namespace Melreto.Studio.ViewModels;

/// <summary>
/// Represents one flattened row inside the Shell navigation tree diagnostic.
/// </summary>
internal sealed class NavigationStateShellEntryViewModel
{
    /// <summary>
    /// Gets the semantic role for the row, such as root, stack, or page.
    /// </summary>
    public required string Kind { get; init; }

    /// <summary>
    /// Gets the display depth within the flattened Shell tree.
    /// </summary>
    public int Depth { get; init; }

    /// <summary>
    /// Gets the primary row label.
    /// </summary>
    public required string Title { get; init; }

    /// <summary>
    /// Gets the compact metadata summary shown alongside the row.
    /// </summary>
    public required string DetailSummary { get; init; }

    /// <summary>
    /// Gets a value indicating whether the row matches the current Shell target.
    /// </summary>
    public bool IsCurrent { get; init; }

    /// <summary>
    /// Gets the indentation width used to render the flattened Shell hierarchy.
    /// </summary>
    public double IndentWidth => Math.Max(0, Depth) * 18d;

    /// <summary>
    /// Gets the visible current-row marker.
    /// </summary>
    public string CurrentDisplay => IsCurrent ? "Current" : string.Empty;
}
