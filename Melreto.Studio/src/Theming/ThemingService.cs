/*
 * Holds a fixed list of themes and the current selection, with the dark theme first as the
 * default. Startup restores the saved theme identifier from preferences and falls back to the
 * default when the identifier is unknown. ApplyTheme switches themes, raises ThemeApplying before
 * the change and ThemeApplied after it, and saves the new identifier. CurrentTheme, Startup and
 * ApplyTheme share one lock around the current theme.
 */
namespace Melreto.Studio.Theming;

using Melreto.Studio.Logging;
using Melreto.Studio.Preferences;
using Melreto.Studio.Theming.Themes;

public sealed class ThemingService : IMutableThemingService
{
  private readonly ILogger log;
  private readonly IPreferencesStore preferencesStore;
  private readonly Lock gate = new();
  private ITheme currentTheme;

  public ThemingService(IPreferencesStore preferencesStore)
  {
    this.preferencesStore = preferencesStore ?? throw new ArgumentNullException(nameof(preferencesStore));
    this.log = Logger.Create();
    // Order matters: index zero is both the initial current theme and DefaultTheme.
    this.Themes = [new DarkTheme(), new LightTheme()];
    this.currentTheme = this.Themes[0];
  }

  public event EventHandler<ThemeApplyingEventArgs>? ThemeApplying;
  public event EventHandler<ThemeAppliedEventArgs>? ThemeApplied;

  public IReadOnlyList<ITheme> Themes { get; }

  public ITheme CurrentTheme
  {
    get
    {
      using var scope = this.gate.EnterScope();
      return this.currentTheme;
    }
  }

  public ITheme DefaultTheme => this.Themes[0];

  public ITheme? GetTheme(string identifier)
  {
    if (string.IsNullOrWhiteSpace(identifier))
    {
      return null;
    }

    // Matching is ordinal and case-sensitive, and an unknown identifier returns null.
    return this.Themes.FirstOrDefault(theme => string.Equals(theme.Identifier, identifier, StringComparison.Ordinal));
  }

  public ITheme? GetTheme(ThemeKind themeKind)
  {
    // Returns the first theme of that kind, or null when none matches.
    return this.Themes.FirstOrDefault(theme => theme.ThemeKind == themeKind);
  }

  public void Startup()
  {
    // A missing preference yields the default identifier; a stored identifier that names no theme
    // falls back on the next line.
    var restoredIdentifier = this.preferencesStore.Get<string>("melreto.studio.preferences.theme", this.DefaultTheme.Identifier);
    var restoredTheme = this.GetTheme(restoredIdentifier) ?? this.DefaultTheme;

    // Startup raises no events and writes nothing back to preferences.
    using var scope = this.gate.EnterScope();
    this.currentTheme = restoredTheme;
  }

  public void ApplyTheme(ITheme theme, string triggeredBy)
  {
    ArgumentNullException.ThrowIfNull(theme);

    ITheme previousTheme;

    using (var scope = this.gate.EnterScope())
    {
      // Reapplying the current theme, compared by identifier, does nothing: no events, no log and
      // no save.
      if (this.currentTheme.Identifier == theme.Identifier)
      {
        return;
      }

      previousTheme = this.currentTheme;
      // ThemeApplying handlers run inside the lock and still see the previous theme as current.
      this.ThemeApplying?.Invoke(this, new ThemeApplyingEventArgs(previousTheme, theme));
      this.currentTheme = theme;

      this.preferencesStore.Set("melreto.studio.preferences.theme", theme.Identifier);
    }

    // Logging and ThemeApplied run after the lock is released, and by then CurrentTheme returns
    // the new theme.
    this.log.Info($"Theme changed from '{previousTheme.Identifier}' to '{theme.Identifier}' via '{triggeredBy}'.");
    this.ThemeApplied?.Invoke(this, new ThemeAppliedEventArgs(theme));
  }
}
