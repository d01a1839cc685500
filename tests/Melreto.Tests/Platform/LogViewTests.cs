/*
 * Checks that a LogView bound to a SessionLogSource renders into a native UITableView whose
 * visible cells hold the source's messages, including entries appended after the view was built.
 * The work runs on a dedicated thread that the test joins. Any exception from that thread is
 * captured and rethrown on the test thread, so xUnit reports it there.
 */
using System.Reflection;
using System.Runtime.ExceptionServices;
using Foundation;
using Melreto.Infrastructure.IOC;
using Melreto.Studio.Controls;
using Melreto.Studio.Handlers;
using Melreto.Studio.Logs;
using Melreto.Studio.Preferences;
using Melreto.Studio.Theming;
using Microsoft.Maui;
using Microsoft.Maui.Hosting;
using Microsoft.Maui.Platform;
using UIKit;

namespace Melreto.Tests.Platform;

/// <summary>Runs on its own thread, which the Mac stand-in's run loop makes MAUI's main thread.</summary>
[Collection(GlobalStateCollection.Name)]
public sealed class LogViewTests
{
    /// <summary>
    /// Composes no assemblies and registers one ThemingService under both theming interfaces,
    /// backed by a preferences file in the given folder, so either interface resolves to the same
    /// instance.
    /// </summary>
    private sealed class ThemingExports(string folder) : AssemblyCompositionExportResolver
    {
        public override IReadOnlyList<Assembly> Assemblies => [];

        protected override void RegisterExternalParts(IExternalPartRegistrar registrar)
        {
            var theming = new ThemingService(new FilePreferencesStore(Path.Combine(folder, "preferences.json")));
            registrar.RegisterSingleton<IMutableThemingService>(theming);
            registrar.RegisterSingleton<IThemingService>(theming);
        }
    }

    [Fact]
    public void LogView_lists_the_entries_of_its_source_in_the_native_table()
    {
        string[] rows = [];
        ExceptionDispatchInfo? failure = null;
        var thread = new Thread(() =>
        {
            try
            {
                rows = ListRows();
            }
            catch (Exception ex)
            {
                // Capturing keeps the original stack trace for the rethrow on the test thread.
                failure = ExceptionDispatchInfo.Capture(ex);
            }
        });
        thread.Start();
        thread.Join();
        failure?.Throw();

        Assert.Equal(["app started", "login failed", "retrying"], rows);
    }

    private static string[] ListRows()
    {
        // Read on the new thread, this is that thread's own loop, which later runs the work queued
        // after the append.
        var loop = NSRunLoop.Current;
        var mauiApp = MauiApp.CreateBuilder().ConfigureMauiHandlers(handlers => handlers.AddHandler<LogView, LogViewHandler>()).Build();
        // Resolver.Initialise replaces process-wide state, which is why the class shares the
        // global-state collection and does not run in parallel with the others in it.
        Resolver.Initialise(new ThemingExports(Directory.CreateTempSubdirectory().FullName));
        var source = new SessionLogSource();
        var start = DateTimeOffset.UtcNow;
        source.Reset(start, [new LogEntry { TimestampUtc = start, Message = "app started" }]);
        var view = new LogView { LogSource = source };
        var table = (UIView)view.ToPlatform(new MauiContext(mauiApp.Services));
        // An 800 by 600 frame plus a layout pass gives the table room to create visible cells.
        table.Frame = new CoreGraphics.CGRect(0, 0, 800, 600);
        table.LayoutIfNeeded();
        // The two entries arrive after the first layout; turning the loop for 0.2 seconds lets the
        // view process that change before the cells are read.
        source.Append([new LogEntry { TimestampUtc = start, Message = "login failed" }, new LogEntry { TimestampUtc = start, Message = "retrying" }]);
        loop.RunUntil(NSDate.FromTimeIntervalSinceNow(0.2));

        var cells = ((UITableView)table.Subviews.Single()).VisibleCells;
        // Each cell's text sits in the single UILabel inside the single UIScrollView of its
        // content view; Single throws if that structure differs.
        return [.. cells.Select(cell => cell.ContentView.Subviews.OfType<UIScrollView>().Single().Subviews.OfType<UILabel>().Single().Text!)];
    }
}
