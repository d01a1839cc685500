namespace Melreto.Studio.Theming.Themes;

/// <summary>
/// What every theme shares: its name and kind, and Values read once from its IColorSet properties.
/// </summary>
public abstract class ColorTheme(string identifier, string name, ThemeKind themeKind)
{
    private IReadOnlyDictionary<string, Color>? values;

    public string Identifier { get; } = identifier;

    public string Name { get; } = name;

    public ThemeKind ThemeKind { get; } = themeKind;

    public IReadOnlyDictionary<string, Color> Values => values ??= typeof(IColorSet)
        .GetProperties()
        .ToDictionary(property => property.Name, property => (Color)property.GetValue(this)!, StringComparer.Ordinal);
}
