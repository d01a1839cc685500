/*
 * Builds the dashboard view model the way the app does and checks listing, filtering, bulk delete,
 * auto-cleanup and the saved-details draft. The resolver it is built from holds the host
 * assembly's exports plus preferences, theming, picker, known-apps, session-data and cloud
 * services. It works over a temporary folder seeded with four sessions of varying age, tags and
 * pinning. Each test runs through OnDashboardAsync on the main thread. That method initialises the
 * resolver, the session data source and the dashboard in that order, and after the body shuts the
 * dashboard down and disposes the data source even when the body fails. Because the resolver is
 * static, the class sits in the global-state collection.
 */
using System.Reflection;
using Melreto.Host;
using Melreto.Infrastructure;
using Melreto.Infrastructure.IOC;
using Melreto.Studio.Accounts;
using Melreto.Studio.Analytics;
using Melreto.Studio.Mvvm;
using Melreto.Studio.Platforms.MacCatalyst.Services;
using Melreto.Studio.Preferences;
using Melreto.Studio.Services;
using Melreto.Studio.Theming;
using Melreto.Studio.ViewModels;
using Melreto.Studio.Web;
using Melreto.Stubs.Apple;
using Melreto.Tests.Cloud;

namespace Melreto.Tests.Dashboard;

/// <summary>
/// The dashboard as StudioViewModelBuilder builds it from the resolver, over a real host runtime on a
/// temporary folder of sessions written here, run on the stand-in's main thread.
/// </summary>
[Collection(GlobalStateCollection.Name)]
public sealed class DashboardViewModelTests : IDisposable
{
    /// <summary>
    /// Captured once so every session's age is counted from the same instant.
    /// </summary>
    private static readonly DateTimeOffset Now = DateTimeOffset.UtcNow;
    private readonly ApplicationPaths paths;
    private readonly string root;

    public DashboardViewModelTests()
    {
        // One temporary folder serves as all three application paths.
        var folder = Directory.CreateTempSubdirectory("melreto-dashboard-").FullName;
        paths = new ApplicationPaths(folder, folder, folder);
        root = SessionImageArtifactPath.ResolveSessionCapturesRootPath(paths);
        // Seeded sessions: shop-new (1 day, tag Checkout), shop-old (60 days, tag login),
        // notes-new (2 days, tag checkout-flow) and notes-pinned (90 days, pinned, no tags).
        WriteSession("shop-new", "com.example.shop", days: 1, ["Checkout"]);
        WriteSession("shop-old", "com.example.shop", days: 60, ["login"]);
        WriteSession("notes-new", "com.example.notes", days: 2, ["checkout-flow"]);
        WriteSession("notes-pinned", "com.example.notes", days: 90, [], isPinned: true);
        StandInEssentials.Install();
    }

    /// <summary>
    /// Removes the whole temporary folder, sessions and preferences file included.
    /// </summary>
    public void Dispose() => Directory.Delete(paths.ApplicationDataPath, recursive: true);

    [Fact]
    public Task Lists_the_stored_sessions_and_filters_them_by_app_and_tag() => OnDashboardAsync(dashboard =>
    {
        Assert.Equal(["notes-new", "notes-pinned", "shop-new", "shop-old"], ListedIds(dashboard));

        dashboard.ApplyFilters(new DashboardSessionFilterCriteria { AppIds = ["com.example.shop"] });
        Assert.Equal(["shop-new", "shop-old"], ListedIds(dashboard));

        // "checkout" is expected to match both "Checkout" and "checkout-flow", and no other
        // session.
        dashboard.ApplyFilters(new DashboardSessionFilterCriteria { TagsQuery = "checkout" });
        Assert.Equal(["notes-new", "shop-new"], ListedIds(dashboard));
        // The grouped view must hold the same two sessions as the filtered list.
        Assert.Equal(2, dashboard.GroupedSessions.Sum(group => group.Count));

        dashboard.ClearFilters();
        Assert.Equal(4, dashboard.FilteredSessions.Count);
        return Task.CompletedTask;
    });

    [Fact]
    public Task Bulk_deletes_the_selected_sessions_with_progress() => OnDashboardAsync(async dashboard =>
    {
        // SelectSingleSession sets the selection and the toggle adds a second session, so two are
        // selected in this order.
        dashboard.SelectSingleSession(Listed(dashboard, "shop-new"));
        dashboard.ToggleSessionSelection(Listed(dashboard, "notes-new"));
        var reports = new List<DashboardBulkDeleteProgress>();

        var result = await dashboard.DeleteSelectedSessionsAsync(new RecordingProgress(reports));

        Assert.True(result.IsSuccess, result.Message);
        // One report per session as (index, total, id) in selection order, then a final report
        // with a null id once both are done.
        Assert.Equal([new(0, 2, "shop-new"), new(1, 2, "notes-new"), new(2, 2, null)], reports);
        Assert.Equal(["notes-pinned", "shop-old"], ListedIds(dashboard));
        Assert.Equal(0, dashboard.SelectedSessionCount);
        Assert.False(Directory.Exists(SessionImageArtifactPath.ResolveSessionDirectoryPath(root, "com.example.shop", "shop-new")));
    });

    [Fact]
    public Task Applies_the_auto_cleanup_plan_to_old_unpinned_sessions() => OnDashboardAsync(dashboard =>
    {
        var draft = dashboard.CreateCleanupOptionsDraft();
        draft.IsAutoCleanupEnabled = true;
        // With 28-day retention only shop-old (60 days) is eligible: notes-pinned is older but
        // pinned, and the other two are 1–2 days old.
        draft.SelectedRetentionOption = draft.RetentionOptions.Single(option => option.Days == 28);
        Assert.Equal(1, draft.EligibleCleanupSessionCount);

        // The draft is saved first so ApplySessionAutoCleanup uses the 28-day plan.
        draft.Save();
        var result = dashboard.ApplySessionAutoCleanup();

        Assert.True(result.IsSuccess, result.Message);
        Assert.Equal(["notes-new", "notes-pinned", "shop-new"], ListedIds(dashboard));
        Assert.False(Directory.Exists(SessionImageArtifactPath.ResolveSessionDirectoryPath(root, "com.example.shop", "shop-old")));
        return Task.CompletedTask;
    });

    [Fact]
    public Task A_stored_session_opens_with_its_saved_details_as_an_unchanged_draft() => OnDashboardAsync(dashboard =>
    {
        var session = Listed(dashboard, "shop-new");
        Assert.Equal("Checkout", session.EditableTagsText);
        // The draft starts from the saved tags, so with nothing edited there is nothing to save.
        Assert.False(session.CanSaveMetadata);
        return Task.CompletedTask;
    });

    /// <summary>
    /// Builds the resolver and the dashboard the way the app starts them, then runs the body.
    /// </summary>
    private Task OnDashboardAsync(Func<DashboardViewModel, Task> body) => CloudTestEnvironment.OnMainThreadAsync(async () =>
    {
        // A new export resolver over this test's folder replaces the static one left by any
        // earlier test.
        Resolver.Initialise(new DashboardExports(paths));
        var sessions = Resolver.Resolve<ISessionDataSource>();
        sessions.Initialize();
        var dashboard = StudioViewModelBuilder.CreateDashboardViewModel();
        dashboard.Initialize();
        try
        {
            await body(dashboard);
        }
        finally
        {
            dashboard.Shutdown();
            sessions.Dispose();
        }
    });

    /// <summary>
    /// Sorted so the assertions do not depend on the dashboard's listing order.
    /// </summary>
    private static IEnumerable<string> ListedIds(DashboardViewModel dashboard) => dashboard.FilteredSessions.Select(session => session.SessionId).Order();

    /// <summary>
    /// Single fails the test if the session is missing or listed twice.
    /// </summary>
    private static SessionViewModel Listed(DashboardViewModel dashboard, string sessionId) => dashboard.FilteredSessions.Single(session => session.SessionId == sessionId);

    /// <summary>
    /// Each session is created the given number of days before Now, last updated ten minutes later,
    /// with one log entry, and written as summary and content files.
    /// </summary>
    private void WriteSession(string sessionId, string appId, int days, string[] tags, bool isPinned = false)
    {
        var snapshot = new AppSessionSnapshot
        {
            SessionId = sessionId,
            AppId = appId,
            ClientName = appId,
            Status = "completed",
            IsHistorical = true,
            IsPinned = isPinned,
            Tags = tags,
            CreatedUtc = Now.AddDays(-days),
            LastUpdatedUtc = Now.AddDays(-days).AddMinutes(10),
            Logs = [new LogEntry { TimestampUtc = Now.AddDays(-days), Tag = "APP", Message = "started" }]
        };
        var folder = SessionImageArtifactPath.ResolveSessionDirectoryPath(root, appId, sessionId)!;
        SessionFolder.WriteSummary(folder, snapshot);
        SessionFolder.WriteContent(folder, snapshot);
    }

    /// <summary>
    /// The dashboard's services as StudioExportResolver registers them, over the host assembly's exports.
    /// </summary>
    private sealed class DashboardExports(IApplicationPaths paths) : AssemblyCompositionExportResolver
    {
        /// <summary>
        /// Parts are discovered only in the host runtime's assembly; everything else the dashboard
        /// needs is registered below.
        /// </summary>
        public override IReadOnlyList<Assembly> Assemblies => [typeof(HostRuntime).Assembly];

        protected override void RegisterExternalParts(IExternalPartRegistrar registrar)
        {
            // The preferences file lives in the temporary folder, and user preferences and theming
            // share one store over it.
            var store = new FilePreferencesStore(Path.Combine(paths.ApplicationDataPath, "studio-preferences.json"));
            var preferences = new UserPreferences(store);
            var theming = new ThemingService(store);
            var http = new SharedHttpClient();
            registrar.RegisterSingleton(paths);
            registrar.RegisterSingleton<IUserPreferences>(preferences);
            registrar.RegisterSingleton<IStudioPickerService>(new MacCatalystStudioPickerService());
            // The known-apps and session data sources are registered as factories, so the exports
            // they need are resolved only when first asked for.
            registrar.RegisterSingleton<IKnownAppsDataSource>(() => new KnownAppsDataSource(GetExportedValue<IKnownAppStore>(), paths));
            registrar.RegisterSingleton<ISessionDataSource>(() => new SessionDataSource(GetExportedValue<HostRuntime>(), GetExportedValue<IKnownAppsDataSource>(), theming, preferences));
            // The cloud service gets its own in-memory encrypted storage, so no account state is
            // shared with other tests.
            registrar.RegisterSingleton<ISharedSessionCloudService>(new SharedSessionCloudService(
                new EncryptedAccountAuthenticationStore(new CloudTestEnvironment.MemoryEncryptedStorage()), http, new PostHogAnalyticsService(paths, http)));
        }
    }

    /// <summary>
    /// Appends each report at once on the caller's thread, unlike Progress&lt;T&gt;, which posts to
    /// a captured context, so the list is complete when the delete returns.
    /// </summary>
    private sealed class RecordingProgress(List<DashboardBulkDeleteProgress> reports) : IProgress<DashboardBulkDeleteProgress>
    {
        public void Report(DashboardBulkDeleteProgress value) => reports.Add(value);
    }
}
