/*
 * Turns navigation requests into page changes on one MAUI window. Workspace panel routes reuse or
 * build the workspace root page and pass it the route. Dialog and sheet routes first make sure
 * that root exists on a chosen panel, then push a modal page onto it. Pop and PopToRoot unwind the
 * stacks. SetWindow must run before any request can succeed. The workspace view model comes from
 * SetWorkspaceViewModel or is captured when the root page is first resolved. After a successful
 * panel route, an analytics page view is recorded unless its path matches the last one recorded.
 */
using Melreto.Infrastructure.IOC;
using Melreto.Studio.Analytics;
using Melreto.Studio.Mvvm;
using Melreto.Studio.Pages;
using Melreto.Studio.Routing;
using Melreto.Studio.Services;
using Melreto.Studio.ViewModels;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using System.Runtime.CompilerServices;

namespace Melreto.Studio.Navigation;

internal sealed class NavigationService : INavigationService
{
    /// <summary>
    /// Resolves the workspace page the first time it is built, and the app install info page.
    /// </summary>
    private readonly IMvvmFactory mvvmFactory;
    private readonly IOperationProgressRegistry operationProgressRegistry;
    private readonly IStudioAnalyticsService analyticsService;
    /// <summary>
    /// Stays null until SetWorkspaceViewModel runs or CreateWorkspacePage captures it. Once set,
    /// every newly built workspace page is bound to this same instance.
    /// </summary>
    private WorkspaceViewModel? workspaceViewModel;
    /// <summary>
    /// Path of the last page view sent to analytics. It starts null, so the first panel visit is
    /// always recorded.
    /// </summary>
    private string? lastCapturedWorkspacePanelPath;

    public NavigationService(IMvvmFactory mvvmFactory, IOperationProgressRegistry operationProgressRegistry, IStudioAnalyticsService analyticsService)
    {
        this.mvvmFactory = mvvmFactory ?? throw new ArgumentNullException(nameof(mvvmFactory));
        this.operationProgressRegistry = operationProgressRegistry ?? throw new ArgumentNullException(nameof(operationProgressRegistry));
        this.analyticsService = analyticsService ?? throw new ArgumentNullException(nameof(analyticsService));
    }

    public Window? Window { get; private set; }

    /// <summary>
    /// Used by the modal builders and session lookup. It throws instead of returning null, so a
    /// lookup by sessionId before the view model exists fails loudly rather than returning false.
    /// </summary>
    private WorkspaceViewModel WorkspaceViewModel
        => workspaceViewModel ?? throw new InvalidOperationException("WorkspaceViewModel has not been assigned to NavigationService.");

    public void SetWindow(Window window)
        => Window = window;

    internal void SetWorkspaceViewModel(WorkspaceViewModel workspaceViewModel)
        => this.workspaceViewModel = workspaceViewModel ?? throw new ArgumentNullException(nameof(workspaceViewModel));

    /// <summary>
    /// Returns true only when the chosen handler reports that navigation took place. Routes not
    /// listed in the switch return false.
    /// </summary>
    public async Task<bool> Navigate(
        NavigationRoute route,
        object? parameter = null,
        IReadOnlyDictionary<string, string>? arguments = null,
        NavigationRequestSource requestSource = NavigationRequestSource.InApp,
        [CallerMemberName] string context = "",
        [CallerFilePath] string filePath = "",
        CancellationToken cancellationToken = default)
    {
        // An off-thread call re-enters Navigate on the main thread, where this check passes and
        // the request runs normally, because page and navigation-stack changes are made there.
        if (!MainThread.IsMainThread)
            return await MainThread.InvokeOnMainThreadAsync(() =>
                Navigate(route, parameter, arguments, requestSource, context, filePath, cancellationToken));

        // The token is checked once, before any handler starts. It is not passed on, so cancelling
        // later does not stop a push already under way.
        cancellationToken.ThrowIfCancellationRequested();

        // Each panel route, SessionDetail included, goes through the workspace root with its route
        // attached as "__route". The other routes push a modal over a fixed panel or pop. The
        // sheet lambdas run only after the session resolves and the root exists, so
        // WorkspaceViewModel is set by then.
        var result = route switch
        {
            NavigationRoute.Apps => await NavigateToWorkspaceAsync(route, parameter, arguments),
            NavigationRoute.Dashboard => await NavigateToWorkspaceAsync(route, parameter, arguments),
            NavigationRoute.Tools => await NavigateToWorkspaceAsync(route, parameter, arguments),
            NavigationRoute.Profile => await NavigateToWorkspaceAsync(route, parameter, arguments),
            NavigationRoute.Settings => await NavigateToWorkspaceAsync(route, parameter, arguments),
            NavigationRoute.PairingDialog => await NavigateToPairingAsync(),
            NavigationRoute.SessionFiltersDialog => await NavigateToSessionFiltersAsync(arguments),
            NavigationRoute.SessionCleanupOptionsDialog => await NavigateToSessionCleanupOptionsAsync(),
            NavigationRoute.SessionAnnotationDialog => await NavigateToSessionAnnotationAsync(arguments),
            NavigationRoute.SessionDetail => await NavigateToWorkspaceAsync(route, parameter, arguments),
            NavigationRoute.DeviceProperties => await NavigateToDevicePropertiesAsync(parameter, arguments),
            NavigationRoute.ToolsExplorerDialog => await NavigateToToolsExplorerAsync(),
            NavigationRoute.McpAuditLogDialog => await NavigateToMcpAuditLogAsync(arguments),
            NavigationRoute.AppInstallInfoDialog => await NavigateToAppInstallInfoAsync(),
            NavigationRoute.OperationProgressDialog => await NavigateToOperationProgressAsync(arguments),
            NavigationRoute.SessionArchiveBreakdownSheet => await NavigateToSessionSheetAsync(parameter, arguments, session => new SessionArchiveBreakdownPage(session)),
            NavigationRoute.SessionExportSheet => await NavigateToSessionSheetAsync(parameter, arguments, session => new SessionExportPage(WorkspaceViewModel.Dashboard, session, WorkspaceViewModel.Tools.VisualTree.ShowToastAsync)),
            NavigationRoute.SessionPropertiesSheet => await NavigateToSessionSheetAsync(parameter, arguments, session => new SessionPropertiesPage(WorkspaceViewModel.Dashboard, session, WorkspaceViewModel.Tools.VisualTree.ShowToastAsync)),
            NavigationRoute.Pop => await PopAsync(),
            NavigationRoute.PopToRoot => await PopToRootAsync(),
            _ => false
        };

        // Only panel routes map to a page view. For example, SessionDetail is recorded as
        // /dashboard, and dialog routes record nothing.
        if (result)
            CaptureWorkspacePanelPageView(route);

        return result;
    }

    /// <summary>
    /// Parameters are applied before the page is assigned, so the view model already holds them
    /// when the page becomes the window's root. The method completes synchronously; the Task only
    /// fits the async callers.
    /// </summary>
    private Task<bool> NavigateToRootAsync(
        Page rootPage,
        object? parameter,
        IReadOnlyDictionary<string, string>? arguments)
    {
        ArgumentNullException.ThrowIfNull(rootPage);

        if (Window is null)
            return Task.FromResult(false);

        ApplyParameters(rootPage, parameter, arguments);
        Window.Page = rootPage;
        return Task.FromResult(true);
    }

    /// <summary>
    /// A successful root check is all a panel route needs, because the route reaches the page's
    /// view model as the "__route" argument.
    /// </summary>
    private async Task<bool> NavigateToWorkspaceAsync(
        NavigationRoute route,
        object? parameter,
        IReadOnlyDictionary<string, string>? arguments)
    {
        if (!await EnsureWorkspaceRootAsync(route, parameter, arguments, applyParameters: true))
            return false;

        return true;
    }

    private async Task<bool> NavigateToSessionFiltersAsync(IReadOnlyDictionary<string, string>? arguments)
    {
        // Only "__route"=Dashboard goes to the root. The caller's arguments are used solely to
        // build the filter draft.
        if (!await EnsureWorkspaceRootAsync(NavigationRoute.Dashboard, parameter: null, arguments: null, applyParameters: true))
            return false;

        // The page is read again because EnsureWorkspaceRootAsync may just have replaced it.
        if (Window?.Page is not Page currentPage)
            return false;

        var criteria = DashboardFilterRouteParameters.Parse(arguments);
        var modalPage = new SessionFiltersPage(
            WorkspaceViewModel.Dashboard.CreateFilterDraft(criteria),
            Resolver.Resolve<IRoutingService>());
        await currentPage.Navigation.PushModalAsync(modalPage);
        return true;
    }

    private async Task<bool> NavigateToPairingAsync()
    {
        // With applyParameters false, an existing workspace keeps its current panel. The modal is
        // backed by the Apps view model even though the root route named is Dashboard.
        if (!await EnsureWorkspaceRootAsync(NavigationRoute.Dashboard, parameter: null, arguments: null, applyParameters: false))
            return false;

        if (Window?.Page is not Page currentPage)
            return false;

        var modalPage = new PairingPage(
            WorkspaceViewModel.Apps,
            Resolver.Resolve<IRoutingService>());
        await currentPage.Navigation.PushModalAsync(modalPage);
        return true;
    }

    private async Task<bool> NavigateToSessionCleanupOptionsAsync()
    {
        // Switches an existing workspace to Dashboard before the cleanup options modal opens over
        // it.
        if (!await EnsureWorkspaceRootAsync(NavigationRoute.Dashboard, parameter: null, arguments: null, applyParameters: true))
            return false;

        if (Window?.Page is not Page currentPage)
            return false;

        var modalPage = new SessionCleanupOptionsPage(
            WorkspaceViewModel.Dashboard.CreateCleanupOptionsDraft(),
            WorkspaceViewModel.Dashboard);
        await currentPage.Navigation.PushModalAsync(modalPage);
        return true;
    }

    private async Task<bool> NavigateToDevicePropertiesAsync(object? parameter, IReadOnlyDictionary<string, string>? arguments)
    {
        // The session is resolved before the root is checked. A lookup by sessionId therefore
        // needs the workspace view model to exist already, and a failed lookup leaves the window
        // untouched.
        if (!TryResolveSession(parameter, arguments, out var session) || session is null)
            return false;

        // Device properties are refused for live sessions.
        if (session.IsLive)
            return false;

        if (!await EnsureWorkspaceRootAsync(NavigationRoute.Dashboard, parameter: null, arguments: null, applyParameters: false))
            return false;

        if (Window?.Page is not Page currentPage)
            return false;

        var modalPage = new DevicePropertiesPage(session);
        // The caller's parameter and arguments go to the modal's view model, not to the root.
        ApplyParameters(modalPage, parameter, arguments);
        await currentPage.Navigation.PushModalAsync(modalPage, animated: false);
        return true;
    }

    /// <summary>
    /// A sheet about one session (by parameter or sessionId argument) over the Dashboard panel.
    /// </summary>
    private async Task<bool> NavigateToSessionSheetAsync(
        object? parameter,
        IReadOnlyDictionary<string, string>? arguments,
        Func<SessionViewModel, Page> createPage)
    {
        // As with device properties, a missing session returns false before any page changes.
        if (!TryResolveSession(parameter, arguments, out var session) || session is null)
            return false;

        if (!await EnsureWorkspaceRootAsync(NavigationRoute.Dashboard, parameter: null, arguments: null, applyParameters: false))
            return false;

        if (Window?.Page is not Page currentPage)
            return false;

        await currentPage.Navigation.PushModalAsync(createPage(session), animated: false);
        return true;
    }

    private async Task<bool> NavigateToSessionAnnotationAsync(IReadOnlyDictionary<string, string>? arguments)
    {
        var sessionDataSource = Resolver.Resolve<ISessionDataSource>();
        // Parsing runs against the data source before any page changes. The null-forgiving
        // operator on annotation below treats it as set whenever this returns true.
        if (!SessionAnnotationRouteParameters.TryParseRequest(
                arguments,
                sessionDataSource,
                out var sessionId,
                out var annotation,
                out var focusAnnotationOnClose))
        {
            return false;
        }

        if (!await EnsureWorkspaceRootAsync(NavigationRoute.Dashboard, parameter: null, arguments: null, applyParameters: false))
            return false;

        if (Window?.Page is not Page currentPage)
            return false;

        var modalPage = new SessionAnnotationEditorPage(
            sessionId,
            annotation!,
            focusAnnotationOnClose,
            sessionDataSource,
            Resolver.Resolve<IRoutingService>());
        await currentPage.Navigation.PushModalAsync(modalPage);
        return true;
    }

    private async Task<bool> NavigateToMcpAuditLogAsync(IReadOnlyDictionary<string, string>? arguments)
    {
        // The audit log opens over the Settings panel. The caller's arguments reach only the
        // modal's view model.
        if (!await EnsureWorkspaceRootAsync(NavigationRoute.Settings, parameter: null, arguments: null, applyParameters: true))
            return false;

        if (Window?.Page is not Page currentPage)
            return false;

        var modalPage = new McpAuditLogPage(WorkspaceViewModel.Mcp);
        ApplyParameters(modalPage, parameter: null, arguments);
        await currentPage.Navigation.PushModalAsync(modalPage);
        return true;
    }

    private async Task<bool> NavigateToToolsExplorerAsync()
    {
        // Switches an existing workspace to the Tools panel before the explorer opens.
        if (!await EnsureWorkspaceRootAsync(NavigationRoute.Tools, parameter: null, arguments: null, applyParameters: true))
            return false;

        if (Window?.Page is not Page currentPage)
            return false;

        var modalPage = new ToolDefinitionsExplorerPage(WorkspaceViewModel.Tools);
        await currentPage.Navigation.PushModalAsync(modalPage);
        return true;
    }

    private async Task<bool> NavigateToAppInstallInfoAsync()
    {
        if (!await EnsureWorkspaceRootAsync(NavigationRoute.Settings, parameter: null, arguments: null, applyParameters: true))
            return false;

        if (Window?.Page is not Page currentPage)
            return false;

        // Built through the factory, which supplies its view model, and pushed without animation.
        var modalPage = mvvmFactory.ResolveView<AppInstallInfoViewModel, AppInstallInfoPage>();
        await currentPage.Navigation.PushModalAsync(modalPage, animated: false);
        return true;
    }

    private async Task<bool> NavigateToOperationProgressAsync(IReadOnlyDictionary<string, string>? arguments)
    {
        // Requests without a usable operationId are rejected before the workspace is touched.
        if (!OperationProgressRouteParameters.TryParse(
                arguments,
                out var operationId,
                out var title,
                out var statusText,
                out var totalCount))
        {
            return false;
        }

        if (!await EnsureWorkspaceRootAsync(NavigationRoute.Dashboard, parameter: null, arguments: null, applyParameters: true))
            return false;

        if (Window?.Page is not Page currentPage)
            return false;

        // Looks up or registers the operation under its id with no cancel action, and the modal
        // shows that entry.
        var operation = operationProgressRegistry.GetOrCreate(
            operationId,
            title,
            statusText,
            totalCount,
            cancelAction: null);
        var modalPage = new OperationProgressPage(operation);
        await currentPage.Navigation.PushModalAsync(modalPage, animated: false);
        return true;
    }

    /// <summary>
    /// Modals are popped before regular pages. For example, with one modal over a root whose
    /// navigation stack holds one page, the modal is popped and true is returned. With no modal and
    /// only the root page, nothing is popped and the result is false.
    /// </summary>
    private async Task<bool> PopAsync()
    {
        var currentPage = Window?.Page;
        if (currentPage is null)
            return false;

        if (currentPage.Navigation.ModalStack.Count > 0)
        {
            await currentPage.Navigation.PopModalAsync();
            return true;
        }

        if (currentPage.Navigation.NavigationStack.Count > 1)
        {
            await currentPage.Navigation.PopAsync();
            return true;
        }

        return false;
    }

    /// <summary>
    /// Only the modal stack is emptied; the navigation stack is left as it is. The result is true
    /// even when no modal was open.
    /// </summary>
    private async Task<bool> PopToRootAsync()
    {
        var currentPage = Window?.Page;
        if (currentPage is null)
            return false;

        while (currentPage.Navigation.ModalStack.Count > 0)
            await currentPage.Navigation.PopModalAsync();
        return true;
    }


    /// <summary>
    /// Returns true when a WorkspacePage (or the Blazor prototype page) is the root, building one if it is missing. An existing
    /// page is reused, and with applyParameters it is sent the route so it can switch panels. A new
    /// page receives parameters only when applyParameters is true.
    /// </summary>
    private async Task<bool> EnsureWorkspaceRootAsync(
        NavigationRoute route,
        object? parameter,
        IReadOnlyDictionary<string, string>? arguments,
        bool applyParameters)
    {
        if (Window is null)
            return false;

        if (Window.Page is WorkspacePage or Blazor.BlazorStudioPrototypePage)
        {
            if (applyParameters)
                ApplyParameters(Window.Page, parameter, AugmentArguments(route, arguments));
            return true;
        }

        // The new page still gets ApplyParameters through NavigateToRootAsync. With
        // applyParameters false, its view model receives an empty dictionary and a null parameter.
        var workspacePageShell = CreateWorkspacePage();
        return await NavigateToRootAsync(
            workspacePageShell,
            parameter: applyParameters ? parameter : null,
            arguments: applyParameters ? AugmentArguments(route, arguments) : null);
    }

    /// <summary>
    /// With a view model already known, the page is built directly around it. Otherwise the factory
    /// resolves the page, and its binding context is kept as the view model for later pages and
    /// modals.
    /// </summary>
    private WorkspacePage CreateWorkspacePage()
    {
        if (workspaceViewModel is not null)
        {
            return new WorkspacePage(workspaceViewModel);
        }

        var page = mvvmFactory.ResolveView<WorkspaceViewModel, WorkspacePage>();
        workspaceViewModel = page.BindingContext as WorkspaceViewModel
            ?? throw new InvalidOperationException("Workspace page did not bind WorkspaceViewModel.");
        return page;
    }

    /// <summary>
    /// A SessionViewModel passed as the parameter takes precedence over the "sessionId" argument.
    /// On failure, session is null and the result is false.
    /// </summary>
    private bool TryResolveSession(object? parameter, IReadOnlyDictionary<string, string>? arguments, out SessionViewModel? session)
    {
        if (parameter is SessionViewModel sessionParameter)
        {
            session = sessionParameter;
            return true;
        }

        if (arguments is not null
            && arguments.TryGetValue("sessionId", out var sessionId)
            && WorkspaceViewModel.TryGetSession(sessionId, out var resolved)
            && resolved is not null)
        {
            session = resolved;
            return true;
        }

        session = null;
        return false;
    }

    /// <summary>
    /// Pages whose binding context is not an IViewModel are skipped silently. Null arguments become
    /// an empty dictionary, so ReceiveParameters never sees null.
    /// </summary>
    private static void ApplyParameters(Page page, object? parameter, IReadOnlyDictionary<string, string>? arguments)
    {
        if (page.BindingContext is IViewModel viewModel)
        {
            viewModel.ReceiveParameters(arguments ?? new Dictionary<string, string>(), parameter);
        }
    }

    /// <summary>
    /// Copies into a new ordinal dictionary, so the caller's arguments are never modified.
    /// "__route" overwrites any value the caller sent under that key. For example, Settings with
    /// {"tab":"x"} becomes {"tab":"x","__route":"Settings"}.
    /// </summary>
    private static IReadOnlyDictionary<string, string> AugmentArguments(
        NavigationRoute route,
        IReadOnlyDictionary<string, string>? arguments)
    {
        var values = arguments is null
            ? new Dictionary<string, string>(StringComparer.Ordinal)
            : new Dictionary<string, string>(arguments, StringComparer.Ordinal);
        values["__route"] = route.ToString();
        return values;
    }

    private void CaptureWorkspacePanelPageView(NavigationRoute route)
    {
        if (!TryResolveWorkspacePanelPageView(route, out var pageName, out var panel, out var path))
            return;

        // Repeated visits to one panel are recorded once. For example, Dashboard followed by
        // SessionDetail both map to /dashboard, so the second is skipped. Dialog routes do not
        // reset this path.
        if (string.Equals(lastCapturedWorkspacePanelPath, path, StringComparison.Ordinal))
        {
            return;
        }

        lastCapturedWorkspacePanelPath = path;
        analyticsService.CapturePageView(
            sourceTag: nameof(NavigationService),
            pageName: pageName,
            path: path,
            properties: new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["page_type"] = "workspace_panel",
                ["panel"] = panel,
                ["navigation_route"] = route.ToString()
            });
    }

    /// <summary>
    /// Maps each panel route to its analytics name, panel key and path. Non-panel routes return
    /// false with empty strings.
    /// </summary>
    private static bool TryResolveWorkspacePanelPageView(NavigationRoute route, out string pageName, out string panel, out string path)
    {
        switch (route)
        {
            case NavigationRoute.Apps:
                pageName = "Apps";
                panel = "apps";
                path = "/apps";
                return true;
            case NavigationRoute.Dashboard:
            case NavigationRoute.SessionDetail:
                pageName = "Dashboard";
                panel = "dashboard";
                path = "/dashboard";
                return true;
            case NavigationRoute.Tools:
                pageName = "Tools";
                panel = "tools";
                path = "/tools";
                return true;
            case NavigationRoute.Profile:
                pageName = "Profile";
                panel = "profile";
                path = "/profile";
                return true;
            case NavigationRoute.Settings:
                pageName = "Settings";
                panel = "settings";
                path = "/settings";
                return true;
            default:
                pageName = string.Empty;
                panel = string.Empty;
                path = string.Empty;
                return false;
        }
    }
}
