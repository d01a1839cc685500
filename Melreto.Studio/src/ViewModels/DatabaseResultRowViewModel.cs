/*
 * Holds one result row's position and its display summary text.
 */
namespace Melreto.Studio.ViewModels;

internal sealed class DatabaseResultRowViewModel
{
    public int Index { get; init; }

    public required string Summary { get; init; }
}
