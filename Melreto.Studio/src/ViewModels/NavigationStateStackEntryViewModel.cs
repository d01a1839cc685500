namespace Melreto.Studio.ViewModels;

/// <summary>
/// Represents one inspected page entry inside an explicit navigation stack snapshot.
/// </summary>
internal sealed class NavigationStateStackEntryViewModel
{
    /// <summary>
    /// Gets the owning stack name.
    /// </summary>
    public required string StackName { get; init; }

    /// <summary>
    /// Gets the zero-based index within the stack.
    /// </summary>
    public int Index { get; init; }

    /// <summary>
    /// Gets the primary row label.
    /// </summary>
    public required string Title { get; init; }

    /// <summary>
    /// Gets the compact metadata summary shown alongside the row.
    /// </summary>
    public required string DetailSummary { get; init; }

    /// <summary>
    /// Gets a value indicating whether the row matches the stack's current page.
    /// </summary>
    public bool IsCurrent { get; init; }

    /// <summary>
    /// Gets the zero-based index marker label.
    /// </summary>
    public string IndexDisplay => $"#{Index}";

    /// <summary>
    /// Gets the visible current-entry marker.
    /// </summary>
    public string CurrentDisplay => IsCurrent ? "Current" : string.Empty;
}
