using System.Runtime.ExceptionServices;
using Foundation;
using Melreto.Infrastructure;
using Melreto.Infrastructure.IOC;
using Melreto.Studio;
using Melreto.Studio.Accounts;
using Melreto.Studio.Analytics;
using Melreto.Studio.Leads;
using Melreto.Studio.Logging;
using Melreto.Studio.Controls;
using Melreto.Studio.Mvvm;
using Melreto.Studio.Navigation;
using Melreto.Studio.Pages;
using Melreto.Studio.Platforms.MacCatalyst.Services;
using Melreto.Studio.Resources.Styles;
using Melreto.Studio.Services;
using Melreto.Studio.Theming;
using Melreto.Studio.ViewModels;
using Melreto.Studio.Web;
using Melreto.Stubs.Apple;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Hosting;

namespace Melreto.Tests.Views;

/// <summary>
/// The Studio composed as AppStartup composes it, on a temporary folder (also HOME, for the keychain
/// stand-in), with analytics pointed at a closed port of this machine. Run executes a test on its own
/// thread, which the Mac stand-in's run loop makes MAUI's main thread.
/// </summary>
internal static class StudioViewsFixture
{
    private static readonly string[] Variables = ["HOME", "MELRETO_POSTHOG_API_HOST"];

    public static void Run(Func<StudioViews, Task> test)
    {
        ExceptionDispatchInfo? failure = null;
        var thread = new Thread(() =>
        {
            var saved = Variables.Select(Environment.GetEnvironmentVariable).ToArray();
            var previousFactory = Logger.Instance.Factory;
            var folder = Directory.CreateTempSubdirectory("melreto-views-").FullName;
            try
            {
                StandInEssentials.Install();
                Environment.SetEnvironmentVariable("HOME", folder);
                Environment.SetEnvironmentVariable("MELRETO_POSTHOG_API_HOST", "http://127.0.0.1:9");
                Compose(folder);
                var views = new StudioViews(NSRunLoop.Current, folder);
                // The program builds its MAUI app on the main thread; so does this thread.
                MauiApp.CreateBuilder().Build();
                // The application's resources, as App sets them: theme colours and the shared styles.
                Application.Current = new Application { Resources = StudioThemeResources.Create(Resolver.Resolve<IThemingService>().CurrentTheme) };
                Application.Current.Resources.MergedDictionaries.Add(new Styles());
                var done = test(views);
                views.RunUntil(() => done.IsCompleted, TimeSpan.FromSeconds(60));
                done.GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                failure = ExceptionDispatchInfo.Capture(ex);
            }
            finally
            {
                Application.Current = null;
                Logger.Instance.Factory = previousFactory;
                for (var index = 0; index < Variables.Length; index++)
                {
                    Environment.SetEnvironmentVariable(Variables[index], saved[index]);
                }

                try
                {
                    Directory.Delete(folder, recursive: true);
                }
                catch (IOException)
                {
                    // The analytics log of the composed Studio may still be written in the background; the folder stays.
                }
            }
        });
        thread.Start();
        thread.Join();
        failure?.Throw();
    }

    private static void Compose(string folder)
    {
        var paths = new ApplicationPaths(Path.Combine(folder, "data"), Path.Combine(folder, "logs"), Path.Combine(folder, "temp"));
        var storage = new MacKeychainEncryptedStorage();
        var http = new SharedHttpClient();
        var analytics = new PostHogAnalyticsService(paths, http);
        Logger.Instance.Factory = new StudioApplicationLoggerFactory(paths.ApplicationLogsPath, analytics);
        Resolver.Initialise(new StudioExportResolver(
            paths,
            storage,
            new MacCatalystStudioPickerService(),
            new MacCatalystStudioNotificationService(),
            new StudioReleaseUpdaterService(http, new Uri("http://127.0.0.1:9/")),
            http,
            new EncryptedAccountAuthenticationStore(storage),
            new EncryptedLeadCaptureStore(storage),
            analytics));
    }
}

internal sealed class StudioViews(NSRunLoop loop, string folder)
{
    public string Folder { get; } = folder;

    /// <summary>The workspace view model as the page's view-model builder makes it.</summary>
    public WorkspaceViewModel CreateWorkspace() => StudioViewModelBuilder.CreateWorkspaceViewModel();

    /// <summary>
    /// The workspace page as the MVVM factory builds it, in a window the navigation service
    /// presents in, as App.CreateWindow sets them up.
    /// </summary>
    public WorkspacePage OpenWorkspacePage()
    {
        var page = Resolver.Resolve<IMvvmFactory>().ResolveView<WorkspaceViewModel, WorkspacePage>();
        var navigation = (NavigationService)Resolver.Resolve<INavigationService>();
        navigation.SetWorkspaceViewModel((WorkspaceViewModel)page.BindingContext);
        navigation.SetWindow(new Window(page));
        return page;
    }

    /// <summary>Taps the sidebar item and waits until its panel is shown.</summary>
    public async Task<TPanel> OpenPanelAsync<TPanel>(WorkspacePage page, string sidebarTitle) where TPanel : View
    {
        var host = page.FindByName<ContentView>("FeaturePanelHost");
        Tap(Descendants(page).OfType<WorkspaceSidebarItemView>().Single(item => item.Title == sidebarTitle));
        await WaitForAsync(() => host.Content is TPanel);
        return (TPanel)host.Content;
    }

    /// <summary>Runs posted work on this thread until the condition holds.</summary>
    public void RunUntil(Func<bool> condition, TimeSpan timeout)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (!condition())
        {
            if (DateTime.UtcNow > deadline)
            {
                throw new TimeoutException("The condition did not come true in time.");
            }

            loop.RunUntil(NSDate.FromTimeIntervalSinceNow(0.02));
        }
    }

    /// <summary>Waits on the loop, so bound values and async handlers run meanwhile.</summary>
    public async Task WaitForAsync(Func<bool> condition, int seconds = 20)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline)
            {
                throw new TimeoutException("The condition did not come true in time.");
            }

            await Task.Delay(20);
        }
    }

    public static IEnumerable<Element> Descendants(IVisualTreeElement element)
        => element.GetVisualChildren().OfType<Element>().SelectMany(child => new[] { child }.Concat(Descendants(child)));

    public static Button Button(IVisualTreeElement root, string text)
        => Descendants(root).OfType<Button>().First(button => button.Text == text);

    /// <summary>Taps a view as the stand-in screen does, through its tap gesture.</summary>
    public static void Tap(View view)
    {
        var send = typeof(TapGestureRecognizer).GetMethod("SendTapped", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!;
        foreach (var tap in view.GestureRecognizers.OfType<TapGestureRecognizer>())
        {
            send.Invoke(tap, [view, null]);
        }
    }
}
