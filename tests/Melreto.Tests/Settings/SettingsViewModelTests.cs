/*
 * Tests SettingsViewModel's adb validation and theme selection. The view model gets its six
 * dependencies from the global Resolver, which the StudioTestExports field sets up for each test
 * instance and whose folder Dispose deletes. One test uses a missing path. The other uses a small
 * script that answers like adb, then a program that does not.
 */
using Melreto.Infrastructure.IOC;
using Melreto.Host;
using Melreto.Studio.Logging;
using Melreto.Studio.Preferences;
using Melreto.Studio.Services;
using Melreto.Studio.Theming;
using Melreto.Studio.ViewModels;

namespace Melreto.Tests.Settings;

/// <summary>
/// Resolver is process-wide state, so these tests join a collection that xUnit does not run in
/// parallel with other collections.
/// </summary>
[Collection(GlobalStateCollection.Name)]
public sealed class SettingsViewModelTests : IDisposable
{
    private readonly StudioTestExports exports = new();

    public void Dispose() => exports.Dispose();

    private static SettingsViewModel CreateSettings() => new(
        Resolver.Resolve<IUserPreferences>(),
        Resolver.Resolve<IMutableThemingService>(),
        Resolver.Resolve<IHostIdentityStore>(),
        Resolver.Resolve<HostRuntime>(),
        Resolver.Resolve<IApplicationLoggerFactory>(),
        Resolver.Resolve<IStudioUpdaterService>());

    [Fact]
    public async Task A_missing_adb_file_is_reported_not_found_and_the_theme_switches_and_is_kept()
    {
        var settings = CreateSettings();
        // The platform-tools folder is never created, so validation has to report that the file
        // itself is missing.
        settings.AdbPath = Path.Combine(exports.Folder, "platform-tools", "adb");

        var resolution = await settings.ValidateAdbAsync();
        settings.SelectDarkTheme();
        // Read between the two selections, so it records that dark took effect before light
        // replaced it.
        bool wasDark = settings.IsDarkThemeSelected;
        settings.SelectLightTheme();

        Assert.False(resolution.IsFound);
        Assert.Equal($"No file exists at '{settings.AdbPath}'.", resolution.Message);
        Assert.Equal(resolution.Message, settings.AdbStatusText);
        Assert.True(wasDark);
        Assert.Equal(("light", false), (settings.SelectedThemeOption!.Identifier, settings.IsDarkThemeSelected));
        // The theming service is the same singleton the view model was given, so its current theme
        // shows the choice was applied.
        Assert.Equal(ThemeKind.Light, Resolver.Resolve<IMutableThemingService>().CurrentTheme.ThemeKind);
    }

    [Fact]
    public async Task An_adb_that_answers_is_found_with_its_online_devices_and_another_program_is_not()
    {
        var settings = CreateSettings();
        string adb = Path.Combine(exports.Folder, "adb");
        // The script answers 'version' with a version line and 'devices' with a header and two
        // entries; only the one in state 'device' is counted, giving 1 device(s).
        File.WriteAllText(adb, """
            #!/bin/sh
            case "$1" in
              version) echo "Android Debug Bridge version 1.0.41" ;;
              devices) printf 'List of devices attached\nemulator-5554\tdevice product:sdk model:Pixel_7\nR58M\tunauthorized\n' ;;
            esac
            """);
        // Without the execute bit the script cannot be started as a program.
        File.SetUnixFileMode(adb, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        settings.AdbPath = adb;
        var found = await settings.ValidateAdbAsync();
        // Captured now because the next validation overwrites AdbStatusText.
        string foundText = settings.AdbStatusText;
        // /bin/true runs and exits but prints nothing, so it does not answer as adb.
        settings.AdbPath = "/bin/true";
        var other = await settings.ValidateAdbAsync();

        Assert.Equal((true, adb), (found.IsFound, found.AdbPath));
        Assert.Equal($"ADB was found at '{adb}'. 1 device(s) attached.", foundText);
        Assert.False(other.IsFound);
        Assert.StartsWith("'/bin/true' did not answer as adb", settings.AdbStatusText);
    }
}
