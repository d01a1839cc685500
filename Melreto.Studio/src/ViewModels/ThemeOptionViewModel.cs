/*
 * Pairs a theme identifier with the name shown for it.
 */
namespace Melreto.Studio.ViewModels;

internal sealed class ThemeOptionViewModel
{
    public required string Identifier { get; init; }

    public required string Name { get; init; }
}
