/*
 * Checks that UserPreferences and ThemingService persist through FilePreferencesStore to one JSON
 * file in a per-test temporary folder, which Dispose deletes. Reopening means constructing a new
 * store over the same path, so every asserted value must have been written to the file.
 */
using Melreto.Studio.Preferences;
using Melreto.Studio.Theming;
using Melreto.Studio.Theming.Themes;

namespace Melreto.Tests.Services;

public sealed class PreferencesAndThemingTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("melreto-prefs-").FullName;

    private string PreferencesPath => Path.Combine(folder, "studio-preferences.json");

    public void Dispose() => Directory.Delete(folder, recursive: true);

    [Fact]
    public void A_preference_written_through_UserPreferences_survives_a_new_store_and_raises_Changed()
    {
        var preferences = new UserPreferences(new FilePreferencesStore(PreferencesPath));
        var changedKeys = new List<string>();
        preferences.Changed += (_, e) => changedKeys.Add(e.Key);

        // The same value is assigned twice, yet only two keys are expected in changedKeys, so the
        // repeated assignment raises no Changed.
        preferences.CaptureMcpLogs = false;
        // 3 GiB is 3,221,225,472 bytes, above int's maximum of 2,147,483,647, so the product is
        // computed in long.
        preferences.SessionAutoCleanupMaximumCacheBytes = 3L * 1024 * 1024 * 1024;
        preferences.CaptureMcpLogs = false;

        var reopened = new UserPreferences(new FilePreferencesStore(PreferencesPath));
        Assert.False(reopened.CaptureMcpLogs);
        Assert.Equal(3L * 1024 * 1024 * 1024, reopened.SessionAutoCleanupMaximumCacheBytes);
        // UseDeviceLanguage was never set, so true is its default.
        Assert.True(reopened.UseDeviceLanguage);
        Assert.Equal(
            ["melreto.studio.preferences.capture_mcp_logs", "melreto.studio.preferences.session_auto_cleanup_maximum_cache_bytes"],
            changedKeys);
    }

    [Fact]
    public void ThemingService_restores_the_stored_theme_at_Startup_and_announces_a_change()
    {
        // A separate store writes "light" first, as a previous run would have, before the
        // service's own store is opened.
        new FilePreferencesStore(PreferencesPath).Set("melreto.studio.preferences.theme", "light");
        var store = new FilePreferencesStore(PreferencesPath);
        var theming = new ThemingService(store);
        var events = new List<string>();
        theming.ThemeApplying += (_, e) => events.Add($"applying {e.PreviousTheme.Identifier}->{e.Theme.Identifier}");
        theming.ThemeApplied += (_, e) => events.Add($"applied {e.Theme.Identifier}");

        theming.Startup();
        Assert.IsType<LightTheme>(theming.CurrentTheme);
        // Startup restores the stored theme without raising ThemeApplying or ThemeApplied.
        Assert.Empty(events);

        theming.ApplyTheme(theming.GetTheme(ThemeKind.Dark)!, "test");
        // Applying dark again, looked up by its identifier, raises nothing, so only one applying
        // and applied pair is expected.
        theming.ApplyTheme(theming.GetTheme("dark")!, "test");

        Assert.Equal(["applying light->dark", "applied dark"], events);
        Assert.Equal("dark", new UserPreferences(new FilePreferencesStore(PreferencesPath)).PreferredTheme);
        // The dark theme's Accent colour is compared as RGBA hex, with alpha last.
        Assert.Equal("#5B8CFFFF", theming.CurrentTheme.Values["Accent"].ToHex());
    }
}
