namespace Melreto.Studio.ViewModels;

/// <summary>
/// Represents a selectable managed tool root.
/// </summary>
internal sealed class ToolRootOptionViewModel
{
    /// <summary>
    /// Gets the managed root alias.
    /// </summary>
    public required string Alias { get; init; }

    /// <summary>
    /// Gets the managed root path.
    /// </summary>
    public required string Path { get; init; }

    /// <summary>
    /// Gets the text shown in the picker.
    /// </summary>
    public string DisplayName => string.IsNullOrWhiteSpace(Path)
        ? Alias
        : $"{Alias} · {Path}";
}
