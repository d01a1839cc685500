/*
 * Converts the theme's Color into the matching MAUI, SkiaSharp and UIKit color types, passing red,
 * green, blue and alpha straight through to each constructor or factory.
 */
namespace Melreto.Studio.Theming;

using MauiColors = Microsoft.Maui.Graphics.Color;
using SkiaSharp;
using UIKitColor = UIKit.UIColor;

internal static class ThemeColorExtensions
{
  public static MauiColors ToMauiColor(this Color color)
  {
    return MauiColors.FromRgba(color.Red, color.Green, color.Blue, color.Alpha);
  }

  public static SKColor ToSkColor(this Color color)
  {
    return new SKColor(color.Red, color.Green, color.Blue, color.Alpha);
  }

  public static UIKitColor ToUiColor(this Color color)
  {
    return UIKitColor.FromRGBA(color.Red, color.Green, color.Blue, color.Alpha);
  }
}
