/*
 * Drives the dashboard panel over sessions written to disk inside StudioViewsFixture.Run. The
 * first test selects two of three sessions and deletes them through the shortcut path, in a window
 * whose alert service records each alert and accepts it. The second test checks that a metadata
 * update raised before a delete does not bring the session back once the refresh runs. What
 * remains is read from the HostRuntime in the first test and from the data source's snapshot in
 * the second.
 */
using Melreto.Host;
using Melreto.Infrastructure;
using Melreto.Infrastructure.IOC;
using Melreto.Studio.Navigation;
using Melreto.Studio.Pages.WorkspacePanels;
using Melreto.Studio.Services;
using Melreto.Stubs.Apple;
using Melreto.Tests.Views;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Handlers;

namespace Melreto.Tests.Session;

/// <summary>
/// The dashboard panel over the Studio's exports, in a window whose alerts the test answers.
/// </summary>
[Collection(GlobalStateCollection.Name)]
public sealed class DashboardDeleteTests
{
    [Fact]
    public void Delete_removes_the_selected_sessions_once_the_confirmation_is_accepted()
    {
        var alerts = new List<string>();
        string[] remaining = [];
        StudioViewsFixture.Run(async views =>
        {
            // Sessions go into a data subfolder of the fixture's folder before the workspace is
            // created, so they are on disk when the data source initialises.
            var data = new ApplicationPaths(Path.Combine(views.Folder, "data"), views.Folder, views.Folder);
            SessionDetailTests.WriteSession(data, "shop-1");
            SessionDetailTests.WriteSession(data, "shop-2");
            SessionDetailTests.WriteSession(data, "shop-3");
            var workspace = views.CreateWorkspace();
            // The data source is initialised before the dashboard, and only then are sessions read
            // from FilteredSessions.
            Resolver.Resolve<ISessionDataSource>().Initialize();
            workspace.Dashboard.Initialize();
            var panel = new DashboardPanelView(workspace);
            // The confirmation alert is shown through this window and answered yes, which the
            // delete needs before it proceeds.
            ShowInWindow(panel, alerts);
            var sessions = workspace.Dashboard.FilteredSessions;
            // SelectSingleSession replaces the selection and ToggleSessionSelection adds to it,
            // leaving shop-1 and shop-2 selected.
            workspace.Dashboard.SelectSingleSession(sessions.Single(session => session.SessionId == "shop-1"));
            workspace.Dashboard.ToggleSessionSelection(sessions.Single(session => session.SessionId == "shop-2"));

            // By the time this completes, the confirmation has been accepted and the deletion
            // done, so the runtime can be queried right away.
            await panel.DeleteSelectedSessionsFromShortcutAsync();

            remaining = [.. Resolver.Resolve<HostRuntime>().GetSessionSummaries().Select(summary => summary.SessionId)];
        });

        Assert.Equal(["shop-3"], remaining);
        // A single alert covers both sessions, and its title starts with "Delete Sessions".
        Assert.StartsWith("Delete Sessions", Assert.Single(alerts));
    }

    [Fact]
    public void Session_deleted_while_its_update_waits_for_the_refresh_stays_deleted()
    {
        string[] listed = [];
        StudioViewsFixture.Run(async views =>
        {
            var data = new ApplicationPaths(Path.Combine(views.Folder, "data"), views.Folder, views.Folder);
            SessionDetailTests.WriteSession(data, "shop-1");
            views.CreateWorkspace();
            var sessions = Resolver.Resolve<ISessionDataSource>();
            sessions.Initialize();

            // The pin raises an update that waits for the next refresh; the delete comes first.
            Assert.True(Resolver.Resolve<HostRuntime>().UpdateSessionMetadata("shop-1", true, [], string.Empty, null).IsSuccess);
            Assert.True(sessions.DeleteSession("shop-1").IsSuccess);
            // The one-second wait gives the pending update time to reach a refresh; if it re-added
            // the session, shop-1 would appear in the snapshot.
            await Task.Delay(1000);

            listed = [.. sessions.GetSnapshot().Select(session => session.SessionId)];
        });

        Assert.Empty(listed);
    }

    /// <summary>
    /// A window for the panel, its page on the stand-in's view handler; the person at the screen
    /// accepts every alert.
    /// </summary>
    private static void ShowInWindow(View panel, List<string> alerts)
    {
        // Builds the window with handlers set by hand over a MAUI context whose services are the
        // answering provider below.
        var page = new ContentPage { Content = panel };
        var window = new Window(page);
        // The context's services answer only the DisplayAlert key, so every alert shown through
        // this window is recorded and accepted.
        var context = new MauiContext(new AnsweringServices(new ServiceCollection().BuildServiceProvider(), alerts));
        var windowHandler = new AnsweringWindowHandler();
        windowHandler.SetMauiContext(context);
        window.Handler = windowHandler;
        var pageHandler = new StandInViewHandler();
        pageHandler.SetMauiContext(context);
        page.Handler = pageHandler;
        ((NavigationService)Resolver.Resolve<INavigationService>()).SetWindow(window);
    }

    /// <summary>
    /// Uses MAUI's standard window mappers but creates a bare UIWindow as the platform element.
    /// </summary>
    private sealed class AnsweringWindowHandler() : WindowHandler(Mapper, CommandMapper)
    {
        protected override object CreatePlatformElement() => new UIKit.UIWindow();
    }

    private sealed class AnsweringServices(IServiceProvider inner, List<string> alerts) : IKeyedServiceProvider
    {
        public object? GetService(Type serviceType) => inner.GetService(serviceType);

        /// <summary>
        /// For the DisplayAlert key, returns a callback that records "title: message" and completes
        /// with true, as if the user accepted; any other key yields null.
        /// </summary>
        public object? GetKeyedService(Type serviceType, object? serviceKey) => serviceKey is "Microsoft.Maui.Controls.DisplayAlert"
            ? (Func<Page, AlertArguments, Task<bool>>)((_, alert) =>
            {
                alerts.Add($"{alert.Title}: {alert.Message}");
                return Task.FromResult(true);
            })
            : null;

        /// <summary>
        /// Turns a null from GetKeyedService into an exception naming the type and key.
        /// </summary>
        public object GetRequiredKeyedService(Type serviceType, object? serviceKey)
            => GetKeyedService(serviceType, serviceKey) ?? throw new InvalidOperationException($"No service {serviceType} for key {serviceKey}.");
    }
}
