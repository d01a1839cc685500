/*
 * Top-level workspace view model that holds the feature view models and drives the host runtime's
 * lifecycle. InitializeAsync initializes the session source and the child view models, subscribes
 * to session changes to keep HasConnectedSession current, starts the host runtime and queues any
 * startup warnings. ShutdownAsync undoes these steps. Navigation parameters choose the visible
 * tab, apply dashboard filters and select an app, session or annotation, and each tab choice is
 * saved as the last opened route. A queued startup warning waits until TryTakeStartupWarning takes
 * it, once.
 */
namespace Melreto.Studio.ViewModels;

using Melreto.Host;
using Melreto.Studio.Logging;
using Melreto.Studio.Navigation;
using Melreto.Studio.Mvvm;
using Melreto.Studio.Preferences;
using Melreto.Studio.Services;
using System.Collections.Generic;

internal sealed class WorkspaceViewModel : BaseViewModel, IDisposable
{
  private static readonly ILogger log = Logger.Create();
  private readonly HostRuntime hostRuntime;
  private readonly IUserPreferences userPreferences;
  private readonly ISessionDataSource sessionDataSource;
  private bool initialized;
  private bool disposed;
  private string? pendingStartupWarningMessage;
  private bool hasConnectedSession;
  /// <summary>
  /// Dashboard is the visible tab before any navigation arrives.
  /// </summary>
  private FeatureTab selectedFeature = FeatureTab.Dashboard;

  public WorkspaceViewModel(
    AppsViewModel apps,
    DashboardViewModel dashboard,
    ToolsViewModel tools,
    McpViewModel mcp,
    SettingsViewModel settings,
    LeadCaptureViewModel leadCapture,
    FeedbackViewModel feedback,
    HostRuntime hostRuntime,
    IUserPreferences userPreferences,
    ISessionDataSource sessionDataSource
  )
  {
    this.Apps = apps;
    this.Dashboard = dashboard;
    this.Tools = tools;
    this.Mcp = mcp;
    this.Settings = settings;
    this.LeadCapture = leadCapture;
    this.Feedback = feedback;
    this.hostRuntime = hostRuntime;
    this.userPreferences = userPreferences;
    this.sessionDataSource = sessionDataSource;
  }

  public AppsViewModel Apps { get; }
  public DashboardViewModel Dashboard { get; }
  public ToolsViewModel Tools { get; }
  public McpViewModel Mcp { get; }
  public SettingsViewModel Settings { get; }
  public LeadCaptureViewModel LeadCapture { get; }
  public FeedbackViewModel Feedback { get; }
  /// <summary>
  /// Raised once InitializeAsync has queued a warning; handlers then call TryTakeStartupWarning to
  /// get its text.
  /// </summary>
  public event EventHandler? StartupWarningReady;

  public FeatureTab SelectedFeature
  {
    get => this.selectedFeature;
    private set
    {
      // An equal value raises nothing; otherwise all visibility flags are notified, because any of
      // them may have flipped.
      if (this.selectedFeature == value)
      {
        return;
      }

      this.selectedFeature = value;
      OnPropertyChanged(nameof(IsAppsVisible));
      OnPropertyChanged(nameof(IsDashboardVisible));
      OnPropertyChanged(nameof(IsToolsVisible));
      OnPropertyChanged(nameof(IsProfileVisible));
      OnPropertyChanged(nameof(IsSettingsVisible));
      OnPropertyChanged(nameof(SelectedFeature));
    }
  }

  public bool IsAppsVisible => this.SelectedFeature == FeatureTab.Apps;
  public bool IsDashboardVisible => this.SelectedFeature == FeatureTab.Dashboard;
  public bool IsToolsVisible => this.SelectedFeature == FeatureTab.Tools;
  public bool IsProfileVisible => this.SelectedFeature == FeatureTab.Profile;
  public bool IsSettingsVisible => this.SelectedFeature == FeatureTab.Settings;

  public bool HasConnectedSession
  {
    get => this.hasConnectedSession;
    private set
    {
      if (this.hasConnectedSession == value)
      {
        return;
      }

      this.hasConnectedSession = value;
      OnPropertyChanged(nameof(HasConnectedSession));
    }
  }

  public async Task InitializeAsync()
  {
    // A call after success returns at once, but a call after a failure runs the whole sequence
    // again, because the catch resets the flag.
    if (this.initialized)
    {
      return;
    }

    log.Info("workspace_initialize_started");

    try
    {
      this.sessionDataSource.Initialize();
      // Removing before adding keeps the handler attached only once, even after an earlier attempt
      // subscribed and then failed.
      this.sessionDataSource.Changed -= SessionDataSourceOnChanged;
      this.sessionDataSource.Changed += SessionDataSourceOnChanged;
      this.Settings.Initialize();
      this.Apps.Initialize();
      this.Dashboard.Initialize();
      this.Tools.Initialize();
      this.Mcp.Initialize();
      // Sets the flag from sessions that are already live; later changes arrive through the
      // handler.
      RefreshConnectedSessionState();
      // The runtime is started before its StartupWarnings are read in the next step.
      await StartHostRuntimeAsync();
      QueueStartupWarningIfNeeded();
      // Set only after every step has succeeded.
      this.initialized = true;
      log.Info("workspace_initialize_completed");
    }
    catch
    {
      // On failure the handler is detached and the exception rethrown unchanged; child view models
      // initialized so far are not shut down.
      this.sessionDataSource.Changed -= SessionDataSourceOnChanged;
      this.initialized = false;
      throw;
    }
  }

  protected override void OnReceivedParameters(
    IReadOnlyDictionary<string, string> parameters,
    object? parameter = null
  )
  {
    // The route name is parsed case-insensitively, so "apps" selects Apps, while a missing or
    // unrecognized value falls back to Dashboard.
    var rawRoute = parameters.TryGetValue("__route", out var routeText) ? routeText : string.Empty;
    var route = Enum.TryParse<NavigationRoute>(rawRoute, true, out var parsedRoute)
      ? parsedRoute
      : NavigationRoute.Dashboard;

    // Filter parameters are applied on every route, before the tab and any selection change.
    ApplyDashboardFilterParameters(parameters);

    switch (route)
    {
      case NavigationRoute.Apps:
        SetSelectedFeature(FeatureTab.Apps, true);
        // An AppViewModel argument takes precedence over an appId parameter.
        if (parameter is AppViewModel appViewModel)
        {
          this.Apps.SelectApp(appViewModel.AppId);
        }
        else if (parameters.TryGetValue("appId", out var appId))
        {
          this.Apps.SelectApp(appId);
        }
        break;

      case NavigationRoute.Tools:
        SetSelectedFeature(FeatureTab.Tools, true);
        break;

      case NavigationRoute.Profile:
        SetSelectedFeature(FeatureTab.Profile, true);
        break;

      case NavigationRoute.Settings:
        SetSelectedFeature(FeatureTab.Settings, true);
        break;

      // SessionDetail and the default case behave identically.
      case NavigationRoute.SessionDetail:
        SetSelectedFeature(FeatureTab.Dashboard, true);
        SelectDashboardSession(parameters, parameter, true);
        break;

      default:
        SetSelectedFeature(FeatureTab.Dashboard, true);
        SelectDashboardSession(parameters, parameter, true);
        break;
    }
  }

  private void ApplyDashboardFilterParameters(IReadOnlyDictionary<string, string> parameters)
  {
    // Any other action leaves the dashboard filters as they are.
    switch (DashboardFilterRouteParameters.GetAction(parameters))
    {
      case DashboardFilterRouteAction.Apply:
        this.Dashboard.ApplyFilters(DashboardFilterRouteParameters.Parse(parameters));
        break;
      case DashboardFilterRouteAction.Clear:
        this.Dashboard.ClearFilters();
        break;
    }
  }

  private void SelectDashboardSession(
    IReadOnlyDictionary<string, string> parameters,
    object? parameter,
    bool updateFilter
  )
  {
    // A SessionViewModel argument takes precedence over a sessionId parameter; with neither, the
    // current selection stays.
    if (parameter is SessionViewModel session)
    {
      this.Dashboard.SelectSession(session.SessionId, updateFilter);
    }
    else if (parameters.TryGetValue("sessionId", out var sessionId))
    {
      this.Dashboard.SelectSession(sessionId, updateFilter);
    }

    // The annotation applies to whichever session is selected at this point, which may be an
    // earlier selection; with no session selected, nothing happens.
    var annotationId = SessionAnnotationRouteParameters.GetAnnotationId(parameters);
    if (string.IsNullOrWhiteSpace(annotationId))
      return;

    var focusAnnotation = SessionAnnotationRouteParameters.GetFocusAnnotation(parameters);
    this.Dashboard.SelectedSession?.SelectAnnotation(annotationId, focusAnnotation);
  }

  public async Task ShutdownAsync()
  {
    if (this.disposed)
    {
      return;
    }

    log.Info("workspace_shutdown_started");
    // The flag is set before anything is awaited, so a second call or a Dispose during shutdown
    // returns at once.
    this.disposed = true;
    this.Apps.Shutdown();
    this.Dashboard.Shutdown();
    this.Tools.Shutdown();
    this.Mcp.Shutdown();
    this.Settings.Shutdown();
    // Detached before the runtime stops, so session changes during the stop no longer update
    // HasConnectedSession.
    this.sessionDataSource.Changed -= SessionDataSourceOnChanged;
    await StopHostRuntimeAsync();
    log.Info("workspace_shutdown_completed");
  }

  private void SessionDataSourceOnChanged(object? sender, EventArgs e)
  {
    RefreshConnectedSessionState();
  }

  private void RefreshConnectedSessionState()
  {
    // True when at least one session in the snapshot is live; an empty snapshot gives false.
    HasConnectedSession = this.sessionDataSource.GetSnapshot().Any(session => session.IsLive);
  }

  private async Task StartHostRuntimeAsync()
  {
    await this.hostRuntime.StartAsync();
  }

  private async Task StopHostRuntimeAsync()
  {
    await this.hostRuntime.StopAsync();
  }

  public bool TryTakeStartupWarning(out string title, out string message)
  {
    // A null, empty or whitespace message means nothing is pending.
    if (string.IsNullOrWhiteSpace(this.pendingStartupWarningMessage))
    {
      title = string.Empty;
      message = string.Empty;
      return false;
    }

    // The title is the same whatever the warnings contain.
    title = "Listener Port Unavailable";
    message = this.pendingStartupWarningMessage;
    // Cleared, so each warning is handed out once and the next call returns false.
    this.pendingStartupWarningMessage = null;
    return true;
  }

  private void QueueStartupWarningIfNeeded()
  {
    var startupWarnings = this.hostRuntime.StartupWarnings;
    if (startupWarnings.Count == 0)
    {
      return;
    }

    // A single warning is used as it is; two warnings A and B become A, two newlines, then B.
    this.pendingStartupWarningMessage = startupWarnings.Count == 1
      ? startupWarnings[0]
      : string.Join(Environment.NewLine + Environment.NewLine, startupWarnings);
    log.Info($"workspace_startup_warning_queued warningCount={startupWarnings.Count} message={this.pendingStartupWarningMessage}");
    // Raised synchronously inside InitializeAsync, before initialized is set to true.
    StartupWarningReady?.Invoke(this, EventArgs.Empty);
  }

  private void SetSelectedFeature(FeatureTab feature, bool persistRoute)
  {
    var previousFeature = this.SelectedFeature;
    this.SelectedFeature = feature;
    // Only an actual tab change is logged, but the route is still saved when the tab was already
    // selected.
    if (previousFeature != feature)
    {
      log.Event("workspace_feature_selected", ("feature", feature.ToString()), ("persistRoute", persistRoute));
    }

    if (persistRoute)
    {
      // Any tab other than Apps, Tools, Profile and Settings is saved as the Dashboard route.
      this.userPreferences.LastOpenedRoute = feature switch
      {
        FeatureTab.Apps => AppLinkBuilder.Build(NavigationRoute.Apps),
        FeatureTab.Tools => AppLinkBuilder.Build(NavigationRoute.Tools),
        FeatureTab.Profile => AppLinkBuilder.Build(NavigationRoute.Profile),
        FeatureTab.Settings => AppLinkBuilder.Build(NavigationRoute.Settings),
        _ => AppLinkBuilder.Build(NavigationRoute.Dashboard)
      };
    }
  }

  public void Dispose()
  {
    if (this.disposed)
    {
      return;
    }

    // Shutdown is started but not awaited, so Dispose returns before the host runtime has stopped.
    _ = ShutdownAsync();
  }

  public bool TryGetSession(string sessionId, out SessionViewModel? session)
  {
    return TryGetSession(sessionId, false, out session);
  }

  public bool TryGetSession(string sessionId, bool ensureLoaded, out SessionViewModel? session)
  {
    // Loading on demand is left to the session data source, which this call delegates to.
    return this.sessionDataSource.TryGetSession(sessionId, ensureLoaded, out session);
  }
}
