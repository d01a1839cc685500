namespace Melreto.Studio.ViewModels;

/// <summary>
/// Represents a single key-value detail row rendered under an inspected stack entry.
/// </summary>
internal sealed class NavigationStateDetailRowViewModel
{
    /// <summary>
    /// Gets the field name to display.
    /// </summary>
    public required string Key { get; init; }

    /// <summary>
    /// Gets the field value to display.
    /// </summary>
    public required string Value { get; init; }
}
