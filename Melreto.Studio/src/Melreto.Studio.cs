/*
 * Starts a desktop studio app on Mac Catalyst and runs its single workspace window.
 * AppStartup.Execute runs once per process. It builds paths, keychain-backed account and lead
 * stores (after moving any old JSON file into the keychain), platform and shared services, the
 * logger and the resolver, then calls the platform launcher. App takes its services through the
 * constructor and builds the workspace window. After a yield, it waits for lead capture,
 * initialises notifications and the workspace view model once, then routes to the last opened
 * route or the dashboard. Closing asks for confirmation: cancelling builds a new window around the
 * existing view model, while confirming shuts the workspace down, detaches handlers and flushes
 * analytics and logs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Melreto.Infrastructure;
using Melreto.Infrastructure.IOC;
using Melreto.Studio;
using Melreto.Studio.Accounts;
using Melreto.Studio.Analytics;
using Melreto.Studio.Blazor;
using Melreto.Studio.Leads;
using Melreto.Studio.Localisation;
using Melreto.Studio.Logging;
using Melreto.Studio.Mvvm;
using Melreto.Studio.Navigation;
using Melreto.Studio.Pages;
using Melreto.Studio.Platforms.MacCatalyst.Services;
using Melreto.Studio.Preferences;
using Melreto.Studio.Routing;
using Melreto.Studio.Security;
using Melreto.Studio.Services;
using Melreto.Studio.Theming;
using Melreto.Studio.ViewModels;
using Melreto.Studio.Web;

/// <summary>
/// Keeps one current window, which a cancelled close replaces, and one workspace view model, which
/// is passed into each rebuilt page so initialisation does not repeat.
/// </summary>
internal sealed class App : Application
{
    /// <summary>
    /// Static, so the fire-and-forget start and the async close handler have somewhere to log
    /// errors they would otherwise lose.
    /// </summary>
    private static readonly ILogger startupLogger = Logger.Create();
    private readonly IMvvmFactory mvvmFactory;
    private readonly IMutableThemingService themingService;
    private readonly ILocalisationService localisationService;
    private readonly INavigationService navigationService;
    private readonly IRoutingService routingService;
    private readonly IUserPreferences userPreferences;
    private readonly Func<IStudioNotificationCoordinator> notificationCoordinatorFactory;
    private readonly IStudioDialogsService dialogsService;
    private readonly IStudioAnalyticsService analyticsService;
    private readonly IStudioUpdaterService updaterService;
    /// <summary>
    /// The window currently shown; WindowOnDestroying compares against it by reference to ignore
    /// other windows.
    /// </summary>
    private Window? window;
    /// <summary>
    /// Assigned in CreateWorkspaceWindow during CreateWindow, before ShowMainAsync or the close
    /// handler can run, which is why those use it with the null-forgiving operator.
    /// </summary>
    private WorkspaceViewModel? viewModel;
    private IStudioNotificationCoordinator? notificationCoordinator;
    /// <summary>
    /// One shared initialisation task, so overlapping StartMainAsync runs await the same work
    /// instead of initialising twice.
    /// </summary>
    private Task? workspaceInitializationTask;
    /// <summary>
    /// Becomes true only after both notification and view model initialisation finish; it also
    /// decides whether ShutdownAsync runs on close.
    /// </summary>
    private bool workspaceInitialized;
    /// <summary>
    /// Set once the user agrees to close, and cleared by ReopenWorkspaceWindow so the next close
    /// asks again.
    /// </summary>
    private bool windowCloseConfirmed;

    public App(
        IMvvmFactory mvvmFactory,
        IMutableThemingService themingService,
        ILocalisationService localisationService,
        INavigationService navigationService,
        IRoutingService routingService,
        IUserPreferences userPreferences,
        Func<IStudioNotificationCoordinator> notificationCoordinatorFactory,
        IStudioDialogsService dialogsService,
        IStudioAnalyticsService analyticsService,
        IStudioUpdaterService updaterService)
    {
        this.mvvmFactory = mvvmFactory;
        this.themingService = themingService;
        this.localisationService = localisationService;
        this.navigationService = navigationService;
        this.routingService = routingService;
        this.userPreferences = userPreferences;
        // Only this dependency is null-checked, so a missing factory fails here rather than later
        // at first use in NotificationCoordinator.
        this.notificationCoordinatorFactory = notificationCoordinatorFactory ?? throw new ArgumentNullException(nameof(notificationCoordinatorFactory));
        this.dialogsService = dialogsService;
        this.analyticsService = analyticsService;
        this.updaterService = updaterService;
        // Resources are first built from the theme known at construction; ApplyTheme later updates
        // this same dictionary in place.
        Resources = StudioThemeResources.Create(themingService.CurrentTheme);
        Resources.MergedDictionaries.Add(new Melreto.Studio.Resources.Styles.Styles());
        // Detached again in WindowOnDestroying.
        this.themingService.ThemeApplied += ThemingServiceOnThemeApplied;
    }

    /// <summary>
    /// Theming starts before ApplyTheme reads CurrentTheme, and localisation is registered before
    /// the workspace page is created.
    /// </summary>
    protected override Window CreateWindow(IActivationState? activationState)
    {
        themingService.Startup();
        ApplyTheme(themingService.CurrentTheme);
        Localise.SetService(localisationService);

        startupLogger.Info("studio_window_create_requested");
        Window window = CreateWorkspaceWindow();
        this.window = window;
        PlatformThemeBridge.ApplyTheme(themingService.CurrentTheme.ThemeKind);
        // Fire-and-forget: StartMainAsync catches and logs everything, so the window is returned
        // without waiting for lead capture or initialisation.
        _ = StartMainAsync();
        startupLogger.Info("studio_window_created");
        return window;
    }

    private async Task StartMainAsync()
    {
        try
        {
            // The yield lets CreateWindow return the window before the rest of startup continues.
            await Task.Yield();
            await ShowMainAsync();
        }
        catch (Exception ex)
        {
            startupLogger?.Exception(ex);
        }
    }

    private async Task ShowMainAsync()
    {
        if (window is null)
        {
            return;
        }

        // Workspace initialisation and routing wait until lead capture completes.
        await viewModel!.LeadCapture.WaitForCaptureAsync();
        await EnsureWorkspaceInitializedAsync();

        // Example: a blank or whitespace LastOpenedRoute routes to the dashboard link; any other
        // stored value is used unchanged.
        string startupRoute = string.IsNullOrWhiteSpace(userPreferences.LastOpenedRoute)
            ? AppLinkBuilder.Build(NavigationRoute.Dashboard)
            : userPreferences.LastOpenedRoute;
        startupLogger.Info($"studio_show_main startupRoute={startupRoute}");
        await routingService.Execute(startupRoute, NavigationRequestSource.InApp);
    }

    private async Task EnsureWorkspaceInitializedAsync()
    {
        if (workspaceInitialized)
        {
            return;
        }

        // A task already in flight is reused, so a second StartMainAsync after a reopen does not
        // start another initialisation.
        workspaceInitializationTask ??= InitializeWorkspaceAsync();
        try
        {
            await workspaceInitializationTask;
        }
        catch
        {
            // Cleared on failure, so the next call builds a fresh task instead of rethrowing the
            // stored fault.
            workspaceInitializationTask = null;
            throw;
        }
    }

    private async Task InitializeWorkspaceAsync()
    {
        // Notifications come first, then the view model; the flag is set only if neither throws.
        await NotificationCoordinator.InitializeAsync();
        await viewModel!.InitializeAsync();
        workspaceInitialized = true;
    }

    /// <summary>
    /// Created lazily on first use; the close handler disposes it only if it was ever created.
    /// </summary>
    private IStudioNotificationCoordinator NotificationCoordinator
        => notificationCoordinator ??= notificationCoordinatorFactory();

    private async void WindowOnDestroying(object? sender, EventArgs e)
    {
        // Events from any window other than the current one are ignored; a null current window
        // lets the event through.
        if (sender is not Window closingWindow || (window is not null && !ReferenceEquals(closingWindow, window)))
        {
            return;
        }

        startupLogger.Info("studio_window_destroying");
        // On cancel a new window is built and the handler returns before any shutdown step. If the
        // dialog itself throws, the error is logged and the close continues.
        if (!windowCloseConfirmed)
        {
            try
            {
                if (!await ConfirmWindowCloseAsync())
                {
                    startupLogger.Info("studio_window_close_cancelled");
                    ReopenWorkspaceWindow();
                    return;
                }

                windowCloseConfirmed = true;
            }
            catch (Exception ex)
            {
                startupLogger?.Exception(ex);
            }
        }

        try
        {
            // A close during lead capture, before initialisation has finished, skips
            // ShutdownAsync.
            if (workspaceInitialized)
            {
                await viewModel!.ShutdownAsync();
            }
        }
        catch (Exception ex)
        {
            startupLogger?.Exception(ex);
        }
        // These handlers are detached only after a confirmed close, so a cancelled close keeps the
        // app subscribed to theme changes.
        closingWindow.Created -= WindowOnCreatedOrActivated;
        closingWindow.Activated -= WindowOnCreatedOrActivated;
        closingWindow.Destroying -= WindowOnDestroying;
        themingService.ThemeApplied -= ThemingServiceOnThemeApplied;
        (updaterService as IDisposable)?.Dispose();
        // Analytics is flushed before the logger is closed.
        await analyticsService.FlushAsync();
        Logger.Instance.Close();
        notificationCoordinator?.Dispose();
    }

    private Window CreateWorkspaceWindow()
    {
        Page root = CreateWorkspaceRootPage();
        // Fails fast when the root page's binding context is not a WorkspaceViewModel; the field
        // is re-read from each new page.
        viewModel = root.BindingContext as WorkspaceViewModel ?? throw new InvalidOperationException("Workspace page did not bind WorkspaceViewModel.");
        // The workspace view model is handed over only when the navigation service is the concrete
        // NavigationService.
        if (navigationService is NavigationService navigation)
        {
            navigation.SetWorkspaceViewModel(viewModel);
        }

        Window window = new(root);
        navigationService.SetWindow(window);
        // Both Created and Activated re-apply the platform theme.
        window.Created += WindowOnCreatedOrActivated;
        window.Activated += WindowOnCreatedOrActivated;
        window.Destroying += WindowOnDestroying;
        return window;
    }

    private void WindowOnCreatedOrActivated(object? sender, EventArgs e)
    {
        PlatformThemeBridge.ApplyTheme(themingService.CurrentTheme.ThemeKind);
    }

    private Page CreateWorkspaceRootPage()
    {
        // The prototype shell reuses the existing view model, or builds one through
        // StudioViewModelBuilder on first creation.
        if (ShouldUseBlazorPrototypeShell())
        {
            startupLogger.Info("studio_blazor_prototype_shell_enabled");
            return new BlazorStudioPrototypePage(viewModel ?? StudioViewModelBuilder.CreateWorkspaceViewModel());
        }

        // A window reopened after a cancelled close keeps the initialised workspace view model.
        return viewModel is null ? mvvmFactory.ResolveView<WorkspaceViewModel, WorkspacePage>() : new WorkspacePage(viewModel);
    }

    private static bool ShouldUseBlazorPrototypeShell()
    {
        string? value = Environment.GetEnvironmentVariable("MELRETO_STUDIO_BLAZOR_PROTOTYPE");
        // Example: "1", "TRUE" and "Yes" enable the shell, but unset, "0" or " 1" do not, because
        // matching ignores only case.
        return string.Equals(value, "1", StringComparison.OrdinalIgnoreCase)
            || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase)
            || string.Equals(value, "yes", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// True lets the close proceed; false makes WindowOnDestroying reopen the window.
    /// </summary>
    private async Task<bool> ConfirmWindowCloseAsync()
        => await dialogsService.ConfirmAsync(
            "Close Studio?",
            "Are you sure you want to close Melreto Studio?",
            "Close",
            "Cancel");

    /// <summary>
    /// The restarted StartMainAsync waits for lead capture again, finds the workspace already
    /// initialised, and routes again.
    /// </summary>
    private void ReopenWorkspaceWindow()
    {
        Window reopenedWindow = CreateWorkspaceWindow();
        window = reopenedWindow;
        windowCloseConfirmed = false;

        // Opening, activating and restarting are marshalled to the dispatcher when called off its
        // thread.
        if (Dispatcher.IsDispatchRequired)
        {
            Dispatcher.Dispatch(() =>
            {
                OpenWindow(reopenedWindow);
                ActivateWindow(reopenedWindow);
                _ = StartMainAsync();
            });
            return;
        }

        OpenWindow(reopenedWindow);
        ActivateWindow(reopenedWindow);
        _ = StartMainAsync();
    }

    /// <summary>
    /// ThemeApplied may be raised off the UI thread, so the update is dispatched there when
    /// required.
    /// </summary>
    private void ThemingServiceOnThemeApplied(object? sender, ThemeAppliedEventArgs e)
    {
        if (Dispatcher.IsDispatchRequired)
        {
            Dispatcher.Dispatch(() => ApplyTheme(e.Theme));
            return;
        }

        ApplyTheme(e.Theme);
    }

    private void ApplyTheme(ITheme theme)
    {
        // The constructor already set Resources; this only covers a null dictionary.
        Resources ??= new ResourceDictionary();
        StudioThemeResources.Apply(Resources, theme);
        // Any theme kind other than Dark maps to AppTheme.Light.
        UserAppTheme = theme.ThemeKind == ThemeKind.Dark ? AppTheme.Dark : AppTheme.Light;
        PlatformThemeBridge.ApplyTheme(theme.ThemeKind);
    }
}

/// <summary>
/// One-shot process startup that wires every service and hands control to the platform launcher.
/// </summary>
internal static class AppStartup
{
    /// <summary>
    /// Guards hasExecuted so two concurrent callers cannot both pass the check.
    /// </summary>
    private static readonly Lock Gate = new();
    private const string DefaultUpdateBaseUri = "https://updates.example/";
    private static bool hasExecuted;

    /// <summary>
    /// This first handler is registered before anything else, so crashes in early startup still
    /// reach the diagnostics file; ExecuteCore later adds a second handler that also writes to the
    /// app log.
    /// </summary>
    public static void Execute(Action platformLauncher)
    {
        StartupDiagnostics startupDiagnostics = new();
        startupDiagnostics.Event("studio_startup_execute_entered");

        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            startupDiagnostics.UnhandledException(e.ExceptionObject);

        try
        {
            ExecuteCore(platformLauncher, startupDiagnostics);
        }
        catch (Exception ex)
        {
            startupDiagnostics.Exception("studio_startup_execute_failed", ex);
            // Recorded, then rethrown so the launcher's caller still sees the failure.
            throw;
        }
    }

    private static void ExecuteCore(Action platformLauncher, StartupDiagnostics startupDiagnostics)
    {
        ArgumentNullException.ThrowIfNull(platformLauncher);

        // The flag is set even if later startup throws, so a retry in the same process also
        // throws.
        using (var scope = Gate.EnterScope())
        {
            if (hasExecuted)
            {
                throw new InvalidOperationException($"{nameof(AppStartup)}.{nameof(Execute)} cannot be executed twice.");
            }
            hasExecuted = true;
        }

        startupDiagnostics.Event("studio_startup_paths_create_started");
        IApplicationPaths paths = ApplicationPathsFactory.Create();
        startupDiagnostics.UseApplicationLogsPath(paths.ApplicationLogsPath); //update the diag logger with the application logs path
        LogRetentionPolicy.DeleteExpiredLogs(paths.ApplicationLogsPath); //cleanup logs outside retention period
        startupDiagnostics.Event("studio_startup_paths_created", new Dictionary<string, object?>
        {
            ["applicationDataPath"] = paths.ApplicationDataPath,
            ["applicationLogsPath"] = paths.ApplicationLogsPath,
            ["applicationTempPath"] = paths.ApplicationTempPath
        });

        // The path is used only to locate the old file; the live storage is the keychain-backed
        // instance.
        string encryptedStoragePath = EncryptedStorageFactory.ResolveFileBackedStoragePath(paths);
        startupDiagnostics.Event("studio_startup_encrypted_storage_create_started", new Dictionary<string, object?>
        {
            ["encryptedStoragePath"] = encryptedStoragePath
        });
        IEncryptedStorage encryptedStorage = new MacKeychainEncryptedStorage();
        // Migration runs before the stores are created, so entries moved from the file are
        // readable through them.
        MigrateLegacyFileBackedSecureStorage(encryptedStoragePath, encryptedStorage);
        IAccountAuthenticationStore accountStore = new EncryptedAccountAuthenticationStore(encryptedStorage);
        ILeadCaptureStore leadStore = new EncryptedLeadCaptureStore(encryptedStorage);
        startupDiagnostics.Event("studio_startup_encrypted_storage_created");

        startupDiagnostics.Event("studio_startup_platform_services_create_started");
        IStudioPickerService pickerService = new MacCatalystStudioPickerService();
        IStudioNotificationService notificationService = new MacCatalystStudioNotificationService();
        startupDiagnostics.Event("studio_startup_platform_services_created");

        startupDiagnostics.Event("studio_startup_shared_services_create_started");
        SharedHttpClient sharedHttpClient = new();
        // MELRETO_UPDATE_BASE_URL points the release feed elsewhere, e.g. at the local cloud stand-in.
        string updateBaseUri = Environment.GetEnvironmentVariable("MELRETO_UPDATE_BASE_URL") is { Length: > 0 } configuredUpdateBaseUri ? configuredUpdateBaseUri.TrimEnd('/') + "/" : DefaultUpdateBaseUri;
        IStudioUpdaterService updaterService = new StudioReleaseUpdaterService(sharedHttpClient, new Uri(updateBaseUri));
        PostHogAnalyticsService analyticsService = new(paths, sharedHttpClient);
        // Analytics identity is set from the stored account and lead before the logger factory
        // exists.
        StudioAnalyticsIdentity.IdentifyAccount(analyticsService, accountStore.Current, leadStore.Current, "studio_startup");
        startupDiagnostics.Event("studio_startup_shared_services_created");

        startupDiagnostics.Event("studio_startup_logger_create_started");
        // The factory must be set before Logger.Create, so log writes to the logs folder and
        // analytics.
        Logger.Instance.Factory = new StudioApplicationLoggerFactory(paths.ApplicationLogsPath, analyticsService);
        ILogger log = Logger.Create();
        startupDiagnostics.Event("studio_startup_logger_created", new Dictionary<string, object?>
        {
            ["startupDiagnosticsPath"] = startupDiagnostics.LogFilePath
        });
        log.Info($"studio_startup_execute applicationDataPath={paths.ApplicationDataPath} applicationLogsPath={paths.ApplicationLogsPath} startupDiagnosticsPath={startupDiagnostics.LogFilePath}");

        // Both handlers fire on an unhandled exception; this one adds the type, message and
        // diagnostics path to the app log.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            if (e.ExceptionObject is Exception ex)
            {
                startupDiagnostics.Exception("studio_unhandled_exception", ex);
                log.Info($"studio_unhandled_exception exceptionType={ex.GetType().FullName} exceptionMessage={ex.Message} startupDiagnosticsPath={startupDiagnostics.LogFilePath}");
                log.Exception(ex);
            }
            else
            {
                startupDiagnostics.UnhandledException(e.ExceptionObject);
                log.Info($"studio_unhandled_non_exception exceptionObject={e.ExceptionObject} startupDiagnosticsPath={startupDiagnostics.LogFilePath}");
            }
        };

        startupDiagnostics.Event("studio_startup_resolver_initialise_started");
        // The resolver receives the same instances created above, so later lookups share them.
        Resolver.Initialise(new StudioExportResolver(paths, encryptedStorage, pickerService, notificationService, updaterService, sharedHttpClient, accountStore, leadStore, analyticsService));
        startupDiagnostics.Event("studio_startup_resolver_initialised");
        log.Info($"studio_startup_resolver_initialised startupDiagnosticsPath={startupDiagnostics.LogFilePath}");
        log.Event("studio_started");

        try
        {
            startupDiagnostics.Event("studio_startup_platform_launcher_started");
            // Runs only after the resolver is ready. A failure is logged here and rethrown, then
            // Execute records it again as studio_startup_execute_failed.
            platformLauncher();
            startupDiagnostics.Event("studio_startup_platform_launcher_completed");
        }
        catch (Exception ex)
        {
            startupDiagnostics.Exception("studio_startup_launch_failed", ex);
            log.Info($"studio_startup_launch_failed exceptionType={ex.GetType().FullName} exceptionMessage={ex.Message} startupDiagnosticsPath={startupDiagnostics.LogFilePath}");
            log.Exception(ex);
            throw;
        }
    }

    /// <summary>
    /// This copies a flat JSON string-to-string file into the keychain storage. Blank keys, empty
    /// values and keys that already hold a value are skipped, so existing entries win. For example,
    /// {"a":"x"} sets "a" only if Get("a") is empty. The file is deleted once its entries are
    /// copied, so this runs only once.
    /// </summary>
    private static void MigrateLegacyFileBackedSecureStorage(string filePath, IEncryptedStorage destination)
    {
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
        {
            return;
        }

        try
        {
            string json = File.ReadAllText(filePath);
            if (string.IsNullOrWhiteSpace(json))
            {
                return;
            }

            // Deserialising JSON null yields null, which ends the migration without deleting the
            // file.
            Dictionary<string, string>? values = JsonSerializer.Deserialize<Dictionary<string, string>>(json);
            if (values is null)
            {
                return;
            }

            foreach (KeyValuePair<string, string> pair in values)
            {
                if (!string.IsNullOrWhiteSpace(pair.Key)
                    && !string.IsNullOrEmpty(pair.Value)
                    && string.IsNullOrEmpty(destination.Get(pair.Key)))
                {
                    destination.Set(pair.Key, pair.Value);
                }
            }

            // Reached only after every entry is processed; any exception, such as malformed JSON
            // or a storage error, skips the delete and is swallowed, so the file is tried again at
            // the next startup.
            File.Delete(filePath);
        }
        catch
        {
        }
    }
}
