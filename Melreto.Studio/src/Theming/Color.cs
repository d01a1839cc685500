namespace Melreto.Studio.Theming;

/// <summary>
/// A theme colour with 8-bit channels; ThemeColorExtensions turns it into MAUI, Skia and UIKit colours.
/// </summary>
public sealed record Color(byte Red, byte Green, byte Blue, byte Alpha = 255)
{
    /// <summary>
    /// CSS notation: "#RRGGBBAA", or "#RRGGBB" without alpha.
    /// </summary>
    public string ToHex(bool includeAlpha = true)
        => includeAlpha ? $"#{Red:X2}{Green:X2}{Blue:X2}{Alpha:X2}" : $"#{Red:X2}{Green:X2}{Blue:X2}";
}
