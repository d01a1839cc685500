/*
 * Writes stored sessions to disk and opens them through a SessionDataSource over a real
 * HostRuntime. The first test loads one session's logs, telemetry and annotations and renders the
 * metrics chart to a Skia surface, counting the FPS line's red pixels. The second test shows the
 * dashboard's visual-tree section and taps a snapshot tab. WriteSession, UseStudioResources,
 * OnMainLoop and StudioParts are internal, so other test classes use them. OnMainLoop turns a
 * dedicated thread's NSRunLoop until the async work finishes or 30 seconds pass, then returns the
 * result or rethrows the failure on the caller.
 */
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text.Json.Nodes;
using Foundation;
using Melreto.Host;
using Melreto.Infrastructure;
using Melreto.Infrastructure.IOC;
using Melreto.Studio.Controls;
using Melreto.Studio.Pages.WorkspacePanels;
using Melreto.Studio.Preferences;
using Melreto.Studio.Services;
using Melreto.Studio.Theming;
using Melreto.Studio.ViewModels;
using Melreto.Tests.Views;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Hosting;
using Microsoft.Maui.Platform;
using SkiaSharp;
using SkiaSharp.Views.Maui.Controls;
using SkiaSharp.Views.Maui.Controls.Hosting;

namespace Melreto.Tests.Session;

/// <summary>
/// A stored session opened in the detail: the data source over a real host runtime on a temporary
/// folder, the session view model it builds and the telemetry panel that shows it. Runs on a
/// thread of its own, which the Mac stand-in's run loop makes MAUI's main thread.
/// </summary>
[Collection(GlobalStateCollection.Name)]
public sealed class SessionDetailTests : IDisposable
{
    /// <summary>
    /// Every timestamp of a written session is an offset from T0: logs at 1 to 9 seconds, samples
    /// at 0 to 10, and the annotation from 4 to 6.
    /// </summary>
    internal static readonly DateTimeOffset T0 = new(2025, 3, 1, 12, 0, 0, TimeSpan.Zero);
    private readonly ApplicationPaths paths;

    public SessionDetailTests()
    {
        var folder = Directory.CreateTempSubdirectory("melreto-session-").FullName;
        paths = new ApplicationPaths(folder, folder, folder);
        // Only the first test reads this folder; the second writes its session into the fixture's
        // folder instead.
        WriteSession(paths, "shop-1");
    }

    public void Dispose() => Directory.Delete(paths.ApplicationDataPath, recursive: true);

    [Fact]
    public void The_detail_loads_logs_telemetry_and_annotations_from_disk_and_the_chart_draws_them()
    {
        var (loadedBefore, logs, samples, annotation, redPixels) = OnMainLoop(async () =>
        {
            var services = MauiApp.CreateBuilder().UseSkiaSharp().Build().Services;
            Resolver.Initialise(new StudioParts(paths));
            var sessions = Resolver.Resolve<ISessionDataSource>();
            sessions.Initialize();
            Assert.True(sessions.TryGetSession("shop-1", out var session));
            // IsSessionContentLoaded starts false, so the content is loaded on demand by the call
            // below.
            var loadedBefore = session.IsSessionContentLoaded;

            // If loading fails, the session's status text becomes the assertion message.
            Assert.True(await session.EnsureFullTelemetrySliceSelectionContentLoadedAsync(), session.SessionContentLoadStatusText);
            // The Studio resources are installed after loading and before the panel is created, so
            // the panel resolves its theme colours and styles.
            UseStudioResources();

            var panel = new SessionTelemetryPanelView { Session = session };
            var chart = (MetricsChartView)panel.FindByName("metricsChart");
            chart.ToPlatform(new MauiContext(services));
            // Arranging the chart to 640 by 220 gives the canvas a size to draw into before its
            // surface is snapshotted.
            chart.Handler!.PlatformArrange(new Rect(0, 0, 640, 220));
            using var image = ((SKCanvasSurface)chart.Handler.PlatformView!).Surface!.Snapshot();
            using var bitmap = SKBitmap.FromImage(image);
            // Counts strongly red pixels. The FPS channel's colour is #FF0000, so more than 100 of
            // them means the line was drawn.
            var redPixels = bitmap.Pixels.Count(pixel => pixel.Red > 200 && pixel.Green < 60 && pixel.Blue < 60);
            return (loadedBefore, session.LogSource.Count, chart.ChartState!.Metrics.Count, session.AnnotationRecords.Single().Label, redPixels);
        });

        Assert.False(loadedBefore);
        // 9 logs and 11 samples match WriteSession's ranges of 1 to 9 and 0 to 10, and "Checkout"
        // is its only annotation.
        Assert.Equal((9, 11, "Checkout"), (logs, samples, annotation));
        Assert.True(redPixels > 100, $"{redPixels} pixels of the FPS line");
    }

    [Fact]
    public void The_dashboards_visual_tree_section_lists_the_snapshots_and_a_tapped_tab_shows_its_elements()
    {
        StudioViewsFixture.Run(async views =>
        {
            var data = new ApplicationPaths(Path.Combine(views.Folder, "data"), views.Folder, views.Folder);
            // Two snapshots: home captured at T0 plus 2 seconds, cart at T0 plus 5, so cart is the
            // newer one.
            WriteSession(data, "shop-1", [Tree("home", 2, "home-page"), Tree("cart", 5, "cart-page")]);
            var workspace = views.CreateWorkspace();
            Resolver.Resolve<ISessionDataSource>().Initialize();
            workspace.Dashboard.Initialize();
            var panel = new DashboardPanelView(workspace);
            var session = workspace.Dashboard.FilteredSessions.Single();
            workspace.Dashboard.SelectSingleSession(session);
            var section = StudioViews.Descendants(panel).OfType<DashboardSessionVisualTreeSnapshotsDetailView>().Single();
            // Tabs are Borders bound to a snapshot view model. They are looked up anew on each
            // call because they appear asynchronously.
            IEnumerable<Border> Tabs() => StudioViews.Descendants(section).OfType<Border>().Where(tab => tab.BindingContext is SessionVisualTreeSnapshotViewModel);
            await views.WaitForAsync(() => Tabs().Count() == 2);

            // The newest snapshot opens selected; a tap on the other tab selects that one.
            StudioViews.Tap(Tabs().First());

            // After the tap on home, the screenshot view shows only home's root node, home-page.
            Assert.Equal("home", session.SelectedVisualTreeSnapshotId);
            var screenshot = StudioViews.Descendants(section).OfType<VisualTreeScreenshotView>().Single();
            Assert.Equal(["home-page"], screenshot.Nodes!.Select(node => node.NodeId));
        });
    }

    /// <summary>
    /// Builds a snapshot with a single ContentPage root whose id is pageId, captured second seconds
    /// after T0.
    /// </summary>
    private static SessionVisualTreeSnapshot Tree(string snapshotId, int second, string pageId) => new()
    {
        SnapshotId = snapshotId,
        CapturedAtUtc = T0.AddSeconds(second),
        RootScope = "currentPage",
        NodeCount = 1,
        Payload = new JsonObject { ["root"] = new JsonObject { ["id"] = pageId, ["type"] = "ContentPage" } },
    };

    /// <summary>
    /// The theme colours and styles the Studio's App puts in its resources.
    /// </summary>
    internal static void UseStudioResources()
    {
        // Built from whatever theme is current, with the Studio's styles merged in. Replacing
        // Application.Current affects the whole process.
        var resources = StudioThemeResources.Create(Resolver.Resolve<IThemingService>().CurrentTheme);
        resources.MergedDictionaries.Add(new Melreto.Studio.Resources.Styles.Styles());
        Application.Current = new Application { Resources = resources };
    }

    internal static void WriteSession(IApplicationPaths paths, string sessionId, IReadOnlyList<SessionVisualTreeSnapshot>? visualTrees = null)
    {
        // The session folder is derived from the captures root, the app id and the session id, and
        // the summary and the content are written to it separately.
        var root = SessionImageArtifactPath.ResolveSessionCapturesRootPath(paths);
        var snapshot = new AppSessionSnapshot
        {
            SessionId = sessionId,
            AppId = "com.example.shop",
            ClientName = "Shop",
            Status = "completed",
            IsHistorical = true,
            CreatedUtc = T0,
            LastUpdatedUtc = T0.AddSeconds(10),
            Logs = Enumerable.Range(1, 9).Select(second => new LogEntry { TimestampUtc = T0.AddSeconds(second), StreamId = "sdk", Tag = "APP", Message = $"I/APP(1): step {second}" }).ToArray(),
            MetricChannels = [new SessionMetricChannel { ChannelId = 1, Name = "FPS", ColorHex = "#FF0000" }],
            Metrics = Enumerable.Range(0, 11).Select(second => new SessionMetricSample(1, T0.AddSeconds(second), 60 - second)).ToArray(),
            Annotations = [new SessionAnnotation { AnnotationId = "range", StartUtc = T0.AddSeconds(4), EndUtc = T0.AddSeconds(6), Label = "Checkout" }],
            VisualTreeSnapshots = visualTrees ?? []
        };
        // The ! asserts the resolved path is not null for these ids.
        var folder = SessionImageArtifactPath.ResolveSessionDirectoryPath(root, snapshot.AppId, sessionId)!;
        SessionFolder.WriteSummary(folder, snapshot);
        SessionFolder.WriteContent(folder, snapshot);
    }

    internal static T OnMainLoop<T>(Func<Task<T>> body)
    {
        T result = default!;
        ExceptionDispatchInfo? failure = null;
        var thread = new Thread(() =>
        {
            try
            {
                // Read on the new thread, this is that thread's own run loop.
                var loop = NSRunLoop.Current;
                // body starts on this thread, and its queued continuations run only while the loop
                // is turned below, in 20 ms slices.
                var task = body();
                var deadline = DateTime.UtcNow.AddSeconds(30);
                while (!task.IsCompleted && DateTime.UtcNow < deadline)
                {
                    loop.RunUntil(NSDate.FromTimeIntervalSinceNow(0.02));
                }

                // An unfinished task becomes a TimeoutException after 30 seconds; GetResult
                // rethrows a failed task's own exception, not an AggregateException.
                result = task.IsCompleted ? task.GetAwaiter().GetResult() : throw new TimeoutException("The main loop's work did not finish.");
            }
            catch (Exception ex)
            {
                failure = ExceptionDispatchInfo.Capture(ex);
            }
        });
        thread.Start();
        thread.Join();
        // Rethrows on the calling thread with the original stack trace.
        failure?.Throw();
        return result;
    }

    /// <summary>
    /// The parts the Studio's export resolver gives the session detail: the host runtime from the
    /// host assembly, theming, preferences and the session data source over them.
    /// </summary>
    internal sealed class StudioParts(IApplicationPaths paths) : AssemblyCompositionExportResolver
    {
        /// <summary>
        /// Composes the assembly holding HostRuntime, so the runtime and the known-app store
        /// resolve from there.
        /// </summary>
        public override IReadOnlyList<Assembly> Assemblies => [typeof(HostRuntime).Assembly];

        protected override void RegisterExternalParts(IExternalPartRegistrar registrar)
        {
            // Theming and preferences share one store over studio-preferences.json in the data
            // path.
            var store = new FilePreferencesStore(Path.Combine(paths.ApplicationDataPath, "studio-preferences.json"));
            var theming = new ThemingService(store);
            var preferences = new UserPreferences(store);
            registrar.RegisterSingleton(paths);
            registrar.RegisterSingleton<IMutableThemingService>(theming);
            registrar.RegisterSingleton<IThemingService>(theming);
            registrar.RegisterSingleton<IUserPreferences>(preferences);
            // Registered through a factory, so the data source is built only when resolved, after
            // the composition can supply HostRuntime and IKnownAppStore.
            registrar.RegisterSingleton<ISessionDataSource>(() => new SessionDataSource(
                Resolver.Resolve<HostRuntime>(),
                new KnownAppsDataSource(Resolver.Resolve<IKnownAppStore>(), paths),
                theming,
                preferences));
        }
    }
}
