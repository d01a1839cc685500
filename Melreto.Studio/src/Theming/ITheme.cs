namespace Melreto.Studio.Theming;

public enum ThemeKind
{
    Light,
    Dark
}

/// <summary>
/// A named colour set; Values holds every IColorSet colour under its property name, the keys that
/// StudioThemeResources writes into the application resources.
/// </summary>
public interface ITheme : IColorSet
{
    string Identifier { get; }

    string Name { get; }

    ThemeKind ThemeKind { get; }

    IReadOnlyDictionary<string, Color> Values { get; }
}
