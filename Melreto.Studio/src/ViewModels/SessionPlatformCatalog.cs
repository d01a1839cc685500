/*
 * Maps free-form operating system names to one of five fixed platform options, each with a key,
 * label and glyph. Resolve classifies a name by ordered substring tests, and three helpers project
 * its result, while LabelForKey looks up a stored key directly.
 */
namespace Melreto.Studio.ViewModels;

internal static class SessionPlatformCatalog
{
    public const string AndroidKey = "android";
    public const string IosKey = "ios";
    public const string WindowsKey = "windows";
    public const string MacOsKey = "macos";
    public const string OtherKey = "other";

    /// <summary>
    /// Resolve picks entries by index, so this order (Android, iOS, Windows, macOS, Other) must be
    /// kept.
    /// </summary>
    public static IReadOnlyList<SessionPlatformOption> All { get; } =
    [
        new(AndroidKey, "Android", "\uE008"),
        new(IosKey, "iOS", "\uE516"),
        new(WindowsKey, "Windows", "\uE32E"),
        new(MacOsKey, "macOS", "\uE32E"),
        new(OtherKey, "Other", "\uEBA4"),
    ];

    public static SessionPlatformOption Resolve(string? operatingSystemName)
    {
        if (string.IsNullOrWhiteSpace(operatingSystemName))
        {
            // Null, empty or whitespace names fall back to Other.
            return All[^1];
        }

        var normalized = operatingSystemName.Trim();

        // The first matching test wins, so a name containing both "android" and "windows" gives
        // Android.
        if (normalized.Contains(AndroidKey, StringComparison.OrdinalIgnoreCase))
        {
            return All[0];
        }

        // "iPadOS" does not contain "ios", hence the separate "ipad" test.
        if (normalized.Contains(IosKey, StringComparison.OrdinalIgnoreCase)
            || normalized.Contains("ipad", StringComparison.OrdinalIgnoreCase))
        {
            return All[1];
        }

        if (normalized.Contains(WindowsKey, StringComparison.OrdinalIgnoreCase))
        {
            return All[2];
        }

        if (normalized.Contains("mac", StringComparison.OrdinalIgnoreCase)
            || normalized.Contains("catalyst", StringComparison.OrdinalIgnoreCase)
            || normalized.Contains("os x", StringComparison.OrdinalIgnoreCase))
        {
            return All[3];
        }

        return All[4];
    }

    public static string ResolveKey(string? operatingSystemName) => Resolve(operatingSystemName).Key;

    public static string ResolveLabel(string? operatingSystemName) => Resolve(operatingSystemName).Label;

    public static string ResolveGlyph(string? operatingSystemName) => Resolve(operatingSystemName).Glyph;

    /// <summary>
    /// Unlike Resolve, this matches the whole trimmed key case-insensitively: " IOS " gives "iOS",
    /// "iphone" gives "Other".
    /// </summary>
    public static string LabelForKey(string? key)
    {
        if (string.IsNullOrWhiteSpace(key))
        {
            return "Other";
        }

        return All.FirstOrDefault(option => string.Equals(option.Key, key.Trim(), StringComparison.OrdinalIgnoreCase))?.Label
            ?? "Other";
    }
}

internal sealed record SessionPlatformOption(string Key, string Label, string Glyph);
