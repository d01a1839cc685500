/*
 * The read side of theming: the theme list, current and default themes, and lookup by identifier
 * or kind. IMutableThemingService adds the write side. ThemeApplying carries both the previous and
 * the new theme, while ThemeApplied carries only the new one.
 */
namespace Melreto.Studio.Theming;

public interface IThemingService
{
    event EventHandler<ThemeApplyingEventArgs>? ThemeApplying;

    event EventHandler<ThemeAppliedEventArgs>? ThemeApplied;

    IReadOnlyList<ITheme> Themes { get; }

    ITheme CurrentTheme { get; }

    ITheme DefaultTheme { get; }

    /// <summary>
    /// Returns null when no theme matches rather than falling back to DefaultTheme.
    /// </summary>
    ITheme? GetTheme(string identifier);

    ITheme? GetTheme(ThemeKind themeKind);
}

public interface IMutableThemingService : IThemingService
{
    /// <summary>
    /// Restores the saved theme without raising events.
    /// </summary>
    void Startup();

    void ApplyTheme(ITheme theme, string triggeredBy);
}

public sealed class ThemeApplyingEventArgs(ITheme previousTheme, ITheme theme) : EventArgs
{
    public ITheme PreviousTheme { get; } = previousTheme;

    public ITheme Theme { get; } = theme;
}

public sealed class ThemeAppliedEventArgs(ITheme theme) : EventArgs
{
    public ITheme Theme { get; } = theme;
}
