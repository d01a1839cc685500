/*
 * Builds MAUI resource dictionaries from a theme. Apply writes each theme color under its own key,
 * converted through ToMauiColor, and then adds fixed font, spacing, radius and transition values,
 * so every dictionary carries the same design primitives whatever the theme. Create is Apply run
 * on a fresh dictionary. GetMauiColor looks up one color by key on any IColorSet through the
 * private Values helper. That helper uses the theme's own map for an ITheme and otherwise reads
 * the IColorSet properties by reflection.
 */
namespace Melreto.Studio.Theming;

using Microsoft.Maui.Controls;
using System.Reflection;

internal static class StudioThemeResources
{
  public static ResourceDictionary Create(ITheme theme)
  {
    var resources = new ResourceDictionary();
    Apply(resources, theme);
    return resources;
  }

  public static void Apply(ResourceDictionary resources, ITheme theme)
  {
    ArgumentNullException.ThrowIfNull(resources);
    ArgumentNullException.ThrowIfNull(theme);

    foreach (var pair in theme.Values)
    {
      // Indexer assignment overwrites an existing key, so applying a second theme to the same
      // dictionary replaces its colors in place.
      resources[pair.Key] = pair.Value.ToMauiColor();
    }

    // Primitives are written after the colors, so a theme color stored under one of these keys
    // would be overwritten.
    ApplyDesignSystemPrimitives(resources);
  }

  public static Microsoft.Maui.Graphics.Color GetMauiColor(this IColorSet colors, string key)
  {
    ArgumentNullException.ThrowIfNull(colors);
    ArgumentException.ThrowIfNullOrWhiteSpace(key);

    if (!colors.Values().TryGetValue(key, out var color))
    {
      // A missing key is an error here rather than a fallback color.
      throw new KeyNotFoundException($"Theme color '{key}' was not found.");
    }

    return color.ToMauiColor();
  }

  private static void ApplyDesignSystemPrimitives(ResourceDictionary resources)
  {
    resources["FontSans"] = "Outfit";
    resources["FontSerifItalic"] = "SourceSerif4Italic";
    resources["FontMono"] = "JetBrainsMono";
    resources["FontIcon"] = "PhosphorLight";
    resources["SpaceXs"] = 4d;
    resources["SpaceSm"] = 8d;
    resources["SpaceMd"] = 16d;
    resources["SpaceLg"] = 24d;
    resources["SpaceXl"] = 32d;
    resources["Space2Xl"] = 48d;
    resources["Space3Xl"] = 64d;
    resources["Space4Xl"] = 96d;
    resources["RadiusSm"] = 6d;
    resources["RadiusMd"] = 12d;
    resources["RadiusLg"] = 16d;
    resources["RadiusXl"] = 24d;
    resources["RadiusFull"] = 9999d;
    // Durations are stored as unsigned integers, unlike the double sizes above, so consumers must
    // read them as uint.
    resources["TransitionFastMilliseconds"] = 150u;
    resources["TransitionBaseMilliseconds"] = 250u;
    resources["TransitionSlowMilliseconds"] = 400u;
  }

  private static IReadOnlyDictionary<string, Theming.Color> Values(this IColorSet colors)
  {
    // For a plain IColorSet the map is rebuilt on every call, keyed by property name with ordinal
    // comparison. Only public instance properties declared on IColorSet itself are read, and a
    // property that returns null throws instead of being skipped.
    return colors is ITheme theme
      ? theme.Values
      : typeof(IColorSet)
          .GetProperties(BindingFlags.Instance | BindingFlags.Public)
          .ToDictionary(
            property => property.Name,
            property => (Theming.Color?)property.GetValue(colors)
              ?? throw new InvalidOperationException($"Theme color '{property.Name}' returned null."),
            StringComparer.Ordinal);
  }
}
