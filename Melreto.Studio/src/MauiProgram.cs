/*
 * Builds the MAUI host. It registers the App factory, SkiaSharp, a native handler for LogView,
 * four fonts and the Blazor WebView services, builds the host, and logs the start, the completion
 * or a failure. App itself is created in BuildApp, which the factory given to UseMauiApp calls and
 * which takes its dependencies from Resolver rather than from builder.Services. Both methods log
 * an exception's type, message and details and then rethrow it unchanged.
 */
using Melreto.Infrastructure.IOC;
using Melreto.Studio.Controls;
using Melreto.Studio.Handlers;
using Melreto.Studio.Theming;
using Melreto.Studio.Localisation;
using Melreto.Studio.Mvvm;
using Melreto.Studio.Navigation;
using Melreto.Studio.Routing;
using Melreto.Studio.Preferences;
using Melreto.Studio.Logging;
using Melreto.Studio.Services;
using Melreto.Studio.Analytics;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.WebView.Maui;
using Microsoft.Maui.Hosting;
using SkiaSharp.Views.Maui.Controls.Hosting;

namespace Melreto.Studio;

/// <summary>
/// Provides the startup method used to initialize the Melreto Studio .NET MAUI Blazor Hybrid application.
/// </summary>
internal static class MauiProgram
{
    private static readonly ILogger log = Logger.Create();

    /// <summary>
    /// Creates and configures the MAUI application used by Melreto Studio.
    /// </summary>
    /// <returns>The configured MAUI application.</returns>
    public static MauiApp CreateMauiApp()
    {
        try
        {
            log.Info("studio_maui_program_create_started");

            var builder = MauiApp.CreateBuilder();

            // The factory ignores the service provider MAUI passes in, because BuildApp fetches
            // App's dependencies itself.
            builder
                .UseMauiApp<App>(_ => BuildApp())
                .UseSkiaSharp()
                .ConfigureMauiHandlers(handlers =>
                {
                    // Maps the LogView control to LogViewHandler, the handler that supplies its
                    // platform view.
                    handlers.AddHandler<LogView, LogViewHandler>();
                })
                .ConfigureFonts(fonts =>
                {
                    // The second argument is the alias used as FontFamily; the first must match
                    // the name of a font file bundled with the app.
                    fonts.AddFont("Outfit.ttf", "Outfit");
                    fonts.AddFont("SourceSerif4-Italic.ttf", "SourceSerif4Italic");
                    fonts.AddFont("JetBrainsMono.ttf", "JetBrainsMono");
                    fonts.AddFont("Phosphor-Light.ttf", "PhosphorLight");
                });

            // Registers the services that BlazorWebView controls need at runtime.
            builder.Services.AddMauiBlazorWebView();


            var app = builder.Build();
            
            log.Info("studio_maui_program_create_completed");

            return app;
        }
        catch (System.Exception ex)
        {
            log.Info("studio_maui_program_create_failed exceptionType=" + ex.GetType().FullName + " exceptionMessage=" + ex.Message);
            log.Exception(ex);
            throw;
        }
    }

    private static App BuildApp()
    {
        try
        {
            log.Info("studio_maui_build_app_started");

            // Each dependency is resolved at once except the notification coordinator, which is
            // passed as a factory so that Resolver runs only when App invokes it.
            var app = new App(
                mvvmFactory: Resolver.Resolve<IMvvmFactory>(),
                themingService: Resolver.Resolve<IMutableThemingService>(),
                localisationService: Resolver.Resolve<ILocalisationService>(),
                navigationService: Resolver.Resolve<INavigationService>(),
                routingService: Resolver.Resolve<IRoutingService>(),
                userPreferences: Resolver.Resolve<IUserPreferences>(),
                notificationCoordinatorFactory: () => Resolver.Resolve<IStudioNotificationCoordinator>(),
                dialogsService: Resolver.Resolve<IStudioDialogsService>(),
                analyticsService: Resolver.Resolve<IStudioAnalyticsService>(),
                updaterService: Resolver.Resolve<IStudioUpdaterService>());

            log.Info("studio_maui_build_app_completed");
            return app;
        }
        catch (System.Exception ex)
        {
            log.Info("studio_maui_build_app_failed exceptionType=" + ex.GetType().FullName + " exceptionMessage=" + ex.Message);
            log.Exception(ex);
            throw;
        }
    }
}
