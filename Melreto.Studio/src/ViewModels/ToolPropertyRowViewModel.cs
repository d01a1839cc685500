/*
 * Immutable row of three required strings: key, value and search text.
 */
namespace Melreto.Studio.ViewModels;

internal sealed class ToolPropertyRowViewModel
{
    public required string Key { get; init; }
    
    public required string Value { get; init; }
    
    public required string SearchText { get; init; }
}
