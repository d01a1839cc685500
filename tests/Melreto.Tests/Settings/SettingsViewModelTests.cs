using Melreto.Infrastructure.IOC;
using Melreto.Host;
using Melreto.Studio.Logging;
using Melreto.Studio.Preferences;
using Melreto.Studio.Services;
using Melreto.Studio.Theming;
using Melreto.Studio.ViewModels;

namespace Melreto.Tests.Settings;

[Collection(GlobalStateCollection.Name)]
public sealed class SettingsViewModelTests : IDisposable
{
    private readonly StudioTestExports exports = new();

    public void Dispose() => exports.Dispose();

    [Fact]
    public async Task A_missing_adb_file_is_reported_not_found_and_the_theme_switches_and_is_kept()
    {
        var settings = new SettingsViewModel(
            Resolver.Resolve<IUserPreferences>(),
            Resolver.Resolve<IMutableThemingService>(),
            Resolver.Resolve<IHostIdentityStore>(),
            Resolver.Resolve<HostRuntime>(),
            Resolver.Resolve<IApplicationLoggerFactory>(),
            Resolver.Resolve<IStudioUpdaterService>());
        settings.AdbPath = Path.Combine(exports.Folder, "platform-tools", "adb");

        var resolution = await settings.ValidateAdbAsync();
        settings.SelectDarkTheme();
        bool wasDark = settings.IsDarkThemeSelected;
        settings.SelectLightTheme();

        Assert.False(resolution.IsFound);
        Assert.Equal($"No file exists at '{settings.AdbPath}'.", resolution.Message);
        Assert.Equal(resolution.Message, settings.AdbStatusText);
        Assert.True(wasDark);
        Assert.Equal(("light", false), (settings.SelectedThemeOption!.Identifier, settings.IsDarkThemeSelected));
        Assert.Equal(ThemeKind.Light, Resolver.Resolve<IMutableThemingService>().CurrentTheme.ThemeKind);
    }
}
