using System.Reflection;
using Melreto.Host;
using Melreto.Infrastructure;
using Melreto.Infrastructure.IOC;
using Melreto.Studio.Logging;
using Melreto.Studio.Preferences;
using Melreto.Studio.Services;
using Melreto.Studio.Theming;
using Melreto.Studio.ViewModels;
using Melreto.Studio.Web;
using Melreto.Stubs.Apple;

namespace Melreto.Tests.Settings;

/// <summary>
/// The Studio's exports as StudioExportResolver composes them, on a temporary folder: the Studio
/// and host assemblies are scanned (HostRuntime, host identity), and the services the Studio
/// builds at start are registered (the updater is never started here). Dispose deletes the folder.
/// </summary>
internal sealed class StudioTestExports : AssemblyCompositionExportResolver, IDisposable
{
    private readonly ApplicationPaths paths;

    public StudioTestExports()
    {
        string folder = Directory.CreateTempSubdirectory("melreto-studio-").FullName;
        paths = new ApplicationPaths(folder, folder, folder);
        StandInEssentials.Install();
        Resolver.Initialise(this);
    }

    public string Folder => paths.ApplicationDataPath;

    public override IReadOnlyList<Assembly> Assemblies => [typeof(SettingsViewModel).Assembly, typeof(HostRuntime).Assembly];

    public void Dispose() => Directory.Delete(Folder, recursive: true);

    protected override void RegisterExternalParts(IExternalPartRegistrar registrar)
    {
        var store = new FilePreferencesStore(Path.Combine(Folder, "studio-preferences.json"));
        registrar.RegisterSingleton<IApplicationPaths>(paths);
        registrar.RegisterSingleton<IUserPreferences>(new UserPreferences(store));
        var theming = new ThemingService(store);
        registrar.RegisterSingleton<IMutableThemingService>(theming);
        registrar.RegisterSingleton<IThemingService>(theming);
        registrar.RegisterSingleton<IApplicationLoggerFactory>(new ApplicationLoggerFactory(Folder, writeToFile: false));
        registrar.RegisterSingleton<IStudioUpdaterService>(() => new StudioReleaseUpdaterService(new SharedHttpClient(), new Uri("http://127.0.0.1:9/")));
        registrar.RegisterSingleton<IKnownAppsDataSource>(() => new KnownAppsDataSource(GetExportedValue<IKnownAppStore>(), paths));
    }
}
