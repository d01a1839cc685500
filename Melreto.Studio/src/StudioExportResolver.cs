/*
 * Builds the Studio's service container. It names the two assemblies that are scanned for composed
 * parts, then registers the services the caller supplies along with the Studio singletons those
 * parts need. The constructor takes nine platform services. RegisterExternalParts hands them to
 * the registrar together with objects built right away, such as the preferences store, theming and
 * MVVM mappers. Services whose dependencies are fetched back through GetExportedValue are
 * registered as factory delegates instead. User preferences, license state and theming all share
 * one file-backed preferences store, so they read and write the same file.
 */
using System.Reflection;
using Melreto.Host;
using Melreto.Infrastructure;
using Melreto.Infrastructure.IOC;
using Melreto.Studio.Accounts;
using Melreto.Studio.Analytics;
using Melreto.Studio.Leads;
using Melreto.Studio.Logging;
using Melreto.Studio.Licensing;
using Melreto.Studio.Localisation;
using Melreto.Studio.Mvvm;
using Melreto.Studio.Navigation;
using Melreto.Studio.Preferences;
using Melreto.Studio.Routing;
using Melreto.Studio.Security;
using Melreto.Studio.Services;
using Melreto.Studio.Theming;
using Melreto.Studio.Web;

namespace Melreto.Studio;

/// <summary>
/// Holds the caller-supplied services until RegisterExternalParts registers them. Each field is
/// null-checked once in the constructor, so registration never receives a null from these fields.
/// </summary>
internal sealed class StudioExportResolver : AssemblyCompositionExportResolver
{
    private readonly IApplicationPaths applicationPaths;
    private readonly IEncryptedStorage encryptedStorage;
    private readonly IStudioPickerService pickerService;
    private readonly IStudioNotificationService notificationService;
    private readonly IStudioUpdaterService updaterService;
    private readonly ISharedHttpClient sharedHttpClient;
    private readonly IAccountAuthenticationStore accountAuthenticationStore;
    private readonly ILeadCaptureStore leadCaptureStore;
    private readonly IStudioAnalyticsService analyticsService;

    public StudioExportResolver(IApplicationPaths applicationPaths, IEncryptedStorage encryptedStorage, IStudioPickerService pickerService, IStudioNotificationService notificationService, IStudioUpdaterService updaterService, ISharedHttpClient sharedHttpClient, IAccountAuthenticationStore accountAuthenticationStore, ILeadCaptureStore leadCaptureStore, IStudioAnalyticsService analyticsService)
    {
        // Any null argument throws ArgumentNullException straight away, so a partly wired resolver
        // cannot be constructed.
        this.applicationPaths = applicationPaths ?? throw new ArgumentNullException(nameof(applicationPaths));
        this.encryptedStorage = encryptedStorage ?? throw new ArgumentNullException(nameof(encryptedStorage));
        this.pickerService = pickerService ?? throw new ArgumentNullException(nameof(pickerService));
        this.notificationService = notificationService ?? throw new ArgumentNullException(nameof(notificationService));
        this.updaterService = updaterService ?? throw new ArgumentNullException(nameof(updaterService));
        this.sharedHttpClient = sharedHttpClient ?? throw new ArgumentNullException(nameof(sharedHttpClient));
        this.accountAuthenticationStore = accountAuthenticationStore ?? throw new ArgumentNullException(nameof(accountAuthenticationStore));
        this.leadCaptureStore = leadCaptureStore ?? throw new ArgumentNullException(nameof(leadCaptureStore));
        this.analyticsService = analyticsService ?? throw new ArgumentNullException(nameof(analyticsService));
    }

    /// <summary>
    /// Composition scans this assembly and the one that holds HostRuntime. A new list is built
    /// every time the property is read.
    /// </summary>
    public override IReadOnlyList<Assembly> Assemblies => [typeof(StudioExportResolver).Assembly, typeof(HostRuntime).Assembly];

    protected override void RegisterExternalParts(IExternalPartRegistrar registrar)
    {
        registrar.RegisterSingleton(applicationPaths);
        registrar.RegisterSingleton(encryptedStorage);
        registrar.RegisterSingleton(pickerService);

        // The preferences file sits in the application data folder. The same store instance is
        // reused below for license state and theming.
        var preferencesStorePath = Path.Combine(applicationPaths.ApplicationDataPath, "studio-preferences.json");
        var studioPreferencesStore = new FilePreferencesStore(preferencesStorePath);
        registrar.RegisterSingleton<IPreferencesStore>(studioPreferencesStore);
        // UserPreferences is built directly rather than through a factory because its
        // LogCaptureLevel is read at once to set the logger level.
        var preferences = new UserPreferences(studioPreferencesStore);
        registrar.RegisterSingleton<IUserPreferences>(preferences);

        // Only a logger factory that implements IApplicationLoggerFactory gets the stored minimum
        // level and a registration. Any other factory is left untouched, and this method then
        // registers no IApplicationLoggerFactory.
        if (Logger.Instance.Factory is IApplicationLoggerFactory loggerFactory)
        {
            loggerFactory.SetMinimumLogLevel(LogLevelMapper.Map(preferences.LogCaptureLevel));
            registrar.RegisterSingleton<IApplicationLoggerFactory>(loggerFactory);
        }

        registrar.RegisterSingleton<IStudioAnalyticsService>(analyticsService);
        registrar.RegisterSingleton<ISharedHttpClient>(sharedHttpClient);
        registrar.RegisterSingleton<IAccountAuthenticationStore>(accountAuthenticationStore);
        registrar.RegisterSingleton<ILeadCaptureStore>(leadCaptureStore);
        // Factory registrations look up their dependencies through GetExportedValue only when the
        // delegate runs, so every type they request must be resolvable from the container at that
        // moment.
        registrar.RegisterSingleton<IStudioLeadCaptureService>(() => new StudioLeadCaptureService(GetExportedValue<IAccountAuthenticationStore>(), GetExportedValue<ILeadCaptureStore>(), GetExportedValue<ISharedHttpClient>(), GetExportedValue<IStudioAnalyticsService>()));
        registrar.RegisterSingleton<ISharedSessionCloudService>(() => new SharedSessionCloudService(GetExportedValue<IAccountAuthenticationStore>(), GetExportedValue<ISharedHttpClient>(), GetExportedValue<IStudioAnalyticsService>()));
        // CloudSessionSharingService takes the ISharedSessionCloudService registration just above,
        // so resolving it also resolves that service.
        registrar.RegisterSingleton<ICloudSessionSharingService>(() => new CloudSessionSharingService(GetExportedValue<ISharedSessionCloudService>()));
        // The IApplicationLoggerFactory this service requests is the one registered only inside
        // the logger check above. HostRuntime is resolved from the container rather than
        // registered in this method.
        registrar.RegisterSingleton<IStudioFeedbackService>(() => new StudioFeedbackService(GetExportedValue<IApplicationPaths>(), GetExportedValue<ISharedHttpClient>(), GetExportedValue<HostRuntime>(), GetExportedValue<IUserPreferences>(), GetExportedValue<IStudioLeadCaptureService>(), GetExportedValue<IApplicationLoggerFactory>(), GetExportedValue<IStudioAnalyticsService>()));
        registrar.RegisterSingleton<IWebClientConfiguration>(new WebClientConfiguration(new Uri("https://studio.app.example/")));
        registrar.RegisterSingleton<IWebRequestAuthorizer>(new NoOpWebRequestAuthorizer());
        // License state is kept through the shared preferences store and the encrypted storage
        // passed to the constructor.
        var licenseStateStore = new FileLicenseStateStore(studioPreferencesStore, encryptedStorage);
        registrar.RegisterSingleton<ILicenseStateStore>(licenseStateStore);
        registrar.RegisterSingleton<ILicenseValidationClient>(new NoOpLicenseValidationClient());
        registrar.RegisterSingleton<ILicensingService>(() => new LicensingService(GetExportedValue<ILicenseStateStore>(), GetExportedValue<ILicenseValidationClient>()));

        // One theming instance is registered under both the mutable and read-only interfaces.
        // Changes made through IMutableThemingService therefore show up for IThemingService
        // consumers.
        var themingService = new ThemingService(studioPreferencesStore);
        registrar.RegisterSingleton<IMutableThemingService>(themingService);
        registrar.RegisterSingleton<IThemingService>(themingService);
        registrar.RegisterSingleton<ILocalisationService>(new LocalisationService(preferences));
        registrar.RegisterSingleton(notificationService);
        registrar.RegisterSingleton(updaterService);
        registrar.RegisterSingleton<IAppInstallInfoService>(() => new AppInstallInfoService(GetExportedValue<IApplicationPaths>(), GetExportedValue<IHostIdentityStore>(), GetExportedValue<IUserPreferences>(), GetExportedValue<IStudioUpdaterService>()));

        // The bindings singleton is also passed into RouteCollection, so the routes and the
        // registered bindings share one object.
        var navigationBindings = NavigationBindingsCollection.Instance;
        registrar.RegisterSingleton(navigationBindings);
        registrar.RegisterSingleton<IRouteCollection>(new RouteCollection(navigationBindings));

        // The same two mapper instances are registered one by one and also passed, explicit first
        // and convention second, to the MvvmFactory.
        var explicitMvvmMapper = new StudioExplicitMvvmMapper();
        var conventionMvvmMapper = new ConventionMvvmMapper();
        registrar.RegisterSingleton<IMvvmMapper>(explicitMvvmMapper);
        registrar.RegisterSingleton<IMvvmMapper>(conventionMvvmMapper);
        // Besides the mappers, MvvmFactory gets a ResolverServiceProvider and the static view and
        // view-model factory method tables from the two builder classes.
        registrar.RegisterSingleton<IMvvmFactory>(new MvvmFactory(new ResolverServiceProvider(), [explicitMvvmMapper, conventionMvvmMapper], StudioViewBuilder.FactoryMethods, StudioViewModelBuilder.FactoryMethods));
        registrar.RegisterSingleton<IKnownAppsDataSource>(() => new KnownAppsDataSource(GetExportedValue<IKnownAppStore>(), GetExportedValue<IApplicationPaths>()));
        // The session data source uses the mutable theming interface, so it works with the same
        // instance that IThemingService returns.
        registrar.RegisterSingleton<ISessionDataSource>(() => new SessionDataSource(GetExportedValue<HostRuntime>(), GetExportedValue<IKnownAppsDataSource>(), GetExportedValue<IMutableThemingService>(), GetExportedValue<IUserPreferences>()));
        registrar.RegisterSingleton<IOperationProgressRegistry>(new OperationProgressRegistry());
        registrar.RegisterSingleton<IStudioNotificationCoordinator>(() => new StudioNotificationCoordinator(GetExportedValue<HostRuntime>(), GetExportedValue<IKnownAppsDataSource>(), GetExportedValue<IStudioNotificationService>()));
        // Dialogs and routing are both built on INavigationService, which in turn needs the MVVM
        // factory, the progress registry and analytics registered earlier.
        registrar.RegisterSingleton<INavigationService>(() => new NavigationService(GetExportedValue<IMvvmFactory>(), GetExportedValue<IOperationProgressRegistry>(), GetExportedValue<IStudioAnalyticsService>()));
        registrar.RegisterSingleton<IStudioDialogsService>(() => new StudioDialogsService(GetExportedValue<INavigationService>()));
        registrar.RegisterSingleton<IRoutingService>(() => new RoutingService(GetExportedValue<INavigationService>(), GetExportedValue<IRouteCollection>()));
    }
}
