/*
 * Immutable pairing of an icon's display name with its glyph string.
 */
namespace Melreto.Studio.ViewModels
{
    internal sealed class AppIconOptionViewModel
    {
        public required string Name { get; init; }

        public required string Glyph { get; init; }
    }
}
