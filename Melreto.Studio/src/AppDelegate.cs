/*
 * Hosts the app under UIKit: it surrounds MAUI app creation and the launch callback with start,
 * completion and failure log events, rethrowing any exception after logging it. It also answers
 * memory warnings by logging a warning and forcing a collection of every garbage-collector
 * generation.
 */
using Melreto.Studio.Logging;
using Foundation;

namespace Melreto.Studio;

[Register("AppDelegate")]
public class AppDelegate : MauiUIApplicationDelegate
{
    private static readonly ILogger log = Logger.Create();

    protected override MauiApp CreateMauiApp()
    {
        try
        {
            log.Info("studio_maui_create_app_started");
            var app = MauiProgram.CreateMauiApp();
            log.Info("studio_maui_create_app_completed");
            return app;
        }
        catch (System.Exception ex)
        {
            log.Info("studio_maui_create_app_failed exceptionType=" + ex.GetType().FullName + " exceptionMessage=" + ex.Message);
            log.Exception(ex);
            // A bare throw keeps the original stack trace, so the failure still reaches the
            // runtime after it has been logged.
            throw;
        }
    }

    public override bool FinishedLaunching(UIKit.UIApplication application, Foundation.NSDictionary? launchOptions)
    {
        try
        {
            log.Info("studio_app_delegate_finished_launching_started");
            var result = base.FinishedLaunching(application, launchOptions);
            log.Info($"studio_app_delegate_finished_launching_completed result={result}");
            return result;
        }
        catch (System.Exception ex)
        {
            log.Info("studio_app_delegate_finished_launching_failed exceptionType=" + ex.GetType().FullName + " exceptionMessage=" + ex.Message);
            log.Exception(ex);
            throw;
        }
    }

    public override void OnActivated(UIKit.UIApplication application)
    {
        base.OnActivated(application);
    }

    public override void DidEnterBackground(UIKit.UIApplication application)
    {
        base.DidEnterBackground(application);
    }

    /// <summary>
    /// The Export attribute binds this method to the Objective-C selector, so UIKit calls it when
    /// memory runs low even though it is not an override.
    /// </summary>
    [Export("applicationDidReceiveMemoryWarning:")]
    public void ReceiveMemoryWarning(UIKit.UIApplication application)
    {
        log.Warning("studio_memory_warning_received");
        // Collects from generation 0 up to GC.MaxGeneration, which covers every generation.
        GC.Collect(GC.MaxGeneration);
    }
}
