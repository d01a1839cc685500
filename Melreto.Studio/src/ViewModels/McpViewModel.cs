/*
 * Drives the MCP screen. It lists live paired app sessions from HostRuntime, loads the tool
 * catalog and guard policy of the selected app, and runs a chosen tool with JSON arguments the
 * user can edit. It then shows the returned payload, and it also shows an audit log of MCP
 * requests. Runtime, known-app and preference events never rebuild state directly: they set
 * pending flags under refreshGate and ask UiRefreshScheduler to call FlushPendingRefreshes, so a
 * burst of events collapses into one rebuild. Initialize must run before events are handled, and
 * Shutdown detaches the events and disposes the scheduler. Tool loads and executions toggle
 * isLoadingTools and isExecutingTool, which gate the Can* properties, and a version counter drops
 * stale catalog replies.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Net.NetworkInformation;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Melreto.Host;
using Melreto.Pairing.Models;
using Melreto.Studio.Mvvm;
using Melreto.Studio.Logging;
using Melreto.Studio.Models;
using Melreto.Studio.Navigation;
using Melreto.Studio.Preferences;
using Melreto.Studio.Services;
using Melreto.Studio.Utilities;
using Melreto.Tools;

namespace Melreto.Studio.ViewModels;

internal sealed class McpViewModel : BaseViewModel
{
    /// <summary>
    /// Handed to UiRefreshScheduler together with FlushPendingRefreshes, so queued refresh requests
    /// are flushed on this interval rather than once per event.
    /// </summary>
    private static readonly TimeSpan UiRefreshInterval = TimeSpan.FromMilliseconds(333);
    /// <summary>
    /// Shared by SerializePretty, so every JSON block shown on screen (guard, schemas, result) uses
    /// the same indented layout.
    /// </summary>
    private static readonly JsonSerializerOptions PrettyJson = new()
    {
        WriteIndented = true
    };
    /// <summary>
    /// One static logger for all instances. LogMcpEvent writes through it only when MCP log capture
    /// is enabled, while the log.Event calls in ExecuteSelectedToolAsync run regardless of that
    /// preference.
    /// </summary>
    private static readonly ILogger log = Logger.Create("/Users/jdoe/Development/git/melreto/melreto.studio/Melreto.Studio/ViewModels/McpViewModel.cs", true);
    private readonly HostRuntime hostRuntime;
    private readonly IKnownAppsDataSource knownAppsDataSource;
    private readonly IUserPreferences userPreferences;
    private readonly IStudioPickerService pickerService;
    private readonly UiRefreshScheduler refreshScheduler;
    /// <summary>
    /// Guards only the three refresh*Pending flags, which QueueRefresh sets from event handlers and
    /// FlushPendingRefreshes reads and clears.
    /// </summary>
    private readonly object refreshGate = new();

    /// <summary>
    /// Makes Initialize and Shutdown idempotent: a second Initialize does not bind events twice,
    /// and Shutdown before Initialize does nothing.
    /// </summary>
    private bool initialized;
    private bool refreshAuditLogPending;
    private bool refreshConnectedAppsPending;
    private bool refreshServerStatusPending;
    private McpConnectedAppViewModel? selectedApp;
    private McpRemoteToolViewModel? selectedTool;
    private McpAuditLogEntryViewModel? selectedAuditEntry;
    private bool isLoadingTools;
    private bool isExecutingTool;
    /// <summary>
    /// Bumped by every LoadToolsForSelectedAppAsync call; a reply is applied only if its captured
    /// value is still the latest, so older overlapping loads are discarded.
    /// </summary>
    private int toolLoadVersion;
    private string? resultImagePath;
    /// <summary>
    /// Session whose catalog currently fills AvailableTools, or empty when none does.
    /// SelectConnectedAppAsync compares against it to skip a reload when the same app is selected
    /// again.
    /// </summary>
    private string loadedToolCatalogSessionId = string.Empty;
    private string selectedAppGuardJson = "{}";
    private string toolArgumentsJson = "{}";
    private string toolCatalogStatus = "Select a live app to load its tools.";
    private string resultSummary = "Run a tool to inspect the returned payload.";
    private string resultRawJson = string.Empty;

    /// <summary>
    /// All four collections are rebuilt through ObservableCollectionSync.Replace or
    /// SyncConnectedApps, so bound lists update in place instead of being reassigned.
    /// </summary>
    public ObservableCollection<McpConnectedAppViewModel> ConnectedApps { get; } = [];
    public ObservableCollection<McpRemoteToolViewModel> AvailableTools { get; } = [];
    public ObservableCollection<McpResultFieldViewModel> ResultFields { get; } = [];
    public ObservableCollection<McpAuditLogEntryViewModel> AuditLogEntries { get; } = [];

    public McpViewModel(
        HostRuntime hostRuntime,
        IKnownAppsDataSource knownAppsDataSource,
        IUserPreferences userPreferences,
        IStudioPickerService pickerService)
    {
        this.hostRuntime = hostRuntime;
        this.knownAppsDataSource = knownAppsDataSource;
        this.userPreferences = userPreferences;
        this.pickerService = pickerService;
        // The scheduler is created once here and disposed in Shutdown; FlushPendingRefreshes is
        // its only callback.
        this.refreshScheduler = new UiRefreshScheduler(UiRefreshInterval, FlushPendingRefreshes);
    }

    /// <summary>
    /// Counts every known app in a fresh snapshot on each read, whether or not it is connected,
    /// unlike EnabledBridgeCount, which counts only live sessions in ConnectedApps.
    /// </summary>
    public int ConfiguredBridgeCount => knownAppsDataSource.GetSnapshot().Count;

    public int EnabledBridgeCount => ConnectedApps.Count;

    public int ConnectedClientCount => hostRuntime.McpConnectedClientCount;

    public string WorkspaceSummary =>
        $"Expose Melreto Studio to local agents over MCP and bridge requests into live paired apps at {ServerEndpoint}.";

    public string ServerEndpoint => hostRuntime.McpEndpoint;

    public string ServerStatus => hostRuntime.McpStatusText;

    public string ClaudeCodeBridgeCommand => BuildClaudeCodeBridgeCommand();

    /// <summary>
    /// With capture disabled the same text is shown whether or not traffic was seen. With capture
    /// on, a recorded request shows in local time, for example "05 Mar 2024 14:02:11 +01:00".
    /// </summary>
    public string LastRequestDisplay =>
        hostRuntime.McpLastRequestUtc is { } last
            ? userPreferences.CaptureMcpLogs
                ? last.ToLocalTime().ToString("dd MMM yyyy HH:mm:ss zzz")
                : "MCP log capture is disabled."
            : userPreferences.CaptureMcpLogs
                ? "No MCP traffic captured yet."
                : "MCP log capture is disabled.";

    /// <summary>
    /// Reports the number of entries currently loaded in AuditLogEntries, not the total ever
    /// received by the runtime.
    /// </summary>
    public string AuditLogSummary =>
        userPreferences.CaptureMcpLogs
            ? AuditLogEntries.Count == 0
                ? "No MCP requests have passed through Studio yet."
                : $"Showing the most recent {AuditLogEntries.Count} MCP request(s)."
            : "MCP log capture is disabled.";

    public string EmptyStateTitle =>
        EnabledBridgeCount == 0
            ? "Waiting for live app bridges."
            : "Live app bridges are available.";

    public string EmptyStateDescription =>
        EnabledBridgeCount == 0
            ? "The MCP endpoint is running locally, but no paired app session is currently connected to receive proxied tool requests."
            : "Select a live app to inspect the exact tool catalog and guard policy that agents see via the MCP bridge.";

    public string PlannedCapabilities =>
        "Available now: linked app discovery, live device/session listing, remote tool catalog query, proxied app tool execution, and in-Studio result inspection.";

    /// <summary>
    /// Setting this only changes selection state: loading tools is done by SelectConnectedAppAsync.
    /// The IsSelected flag is mirrored onto every list item so the highlighted row always matches
    /// the property, and the dependent Has/Can properties are raised because they are computed.
    /// </summary>
    public McpConnectedAppViewModel? SelectedApp
    {
        get => selectedApp;
        set
        {
            if (Equals(selectedApp, value))
            {
                return;
            }

            if (!SetProperty(ref selectedApp, value))
            {
                return;
            }

            foreach (var app in ConnectedApps)
            {
                app.IsSelected = ReferenceEquals(app, value);
            }

            OnPropertyChanged(nameof(HasSelectedApp));
            OnPropertyChanged(nameof(NoSelectedApp));
            OnPropertyChanged(nameof(SelectedAppTitle));
            OnPropertyChanged(nameof(CanRefreshTools));
            OnPropertyChanged(nameof(CanPickPushFile));
            OnPropertyChanged(nameof(CanExecuteSelectedTool));
        }
    }

    /// <summary>
    /// Choosing a non-null tool replaces ToolArgumentsJson with a template built from its schema,
    /// so any arguments typed for the previous tool are discarded. Setting null leaves the argument
    /// text untouched.
    /// </summary>
    public McpRemoteToolViewModel? SelectedTool
    {
        get => selectedTool;
        set
        {
            if (Equals(selectedTool, value))
            {
                return;
            }

            if (!SetProperty(ref selectedTool, value))
            {
                return;
            }

            foreach (var tool in AvailableTools)
            {
                tool.IsSelected = ReferenceEquals(tool, value);
            }

            if (value is not null)
            {
                ToolArgumentsJson = CreateArgumentTemplate(value);
            }

            OnPropertyChanged(nameof(HasSelectedTool));
            OnPropertyChanged(nameof(NoSelectedTool));
            OnPropertyChanged(nameof(HasSelectedPushFileTool));
            OnPropertyChanged(nameof(CanPickPushFile));
            OnPropertyChanged(nameof(CanExecuteSelectedTool));
        }
    }

    public bool HasSelectedApp => SelectedApp is not null;

    public bool NoSelectedApp => !HasSelectedApp;

    public bool HasSelectedTool => SelectedTool is not null;

    public bool NoSelectedTool => !HasSelectedTool;

    /// <summary>
    /// True only when the selected tool's id is recognised by AppFilePush as the push-file tool,
    /// which enables the local file picker.
    /// </summary>
    public bool HasSelectedPushFileTool =>
        SelectedTool is not null && AppFilePush.IsPushFileTool(SelectedTool.ToolId);

    public bool HasSelectedAuditEntry => SelectedAuditEntry is not null;

    public bool NoSelectedAuditEntry => !HasSelectedAuditEntry;

    public bool HasSelectedAppGuard => !string.IsNullOrWhiteSpace(SelectedAppGuardJson);

    public bool HasResultFields => ResultFields.Count > 0;

    public bool HasResultRawJson => !string.IsNullOrWhiteSpace(ResultRawJson);

    public bool HasResultImage => !string.IsNullOrWhiteSpace(ResultImagePath);

    public bool HasAuditEntries => AuditLogEntries.Count > 0;

    /// <summary>
    /// The three Can* properties all read isLoadingTools and isExecutingTool, so any code that
    /// flips those flags must raise all three names, as LoadToolsForSelectedAppAsync and
    /// ExecuteSelectedToolAsync do.
    /// </summary>
    public bool CanRefreshTools => SelectedApp is not null && !isLoadingTools && !isExecutingTool;

    public bool CanPickPushFile => HasSelectedPushFileTool && !isLoadingTools && !isExecutingTool;

    public bool CanExecuteSelectedTool => SelectedApp is not null && SelectedTool is not null && !isLoadingTools && !isExecutingTool;

    public string SelectedAppTitle =>
        SelectedApp is null
            ? "Agent-visible tools"
            : $"Agent-visible tools for {SelectedApp.DisplayName}";

    /// <summary>
    /// Same pattern as SelectedApp: the IsSelected flag is mirrored onto every audit entry so the
    /// highlighted row tracks this property.
    /// </summary>
    public McpAuditLogEntryViewModel? SelectedAuditEntry
    {
        get => selectedAuditEntry;
        set
        {
            if (Equals(selectedAuditEntry, value))
            {
                return;
            }

            if (!SetProperty(ref selectedAuditEntry, value))
            {
                return;
            }

            foreach (var entry in AuditLogEntries)
            {
                entry.IsSelected = ReferenceEquals(entry, value);
            }

            OnPropertyChanged(nameof(HasSelectedAuditEntry));
            OnPropertyChanged(nameof(NoSelectedAuditEntry));
        }
    }

    /// <summary>
    /// The id is trimmed and matched ordinally. An unknown id leaves the current selection as it is
    /// instead of clearing it.
    /// </summary>
    public void SelectAuditEntry(string? entryId)
    {
        if (string.IsNullOrWhiteSpace(entryId))
        {
            return;
        }

        SelectedAuditEntry = AuditLogEntries.FirstOrDefault(entry =>
            string.Equals(entry.EntryId, entryId.Trim(), StringComparison.Ordinal)) ?? SelectedAuditEntry;
    }

    /// <summary>
    /// The setter is private: only catalog loading writes this value, and blank text makes
    /// HasSelectedAppGuard false.
    /// </summary>
    public string SelectedAppGuardJson
    {
        get => selectedAppGuardJson;
        private set
        {
            if (string.Equals(selectedAppGuardJson, value, StringComparison.Ordinal))
            {
                return;
            }

            selectedAppGuardJson = value;
            OnPropertyChanged(nameof(HasSelectedAppGuard));
            OnPropertyChanged(nameof(SelectedAppGuardJson));
        }
    }

    /// <summary>
    /// Lets navigation open the screen on a specific audit entry. This only works if that entry is
    /// already loaded in AuditLogEntries; otherwise SelectAuditEntry keeps the current selection.
    /// </summary>
    protected override void OnReceivedParameters(
        IReadOnlyDictionary<string, string> parameters,
        object? parameter = null)
    {
        base.OnReceivedParameters(parameters, parameter);
        SelectAuditEntry(McpAuditLogRouteParameters.GetAuditEntryId(parameters));
    }

    /// <summary>
    /// Bound to the argument editor and deliberately not validated here; TryParseToolArgumentsJson
    /// checks it only when a tool is run or a file is picked.
    /// </summary>
    public string ToolArgumentsJson
    {
        get => toolArgumentsJson;
        set
        {
            if (string.Equals(toolArgumentsJson, value, StringComparison.Ordinal))
            {
                return;
            }

            toolArgumentsJson = value;
            OnPropertyChanged(nameof(ToolArgumentsJson));
        }
    }

    public string ToolCatalogStatus
    {
        get => toolCatalogStatus;
        private set
        {
            if (string.Equals(toolCatalogStatus, value, StringComparison.Ordinal))
            {
                return;
            }

            toolCatalogStatus = value;
            OnPropertyChanged(nameof(ToolCatalogStatus));
        }
    }

    public string ResultSummary
    {
        get => resultSummary;
        private set
        {
            if (string.Equals(resultSummary, value, StringComparison.Ordinal))
            {
                return;
            }

            resultSummary = value;
            OnPropertyChanged(nameof(ResultSummary));
        }
    }

    public string ResultRawJson
    {
        get => resultRawJson;
        private set
        {
            if (string.Equals(resultRawJson, value, StringComparison.Ordinal))
            {
                return;
            }

            resultRawJson = value;
            OnPropertyChanged(nameof(HasResultRawJson));
            OnPropertyChanged(nameof(ResultRawJson));
        }
    }

    public string? ResultImagePath
    {
        get => resultImagePath;
        private set
        {
            if (string.Equals(resultImagePath, value, StringComparison.Ordinal))
            {
                return;
            }

            resultImagePath = value;
            OnPropertyChanged(nameof(HasResultImage));
            OnPropertyChanged(nameof(ResultImagePath));
        }
    }

    /// <summary>
    /// Binds events first, then runs all three refreshes synchronously so the view is filled
    /// without waiting for the scheduler. RefreshConnectedApps may auto-select the first app, which
    /// starts a tool load in the background.
    /// </summary>
    public void Initialize()
    {
        if (initialized)
        {
            return;
        }

        initialized = true;
        BindEvents();
        RefreshServerStatus();
        RefreshConnectedApps();
        RefreshAuditLog();
    }
    /// <summary>
    /// Unbinding first keeps a handler from being attached twice, because removing a delegate that
    /// is not attached has no effect on a C# event.
    /// </summary>
    private void BindEvents()
    {
        UnbindEvents();
        hostRuntime.LifecycleEventOccurred += HandleLifecycleEventOccurred;
        hostRuntime.PairingEventOccurred += HandlePairingEventOccurred;
        hostRuntime.McpStateChanged += HandleMcpStateChanged;
        hostRuntime.McpEventOccurred += HandleMcpEventOccurred;
        hostRuntime.SessionCaptureEventOccurred += HandleSessionCaptureEventOccurred;
        hostRuntime.SessionTransferEventOccurred += HandleSessionTransferEventOccurred;
        hostRuntime.SessionUpdated += HandleSessionUpdated;
        hostRuntime.SessionDeleted += HandleSessionDeleted;
        knownAppsDataSource.Changed += HandleKnownAppsChanged;
        userPreferences.Changed += HandleUserPreferencesChanged;
    }

    /// <summary>
    /// Disposes the scheduler before unbinding. Refresh requests that are still queued are not
    /// flushed.
    /// </summary>
    public void Shutdown()
    {
        if (!initialized)
        {
            return;
        }

        initialized = false;
        refreshScheduler.Dispose();
        UnbindEvents();
    }

    private void UnbindEvents()
    {
        hostRuntime.LifecycleEventOccurred -= HandleLifecycleEventOccurred;
        hostRuntime.PairingEventOccurred -= HandlePairingEventOccurred;
        hostRuntime.McpStateChanged -= HandleMcpStateChanged;
        hostRuntime.McpEventOccurred -= HandleMcpEventOccurred;
        hostRuntime.SessionCaptureEventOccurred -= HandleSessionCaptureEventOccurred;
        hostRuntime.SessionTransferEventOccurred -= HandleSessionTransferEventOccurred;
        hostRuntime.SessionUpdated -= HandleSessionUpdated;
        hostRuntime.SessionDeleted -= HandleSessionDeleted;
        knownAppsDataSource.Changed -= HandleKnownAppsChanged;
        userPreferences.Changed -= HandleUserPreferencesChanged;
    }

    /// <summary>
    /// Selecting the app that is already selected skips the reset when its catalog is loading or
    /// loaded. For example, clicking session s1 again after its tools arrived only re-sets
    /// SelectedApp. Any other selection clears the tools, guard, status and result, and then awaits
    /// a fresh catalog load.
    /// </summary>
    public async Task SelectConnectedAppAsync(McpConnectedAppViewModel? app)
    {
        LogMcpEvent(
            "mcp_connected_app_selected",
            new LogParameter("sessionId", app?.SessionId),
            new LogParameter("appId", app?.AppId),
            new LogParameter("displayName", app?.DisplayName));

        var previousSessionId = SelectedApp?.SessionId;
        if (app is not null && string.Equals(previousSessionId, app.SessionId, StringComparison.Ordinal))
        {
            if (isLoadingTools || string.Equals(loadedToolCatalogSessionId, app.SessionId, StringComparison.Ordinal))
            {
                SelectedApp = app;
                return;
            }
        }

        // Cleared before the load starts, so a failed or dropped load never leaves the previous
        // session marked as loaded.
        loadedToolCatalogSessionId = string.Empty;
        SelectedApp = app;
        ObservableCollectionSync.Replace(AvailableTools, Array.Empty<McpRemoteToolViewModel>());
        SelectedTool = null;
        SelectedAppGuardJson = "{}";
        ToolCatalogStatus = app is null
            ? "Select a live app to load its tools."
            : $"Loading tools for {app.DisplayName}...";
        ClearResult();

        if (app is null)
        {
            return;
        }

        // The load is awaited here, so callers see the method complete only after the catalog
        // reply is applied or discarded.
        await LoadToolsForSelectedAppAsync(app.SessionId);
    }

    /// <summary>
    /// Each tool change wipes the previous result, so output from one tool is never shown under
    /// another tool.
    /// </summary>
    public void SelectTool(McpRemoteToolViewModel? tool)
    {
        SelectedTool = tool;
        ClearResult();
        if (tool is null)
        {
            ResultSummary = "Select a tool to inspect its schema and run it.";
        }
    }

    /// <summary>
    /// Cancelling the picker counts as success with a message, not a failure. Otherwise the chosen
    /// path is merged into the current arguments by AppFilePush, and the editor text is replaced
    /// with the pretty-printed result.
    /// </summary>
    public async Task<OperationResult> PickPushFileAsync()
    {
        if (!HasSelectedPushFileTool)
        {
            return OperationResult.Failure("Select files.push_file before choosing a local file.");
        }

        var localFilePath = await pickerService.PickFileAsync("Choose file to push");
        if (string.IsNullOrWhiteSpace(localFilePath))
        {
            return OperationResult.Success("File selection cancelled.");
        }

        // If the editor text is not a valid JSON object, the template is built from the path alone
        // and the user's other arguments are dropped.
        JsonObject? existingArguments =
            TryParseToolArgumentsJson(out var parsedArguments, out _)
                ? parsedArguments
                : null;
        ToolArgumentsJson = SerializePretty(AppFilePush.CreateStudioArgumentTemplate(localFilePath, existingArguments)) ?? "{}";
        LogMcpEvent(
            "mcp_push_file_selected",
            new LogParameter("sessionId", SelectedApp?.SessionId),
            new LogParameter("toolId", SelectedTool?.ToolId),
            new LogParameter("localFilePath", localFilePath));
        return OperationResult.Success($"Selected {Path.GetFileName(localFilePath)}.");
    }

    /// <summary>
    /// With no app selected this returns a completed task. Otherwise it forces a reload even when
    /// the catalog for that session is already loaded.
    /// </summary>
    public Task RefreshSelectedAppToolsAsync()
    {
        return SelectedApp is null
            ? Task.CompletedTask
            : LoadToolsForSelectedAppAsync(SelectedApp.SessionId);
    }

    /// <summary>
    /// Validates the selection and arguments, locks the Can* gates, clears the previous result, and
    /// runs the tool through ExecuteSelectedToolCoreAsync. It then either shows the failure message
    /// or applies the envelope with ApplyToolResult. Every early return logs the reason first.
    /// </summary>
    public async Task<OperationResult> ExecuteSelectedToolAsync()
    {
        if (SelectedApp is null)
        {
            LogMcpEvent("mcp_tool_execute_failed", new LogParameter("reason", "No live app selected."));
            return OperationResult.Failure("Select a live app first.");
        }

        if (SelectedTool is null)
        {
            LogMcpEvent("mcp_tool_execute_failed", new LogParameter("reason", "No tool selected."));
            return OperationResult.Failure("Select a tool to execute.");
        }

        // A parse error is returned as the failure text, so the user sees why the arguments were
        // rejected, for example "Tool arguments must be a JSON object.".
        if (!TryParseToolArgumentsJson(out var arguments, out var parseError))
        {
            LogMcpEvent(
                "mcp_tool_execute_failed",
                new LogParameter("sessionId", SelectedApp.SessionId),
                new LogParameter("toolId", SelectedTool.ToolId),
                new LogParameter("reason", parseError));
            return OperationResult.Failure(parseError);
        }

        LogMcpEvent(
            "mcp_tool_execute_requested",
            new LogParameter("sessionId", SelectedApp.SessionId),
            new LogParameter("appId", SelectedApp.AppId),
            new LogParameter("toolId", SelectedTool.ToolId),
            new LogParameter("toolName", SelectedTool.Name));
        log.Event("mcp_tool_execute_requested", ("sessionId", SelectedApp.SessionId), ("appId", SelectedApp.AppId), ("toolId", SelectedTool.ToolId));

        // Set before the first await and reset in finally, so refreshing, picking and running stay
        // disabled for exactly as long as the call is in flight, even if it throws.
        isExecutingTool = true;
        OnPropertyChanged(nameof(CanRefreshTools));
        OnPropertyChanged(nameof(CanPickPushFile));
        OnPropertyChanged(nameof(CanExecuteSelectedTool));
        ResultSummary = $"Executing {SelectedTool.Name}...";
        ResultRawJson = string.Empty;
        ObservableCollectionSync.Replace(ResultFields, Array.Empty<McpResultFieldViewModel>());
        ResultImagePath = null;
        // Captured before the await, so logging and ApplyToolResult refer to the app and tool that
        // actually ran, even if the selection changes while the call is in flight.
        var executingApp = SelectedApp;
        var executingTool = SelectedTool;

        try
        {
            var response = await ExecuteSelectedToolCoreAsync(
                SelectedApp.SessionId,
                SelectedTool.ToolId,
                arguments);
            // A missing envelope is handled like a failed response, because ApplyToolResult needs
            // an envelope type and payload.
            if (!response.Success || response.Envelope is null)
            {
                ResultSummary = response.Message;
                ResultRawJson = string.Empty;
                LogMcpEvent(
                    "mcp_tool_execute_failed",
                    new LogParameter("sessionId", executingApp.SessionId),
                    new LogParameter("toolId", executingTool.ToolId),
                    new LogParameter("message", response.Message));
                log.Event("mcp_tool_execute_failed", ("sessionId", executingApp.SessionId), ("appId", executingApp.AppId), ("toolId", executingTool.ToolId), ("reason", "execution_failed"));
                return OperationResult.Failure(response.Message);
            }

            ApplyToolResult(response.Envelope, executingTool);
            LogMcpEvent(
                "mcp_tool_execute_completed",
                new LogParameter("sessionId", executingApp.SessionId),
                new LogParameter("toolId", executingTool.ToolId),
                new LogParameter("responseType", response.Envelope.Type),
                new LogParameter("resultSummary", ResultSummary));
            log.Event("mcp_tool_execute_completed", ("sessionId", executingApp.SessionId), ("appId", executingApp.AppId), ("toolId", executingTool.ToolId), ("responseType", response.Envelope.Type));
            return OperationResult.Success(ResultSummary);
        }
        finally
        {
            isExecutingTool = false;
            OnPropertyChanged(nameof(CanRefreshTools));
            OnPropertyChanged(nameof(CanPickPushFile));
            OnPropertyChanged(nameof(CanExecuteSelectedTool));
        }
    }

    /// <summary>
    /// A lifecycle change can affect the server, the sessions and the log, so all three refreshes
    /// are queued.
    /// </summary>
    private void HandleLifecycleEventOccurred(
        object? sender,
        HostRuntimeLifecycleEvent lifecycleEvent)
    {
        QueueRefresh(serverStatus: true, connectedApps: true, auditLog: true);
    }

    private void HandlePairingEventOccurred(
        object? sender,
        HostRuntimePairingEvent pairingEvent)
    {
        QueueRefresh(connectedApps: true);
    }

    private void HandleMcpStateChanged(object? sender, EventArgs e)
    {
        QueueRefresh(serverStatus: true, auditLog: true);
    }

    /// <summary>
    /// Besides the status and log refresh, this watches for an agent's own catalog request. When it
    /// finds one, the returned catalog is pushed into the selected app's view without another
    /// query.
    /// </summary>
    private void HandleMcpEventOccurred(object? sender, HostRuntimeMcpEvent mcpEvent)
    {
        QueueRefresh(serverStatus: true, auditLog: true);

        if (TryGetRequestedToolCatalogResponse(mcpEvent, out var sessionId, out var appId, out var catalog))
        {
            QueueSelectedAppToolCatalogUpdate(sessionId, appId, catalog);
        }
    }

    private void HandleKnownAppsChanged(object? sender, EventArgs e)
    {
        QueueRefresh(connectedApps: true);
    }

    /// <summary>
    /// Only the MCP log-capture key matters here, because it changes LastRequestDisplay,
    /// AuditLogSummary and whether LogMcpEvent writes anything.
    /// </summary>
    private void HandleUserPreferencesChanged(
        object? sender,
        UserPreferenceChangedEventArgs e)
    {
        if (!string.Equals(
                e.Key,
                "melreto.studio.preferences.capture_mcp_logs",
                StringComparison.Ordinal))
        {
            return;
        }

        QueueRefresh(serverStatus: true, auditLog: true);
    }

    /// <summary>
    /// Only registration and discarded recordings change which sessions exist, so other capture
    /// events are ignored.
    /// </summary>
    private void HandleSessionCaptureEventOccurred(
        object? sender,
        HostRuntimeSessionCaptureEvent sessionCaptureEvent)
    {
        if (sessionCaptureEvent.Kind is HostRuntimeSessionCaptureEventKind.Registered or HostRuntimeSessionCaptureEventKind.RecordingDiscarded)
        {
            QueueRefresh(connectedApps: true);
        }
    }

    private void HandleSessionTransferEventOccurred(
        object? sender,
        HostRuntimeSessionTransferEvent sessionTransferEvent)
    {
        if (sessionTransferEvent.Kind == HostRuntimeSessionTransferKind.Removed)
        {
            QueueRefresh(connectedApps: true);
        }
    }

    private void HandleSessionDeleted(object? sender, string sessionId)
    {
        QueueRefresh(connectedApps: true);
    }

    private void HandleSessionUpdated(object? sender, AppSessionSnapshot snapshot)
    {
        QueueRefresh(connectedApps: true);
    }

    /// <summary>
    /// Runs on the UI dispatcher because it touches bound state. It is skipped while Studio's own
    /// load is in flight, so that load's reply is the one that wins. The session id is matched when
    /// present; otherwise the app id is used. For example, a catalog with an empty session id and
    /// app id "x" applies only if the selected app's AppId is "x".
    /// </summary>
    private void QueueSelectedAppToolCatalogUpdate(string? sessionId, string? appId, JsonObject catalog)
    {
        UiDispatcher.RunAsync(() =>
        {
            if (SelectedApp is null || isLoadingTools)
            {
                return;
            }

            if (!string.IsNullOrWhiteSpace(sessionId) &&
                !string.Equals(SelectedApp.SessionId, sessionId, StringComparison.Ordinal))
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(sessionId) &&
                !string.IsNullOrWhiteSpace(appId) &&
                !string.Equals(SelectedApp.AppId, appId, StringComparison.Ordinal))
            {
                return;
            }

            ApplyToolCatalog(catalog);
            // Recording the session stops a later re-selection of the same app from querying the
            // catalog again.
            loadedToolCatalogSessionId = SelectedApp.SessionId;
        });
    }

    /// <summary>
    /// Flags are ORed, never cleared, here. For example, a pairing event followed by an MCP event
    /// within one interval produces a single flush that refreshes apps, status and log.
    /// </summary>
    private void QueueRefresh(
        bool serverStatus = false,
        bool connectedApps = false,
        bool auditLog = false)
    {
        lock (refreshGate)
        {
            refreshServerStatusPending |= serverStatus;
            refreshConnectedAppsPending |= connectedApps;
            refreshAuditLogPending |= auditLog;
        }

        refreshScheduler.Schedule();
    }

    /// <summary>
    /// Takes a snapshot of the flags and clears them under the lock, then does the work outside it;
    /// flags set after the snapshot are handled by the next flush. Connected apps refresh first,
    /// then server status, then the audit log.
    /// </summary>
    private void FlushPendingRefreshes()
    {
        bool serverStatus;
        bool connectedApps;
        bool auditLog;

        lock (refreshGate)
        {
            serverStatus = refreshServerStatusPending;
            connectedApps = refreshConnectedAppsPending;
            auditLog = refreshAuditLogPending;
            refreshServerStatusPending = false;
            refreshConnectedAppsPending = false;
            refreshAuditLogPending = false;
        }

        if (connectedApps)
        {
            RefreshConnectedApps();
        }

        if (serverStatus)
        {
            RefreshServerStatus();
        }

        if (auditLog)
        {
            RefreshAuditLog();
        }
    }

    /// <summary>
    /// Rebuilds the live app list from the runtime's connected session ids. Sessions without a
    /// snapshot are skipped, and the rest are ordered newest update first. The list is synced in
    /// place and the previous selection is restored by session id. When the list is empty, all tool
    /// state is cleared; when nothing was selected before, the first app is picked.
    /// </summary>
    private void RefreshConnectedApps()
    {
        var selectedSessionId = SelectedApp?.SessionId;
        var hadSelection = !string.IsNullOrWhiteSpace(selectedSessionId);
        var knownApps = knownAppsDataSource.GetSnapshot()
            .ToDictionary(app => app.AppId, StringComparer.Ordinal);

        var apps = hostRuntime.GetConnectedAppSessionIds()
            .Select(sessionId => hostRuntime.TryGetSessionSnapshot(sessionId, out var sessionSnapshot) ? sessionSnapshot : null)
            .Where(snapshot => snapshot is not null)
            .Cast<AppSessionSnapshot>()
            .OrderByDescending(snapshot => snapshot.LastUpdatedUtc)
            .Select(snapshot =>
            {
                knownApps.TryGetValue(snapshot.AppId, out var knownApp);
                var device = snapshot.DeviceProfile?.Device;
                var app = snapshot.DeviceProfile?.App;
                // The first non-blank value wins. For example, a known app named "Notes" beats the
                // device-reported name, and with neither present the client name and then the raw
                // app id are used.
                var displayName = FirstNonEmpty(
                    knownApp?.Name,
                    app?.AppName,
                    snapshot.ClientName,
                    snapshot.AppId);
                var deviceSummary = SessionDeviceProfileSummaryBuilder.BuildCompactDeviceSummary(device);

                return new McpConnectedAppViewModel
                {
                    SessionId = snapshot.SessionId,
                    AppId = snapshot.AppId,
                    DisplayName = displayName,
                    ClientName = snapshot.ClientName,
                    Status = snapshot.Status,
                    AppStateDisplay = snapshot.AppState.ToString(),
                    DeviceSummary = deviceSummary,
                    IconGlyph = knownApp?.IconGlyph ?? "\uE1E0",
                    IconImagePath = knownApp?.IconImagePath
                };
            })
            .ToArray();

        SyncConnectedApps(apps);
        // Matched by session id rather than by reference, because SyncConnectedApps may have
        // inserted new view model objects.
        foreach (var app in ConnectedApps)
        {
            app.IsSelected = string.Equals(app.SessionId, selectedSessionId, StringComparison.Ordinal);
        }

        OnPropertyChanged(nameof(ConfiguredBridgeCount));
        OnPropertyChanged(nameof(EnabledBridgeCount));
        OnPropertyChanged(nameof(EmptyStateTitle));
        OnPropertyChanged(nameof(EmptyStateDescription));

        // SyncConnectedApps keeps existing objects for surviving sessions, so this normally finds
        // the same instance SelectedApp already holds, and the setter returns early.
        var restoredApp = ConnectedApps.FirstOrDefault(app =>
            string.Equals(app.SessionId, selectedSessionId, StringComparison.Ordinal));
        if (restoredApp is not null)
        {
            SelectedApp = restoredApp;
            return;
        }

        if (ConnectedApps.Count == 0)
        {
            loadedToolCatalogSessionId = string.Empty;
            SelectedApp = null;
            ObservableCollectionSync.Replace(AvailableTools, Array.Empty<McpRemoteToolViewModel>());
            SelectedTool = null;
            ToolCatalogStatus = "No live app sessions are connected.";
            ClearResult();
        }
        else if (!hadSelection)
        {
            // The task is discarded on purpose: the tool load continues asynchronously after this
            // refresh returns.
            _ = SelectConnectedAppAsync(ConnectedApps[0]);
        }
    }

    /// <summary>
    /// Replaces the list from the runtime, then restores the selected entry by id. If that entry is
    /// gone it falls back to the first entry, or null when the list is empty.
    /// </summary>
    private void RefreshAuditLog()
    {
        var selectedEntryId = SelectedAuditEntry?.EntryId;
        var entries = hostRuntime.GetMcpAuditLogEntries()
            .Select(CreateAuditLogEntryViewModel)
            .ToArray();

        ObservableCollectionSync.Replace(AuditLogEntries, entries);
        var restoredEntry = AuditLogEntries.FirstOrDefault(entry =>
            string.Equals(entry.EntryId, selectedEntryId, StringComparison.Ordinal));
        var selectedEntry = restoredEntry ?? AuditLogEntries.FirstOrDefault();
        SelectedAuditEntry = selectedEntry;
        OnPropertyChanged(nameof(ConnectedClientCount));
        OnPropertyChanged(nameof(LastRequestDisplay));
        OnPropertyChanged(nameof(AuditLogSummary));
        OnPropertyChanged(nameof(HasAuditEntries));
    }

    private void RefreshServerStatus()
    {
        OnPropertyChanged(nameof(ServerEndpoint));
        OnPropertyChanged(nameof(ServerStatus));
        OnPropertyChanged(nameof(ConnectedClientCount));
        OnPropertyChanged(nameof(LastRequestDisplay));
    }

    /// <summary>
    /// Updates the list in place so surviving items keep their identity. For example, existing
    /// [A,B] and new [B,C]: B is updated and moved to 0, giving [B,A]; C is inserted at 1, giving
    /// [B,C,A]; A is then removed, leaving [B,C].
    /// </summary>
    private void SyncConnectedApps(
        IReadOnlyList<McpConnectedAppViewModel> apps)
    {
        var existing = ConnectedApps.ToDictionary(item => item.SessionId, StringComparer.Ordinal);

        for (var index = 0; index < apps.Count; index++)
        {
            var app = apps[index];
            if (existing.TryGetValue(app.SessionId, out var existingApp))
            {
                // Apply copies the fresh values onto the existing object instead of swapping it,
                // so references held by SelectedApp stay valid.
                existingApp.Apply(app);
                var currentIndex = ConnectedApps.IndexOf(existingApp);
                if (currentIndex != index)
                {
                    ConnectedApps.Move(currentIndex, index);
                }

                existing.Remove(app.SessionId);
            }
            else
            {
                ConnectedApps.Insert(index, app);
            }
        }

        foreach (var removed in existing.Values.ToArray())
        {
            ConnectedApps.Remove(removed);
        }
    }

    /// <summary>
    /// Queries the catalog for the session, discards stale replies, and then either shows the
    /// failure status, shows an unexpected payload in the guard box, or applies the catalog. The
    /// loading flag and the Can* notifications are always reset in finally.
    /// </summary>
    private async Task LoadToolsForSelectedAppAsync(string sessionId)
    {
        var loadVersion = Interlocked.Increment(ref toolLoadVersion);
        var loadedCatalog = false;
        isLoadingTools = true;
        OnPropertyChanged(nameof(CanRefreshTools));
        OnPropertyChanged(nameof(CanPickPushFile));
        OnPropertyChanged(nameof(CanExecuteSelectedTool));

        try
        {
            var response = await hostRuntime.QueryAppToolsAsync(sessionId, CancellationToken.None);
            // Drops the reply if a newer load has started or the selection has moved on. For
            // example, selecting A (version 1) and then B (version 2) means A's late reply fails
            // the version check and is ignored.
            if (loadVersion != toolLoadVersion ||
                SelectedApp is null ||
                !string.Equals(SelectedApp.SessionId, sessionId, StringComparison.Ordinal))
            {
                return;
            }

            // Set only after the stale check, so an ignored reply never marks the session as
            // loaded, while a failed but relevant reply does.
            loadedCatalog = true;

            if (!response.Success || response.Envelope is null)
            {
                ObservableCollectionSync.Replace(AvailableTools, Array.Empty<McpRemoteToolViewModel>());
                SelectedTool = null;
                SelectedAppGuardJson = "{}";
                ToolCatalogStatus = response.Message;
                LogMcpEvent(
                    "mcp_tool_catalog_load_failed",
                    new LogParameter("sessionId", sessionId),
                    new LogParameter("message", response.Message));
                return;
            }

            // A reply that is not "tool.catalog" still has its payload shown, pretty-printed in
            // the guard box, so the user can inspect what came back.
            if (!string.Equals(response.Envelope.Type, "tool.catalog", StringComparison.Ordinal))
            {
                ObservableCollectionSync.Replace(AvailableTools, Array.Empty<McpRemoteToolViewModel>());
                SelectedTool = null;
                SelectedAppGuardJson = SerializePretty(response.Envelope.Payload) ?? "{}";
                ToolCatalogStatus = $"Unexpected response type '{response.Envelope.Type}' while loading tools.";
                LogMcpEvent(
                    "mcp_tool_catalog_load_failed",
                    new LogParameter("sessionId", sessionId),
                    new LogParameter("message", ToolCatalogStatus));
                return;
            }

            var payload = response.Envelope.Payload as JsonObject;
            ApplyToolCatalog(payload);
            LogMcpEvent(
                "mcp_tool_catalog_loaded",
                new LogParameter("sessionId", sessionId),
                new LogParameter("toolCount", AvailableTools.Count));
        }
        finally
        {
            // The session is recorded as loaded even after a failure reply, so selecting it again
            // shows the stored status instead of retrying; RefreshSelectedAppToolsAsync is the way
            // to retry.
            if (loadedCatalog)
            {
                loadedToolCatalogSessionId = sessionId;
            }

            isLoadingTools = false;
            OnPropertyChanged(nameof(CanRefreshTools));
            OnPropertyChanged(nameof(CanPickPushFile));
            OnPropertyChanged(nameof(CanExecuteSelectedTool));
        }
    }

    /// <summary>
    /// The payload's "result" node is shown when present, else the whole payload. For "tool.error"
    /// the whole payload is shown with the error text as summary; otherwise the payload "message"
    /// or "Executed &lt;name&gt;." is used. Raw JSON, top-level fields and any embedded image all
    /// come from the same node.
    /// </summary>
    private void ApplyToolResult(ToolProtocolEnvelope envelope, McpRemoteToolViewModel tool)
    {
        var payload = envelope.Payload as JsonObject;
        var resultNode = payload?["result"]?.DeepClone() ?? payload?.DeepClone();
        if (string.Equals(envelope.Type, "tool.error", StringComparison.Ordinal))
        {
            ResultSummary = ReadToolError(payload);
            resultNode = payload?.DeepClone();
        }
        else
        {
            ResultSummary = FirstNonEmpty(payload?["message"]?.GetValue<string>(), $"Executed {tool.Name}.");
        }

        ResultRawJson = SerializePretty(resultNode) ?? "{}";
        ObservableCollectionSync.Replace(ResultFields, BuildResultFields(resultNode));
        ResultImagePath = TryMaterializeImage(resultNode);
    }

    /// <summary>
    /// A push-file call that carries localFilePath goes through the runtime's file push. Otherwise,
    /// including a push-file call without a local path, the arguments are forwarded as an ordinary
    /// tool call. Neither path can be cancelled.
    /// </summary>
    private Task<HostRuntimeAppToolResponse> ExecuteSelectedToolCoreAsync(
        string sessionId,
        string toolId,
        JsonObject arguments)
    {
        if (AppFilePush.IsPushFileTool(toolId) && arguments["localFilePath"] is not null)
        {
            AppFilePushRequest request;
            try
            {
                request = AppFilePush.CreateRequest(arguments);
            }
            catch (Exception ex)
            {
                // Invalid push arguments are turned into a failed response instead of an
                // exception, so ExecuteSelectedToolAsync reports them through its normal failure
                // path.
                return Task.FromResult(new HostRuntimeAppToolResponse(false, ex.Message, null));
            }

            return hostRuntime.PushFileToAppAsync(
                sessionId,
                request.LocalFilePath,
                request.DirectoryPath,
                request.SandboxRoot,
                request.FileName,
                request.Overwrite,
                request.CreateDirectory,
                CancellationToken.None);
        }

        return hostRuntime.CallAppToolAsync(sessionId, toolId, arguments, CancellationToken.None);
    }

    /// <summary>
    /// Blank text counts as an empty object and succeeds. Valid JSON that is not an object, such as
    /// "[1]", fails with a shape error, and malformed text fails with the parser's message.
    /// </summary>
    private bool TryParseToolArgumentsJson(out JsonObject arguments, out string error)
    {
        arguments = [];
        error = string.Empty;
        if (string.IsNullOrWhiteSpace(ToolArgumentsJson))
        {
            return true;
        }

        try
        {
            if (JsonNode.Parse(ToolArgumentsJson) is JsonObject parsed)
            {
                arguments = parsed;
                return true;
            }

            error = "Tool arguments must be a JSON object.";
            return false;
        }
        catch (JsonException ex)
        {
            error = $"Tool arguments are not valid JSON: {ex.Message}";
            return false;
        }
    }

    /// <summary>
    /// Resets every result view at once so summary, raw JSON, fields and image never disagree.
    /// </summary>
    private void ClearResult()
    {
        ResultSummary = "Run a tool to inspect the returned payload.";
        ResultRawJson = string.Empty;
        ObservableCollectionSync.Replace(ResultFields, Array.Empty<McpResultFieldViewModel>());
        ResultImagePath = null;
    }

    /// <summary>
    /// The guard is shown even when no tools come back. Non-object tool entries are skipped, the
    /// rest are sorted by name ignoring case, and the first tool is auto-selected, which also fills
    /// in its argument template.
    /// </summary>
    private void ApplyToolCatalog(JsonObject? payload)
    {
        var tools = payload?["tools"] as JsonArray;
        var guard = payload?["guard"];
        SelectedAppGuardJson = SerializePretty(guard) ?? "{}";

        var mapped = tools?
            .OfType<JsonObject>()
            .Select(CreateToolViewModel)
            .OrderBy(tool => tool.Name, StringComparer.OrdinalIgnoreCase)
            .ToArray() ?? Array.Empty<McpRemoteToolViewModel>();

        ObservableCollectionSync.Replace(AvailableTools, mapped);
        SelectedTool = AvailableTools.FirstOrDefault();
        ToolCatalogStatus = AvailableTools.Count == 0
            ? "This app exposed no visible tools for the current guard policy."
            : $"Loaded {AvailableTools.Count} tools from {SelectedApp?.DisplayName ?? "the selected app"}.";
    }

    /// <summary>
    /// Each display field falls back to a fixed label when missing or blank. A tool without "id"
    /// gets ToolId "unknown", and its name falls back to the id and then to "Unnamed tool".
    /// </summary>
    private McpRemoteToolViewModel CreateToolViewModel(JsonObject tool)
    {
        return new McpRemoteToolViewModel
        {
            ToolId = tool["id"]?.GetValue<string>() ?? "unknown",
            Name = FirstNonEmpty(tool["name"]?.GetValue<string>(), tool["id"]?.GetValue<string>(), "Unnamed tool"),
            Description = FirstNonEmpty(tool["description"]?.GetValue<string>(), "No description."),
            Category = FirstNonEmpty(tool["category"]?.GetValue<string>(), "General"),
            Scope = FirstNonEmpty(tool["scope"]?.GetValue<string>(), "Unknown"),
            Keywords = tool["keywords"]?.GetValue<string>() ?? string.Empty,
            ArgumentsSchemaJson = SerializePretty(tool["argumentsSchema"]) ?? "{}",
            ResultSchemaJson = SerializePretty(tool["resultSchema"]) ?? "{}"
        };
    }

    /// <summary>
    /// Builds the display form of one audit record. A status of zero or less reads "No HTTP status
    /// recorded.", a negative duration is shown as "0 ms", and the client summary joins non-blank
    /// parts, for example "Unknown client · HTTP 200 · Request".
    /// </summary>
    private static McpAuditLogEntryViewModel CreateAuditLogEntryViewModel(HostRuntimeMcpAuditEntry entry)
    {
        var title = FirstNonEmpty(entry.RpcMethod, entry.HttpMethod);
        var sessionSummary = string.IsNullOrWhiteSpace(entry.SessionId)
            ? "No session id attached."
            : entry.SessionId;

        return new McpAuditLogEntryViewModel
        {
            EntryId = entry.EntryId,
            TimestampText = entry.ReceivedUtc.ToLocalTime().ToString("dd MMM yyyy HH:mm:ss zzz"),
            RequestTitle = title,
            Outcome = entry.Outcome,
            ClientSummary = JoinNonEmpty(
                string.IsNullOrWhiteSpace(entry.ClientName) ? "Unknown client" : entry.ClientName,
                $"HTTP {entry.HttpStatusCode}",
                entry.IsNotification ? "Notification" : "Request") ?? "Unknown client",
            SessionSummary = sessionSummary,
            ProtocolVersionText = string.IsNullOrWhiteSpace(entry.ProtocolVersion) ? "Unknown protocol" : entry.ProtocolVersion,
            HttpStatusText = entry.HttpStatusCode <= 0 ? "No HTTP status recorded." : $"HTTP {entry.HttpStatusCode}",
            DurationText = $"{Math.Max(entry.DurationMs, 0)} ms",
            RequestBody = entry.RequestBody,
            ResponseBody = entry.ResponseBody,
            IsSuccess = entry.IsSuccess
        };
    }

    /// <summary>
    /// The push-file tool gets AppFilePush's own template instead of one derived from its schema.
    /// </summary>
    private static string CreateArgumentTemplate(McpRemoteToolViewModel tool)
    {
        if (AppFilePush.IsPushFileTool(tool.ToolId))
        {
            return SerializePretty(AppFilePush.CreateStudioArgumentTemplate()) ?? "{}";
        }

        return CreateArgumentTemplate(tool.ArgumentsSchemaJson);
    }

    /// <summary>
    /// Produces an object that holds only the required properties whose schema is an object, each
    /// set to a type-based default. For example, properties path:string and limit:integer with
    /// required ["path"] gives {"path": ""}. A missing schema, no properties, nothing required or
    /// any parse error gives "{}".
    /// </summary>
    private static string CreateArgumentTemplate(string argumentsSchemaJson)
    {
        if (string.IsNullOrWhiteSpace(argumentsSchemaJson))
        {
            return "{}";
        }

        try
        {
            var schema = JsonNode.Parse(argumentsSchemaJson) as JsonObject;
            var properties = schema?["properties"] as JsonObject;
            var requiredValues = schema?["required"] as JsonArray;
            var required = requiredValues?
                .Select(node => node?.GetValue<string>())
                .Where(value => !string.IsNullOrWhiteSpace(value))
                .Cast<string>()
                .ToHashSet(StringComparer.Ordinal) ?? [];

            if (properties is null || properties.Count == 0 || required.Count == 0)
            {
                return "{}";
            }

            var template = new JsonObject();
            foreach (var property in properties)
            {
                if (!required.Contains(property.Key))
                {
                    continue;
                }

                if (property.Value is not JsonObject schemaNode)
                {
                    continue;
                }

                template[property.Key] = CreateDefaultValue(schemaNode);
            }

            return SerializePretty(template) ?? "{}";
        }
        catch
        {
            return "{}";
        }
    }

    /// <summary>
    /// Nullable types given as arrays use their first non-"null" entry, so ["null","integer"]
    /// yields 0. A missing or unrecognised type falls back to an empty string.
    /// </summary>
    private static JsonNode? CreateDefaultValue(JsonObject schema)
    {
        var typeNode = schema["type"];
        var type = typeNode switch
        {
            JsonValue singleType => singleType.ToString(),
            JsonArray arrayType => arrayType.OfType<JsonValue>().Select(value => value.ToString()).FirstOrDefault(value => !string.Equals(value, "null", StringComparison.Ordinal)),
            _ => null
        };

        return type switch
        {
            "string" => string.Empty,
            "integer" => 0,
            "number" => 0,
            "boolean" => false,
            "array" => new JsonArray(),
            "object" => new JsonObject(),
            _ => string.Empty
        };
    }

    /// <summary>
    /// Only top-level properties of an object become fields, with nested values summarised by
    /// SummarizeNode. Any other node, including null, yields no fields.
    /// </summary>
    private IReadOnlyList<McpResultFieldViewModel> BuildResultFields(JsonNode? node)
    {
        if (node is not JsonObject jsonObject)
        {
            return [];
        }

        return jsonObject.Select(property => new McpResultFieldViewModel
        {
            Key = property.Key,
            Value = SummarizeNode(property.Value)
        }).ToArray();
    }

    /// <summary>
    /// Decodes the first image payload found and writes it under the application temp path in
    /// "mcp-results", using a random file name. The extension comes from the MIME type, with ".png"
    /// as the default. Any decode or write failure yields null, so no image is shown.
    /// </summary>
    private string? TryMaterializeImage(JsonNode? node)
    {
        if (!TryFindImagePayload(node, out var mimeType, out var base64))
        {
            return null;
        }

        try
        {
            var bytes = Convert.FromBase64String(base64);
            var extension = mimeType switch
            {
                "image/jpeg" => ".jpg",
                "image/gif" => ".gif",
                "image/webp" => ".webp",
                _ => ".png"
            };

            var directory = Path.Combine(hostRuntime.ApplicationPaths.ApplicationTempPath, "mcp-results");
            Directory.CreateDirectory(directory);
            var filePath = Path.Combine(directory, $"{Guid.NewGuid():N}{extension}");
            File.WriteAllBytes(filePath, bytes);
            return filePath;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Depth-first search. An object matches when its mimeType starts with "image/" and it has
    /// non-blank "data" or "base64" text; otherwise its properties and array items are searched in
    /// order, and the first match wins.
    /// </summary>
    private static bool TryFindImagePayload(JsonNode? node, out string mimeType, out string base64)
    {
        mimeType = string.Empty;
        base64 = string.Empty;

        if (node is JsonObject jsonObject)
        {
            var currentMime = jsonObject["mimeType"]?.GetValue<string>();
            var currentBase64 = FirstNonEmpty(
                jsonObject["data"]?.GetValue<string>(),
                jsonObject["base64"]?.GetValue<string>());
            if (!string.IsNullOrWhiteSpace(currentMime) &&
                currentMime.StartsWith("image/", StringComparison.OrdinalIgnoreCase) &&
                !string.IsNullOrWhiteSpace(currentBase64))
            {
                mimeType = currentMime;
                base64 = currentBase64;
                return true;
            }

            foreach (var property in jsonObject)
            {
                if (TryFindImagePayload(property.Value, out mimeType, out base64))
                {
                    return true;
                }
            }

            return false;
        }

        if (node is JsonArray jsonArray)
        {
            foreach (var item in jsonArray)
            {
                if (TryFindImagePayload(item, out mimeType, out base64))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Gives a one-line value for a result field. For example, a three-element array becomes "3
    /// item(s)" and a JSON null becomes "null".
    /// </summary>
    private static string SummarizeNode(JsonNode? node)
    {
        return node switch
        {
            null => "null",
            JsonValue value => value.ToString(),
            JsonArray array => $"{array.Count} item(s)",
            JsonObject obj => $"{obj.Count} field(s)",
            _ => node.ToJsonString()
        };
    }

    /// <summary>
    /// The error message is preferred over the error code, and the fixed failure text is used when
    /// both are blank.
    /// </summary>
    private static string ReadToolError(JsonObject? payload)
    {
        var code = FirstNonEmpty(payload?["code"]?.GetValue<string>());
        var message = FirstNonEmpty(payload?["message"]?.GetValue<string>());
        return FirstNonEmpty(message, code, "Tool execution failed.");
    }

    /// <summary>
    /// Returns null for a null node so callers can choose their own fallback, usually "{}". If
    /// indented serialization throws, compact JSON is returned instead.
    /// </summary>
    private static string? SerializePretty(JsonNode? node)
    {
        if (node is null)
        {
            return null;
        }

        try
        {
            return JsonSerializer.Serialize(node, PrettyJson);
        }
        catch
        {
            return node.ToJsonString();
        }
    }

    /// <summary>
    /// Recognises a successful, non-notification tools/call response for melreto_list_app_tools. It
    /// reads the session and app ids from the request arguments, filling gaps from the response's
    /// structuredContent. It succeeds only when at least one id is present and the catalog is
    /// non-empty, and any parse failure returns false.
    /// </summary>
    private static bool TryGetRequestedToolCatalogResponse(
        HostRuntimeMcpEvent mcpEvent,
        out string sessionId,
        out string appId,
        out JsonObject catalog)
    {
        sessionId = string.Empty;
        appId = string.Empty;
        catalog = [];

        if (mcpEvent.Kind != HostRuntimeMcpEventKind.Response ||
            mcpEvent.IsNotification ||
            !mcpEvent.IsSuccess ||
            !string.Equals(mcpEvent.Method, "tools/call", StringComparison.Ordinal))
        {
            return false;
        }

        JsonObject? requestRoot;
        try
        {
            requestRoot = JsonNode.Parse(mcpEvent.RequestBody) as JsonObject;
        }
        catch
        {
            return false;
        }

        var requestParams = requestRoot?["params"] as JsonObject;
        var requestedToolName = requestParams?["name"]?.GetValue<string>();
        if (!string.Equals(requestedToolName, "melreto_list_app_tools", StringComparison.Ordinal))
        {
            return false;
        }

        var requestArguments = requestParams?["arguments"] as JsonObject;
        sessionId = FirstNonEmpty(requestArguments?["sessionId"]?.GetValue<string>());
        appId = FirstNonEmpty(requestArguments?["appId"]?.GetValue<string>());

        try
        {
            var responseRoot = JsonNode.Parse(mcpEvent.ResponseBody) as JsonObject;
            var structuredContent = responseRoot?["result"]?["structuredContent"] as JsonObject;
            sessionId = FirstNonEmpty(sessionId, structuredContent?["sessionId"]?.GetValue<string>());
            appId = FirstNonEmpty(appId, structuredContent?["appId"]?.GetValue<string>());
            // Cloned so the catalog can be used apart from the parsed response tree; a missing or
            // non-object catalog becomes empty and fails the final check.
            catalog = (structuredContent?["catalog"] as JsonObject)?.DeepClone() as JsonObject ?? [];
        }
        catch
        {
            return false;
        }

        return (!string.IsNullOrWhiteSpace(sessionId) ||
                !string.IsNullOrWhiteSpace(appId)) &&
               catalog.Count > 0;
    }

    /// <summary>
    /// Returns an empty string when nothing is selected, so callers can skip the clipboard write.
    /// </summary>
    public string BuildSelectedAuditEntryClipboardText()
    {
        return SelectedAuditEntry is { } selectedAuditEntry
            ? BuildAuditEntryClipboardText(selectedAuditEntry)
            : string.Empty;
    }

    /// <summary>
    /// Entries keep their list order and are separated by a "---" line with blank lines around it;
    /// empty sections are dropped.
    /// </summary>
    public string BuildAuditLogClipboardText()
    {
        if (AuditLogEntries.Count == 0)
        {
            return string.Empty;
        }

        var sections = AuditLogEntries
            .Select(BuildAuditEntryClipboardText)
            .Where(section => !string.IsNullOrWhiteSpace(section));
        return string.Join($"{Environment.NewLine}{Environment.NewLine}---{Environment.NewLine}{Environment.NewLine}", sections);
    }

    /// <summary>
    /// One block per entry: header lines, a blank line, the request JSON, a blank line, then the
    /// response JSON.
    /// </summary>
    private static string BuildAuditEntryClipboardText(McpAuditLogEntryViewModel entry)
    {
        return string.Join(
            Environment.NewLine,
            [
                $"Request: {entry.RequestTitle}",
                $"Received: {entry.TimestampText}",
                $"Outcome: {entry.Outcome}",
                $"Client: {entry.ClientSummary}",
                $"Session: {entry.SessionSummary}",
                $"Protocol: {entry.ProtocolVersionText}",
                $"HTTP: {entry.HttpStatusText}",
                $"Duration: {entry.DurationText}",
                string.Empty,
                "Request JSON:",
                entry.RequestJson,
                string.Empty,
                "Response JSON:",
                entry.ResponseJson
            ]);
    }

    /// <summary>
    /// Returns the first value that is not blank, trimmed. For example, (null, "  ", " Foo ") gives
    /// "Foo", and all blank gives an empty string rather than null.
    /// </summary>
    private static string FirstNonEmpty(params string?[] values)
    {
        return values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? string.Empty;
    }

    /// <summary>
    /// Builds a command line that registers the resolved daemon launcher as a user-scope stdio MCP
    /// server named melreto, with mcp-stdio passed to the launcher.
    /// </summary>
    private static string BuildClaudeCodeBridgeCommand()
    {
        var launcherPath = ResolveMcpStdioExecutablePath();

        return $"claude mcp add --transport stdio --scope user melreto -- {QuoteCommandArgument(launcherPath)} mcp-stdio";
    }

    /// <summary>
    /// Returns the first candidate path that exists. If none exists, the bare executable name is
    /// returned, which a shell then looks up on PATH.
    /// </summary>
    private static string ResolveMcpStdioExecutablePath()
    {
        var executableName = OperatingSystem.IsWindows()
            ? "melreto-daemon.exe"
            : "melreto-daemon";

        foreach (var candidate in EnumerateMcpStdioExecutableCandidates(executableName))
        {
            if (File.Exists(candidate))
            {
                return candidate;
            }
        }

        return executableName;
    }

    /// <summary>
    /// Candidate directories are the app base directory and the main module's directory, with
    /// duplicates removed ignoring case. For each one it yields the executable beside it and, if an
    /// ancestor is named Contents, Contents/Helpers. For example, Studio.app/Contents/MacOS yields
    /// .../MacOS/melreto-daemon, then .../Contents/Helpers/melreto-daemon. Results are lazy, so the
    /// search stops at the first file found.
    /// </summary>
    private static IEnumerable<string> EnumerateMcpStdioExecutableCandidates(string executableName)
    {
        var baseDirectories = new List<string?>();
        AddIfDirectory(baseDirectories, AppContext.BaseDirectory);

        try
        {
            // Reading the main module can throw on some platforms; the failure only drops this
            // candidate directory.
            AddIfDirectory(baseDirectories, Path.GetDirectoryName(Process.GetCurrentProcess().MainModule?.FileName));
        }
        catch
        {
        }

        foreach (var directory in baseDirectories
                     .Where(path => !string.IsNullOrWhiteSpace(path))
                     .Cast<string>()
                     .Distinct(StringComparer.OrdinalIgnoreCase))
        {
            yield return Path.Combine(directory, executableName);

            var current = new DirectoryInfo(directory);
            while (current is not null)
            {
                if (string.Equals(current.Name, "Contents", StringComparison.OrdinalIgnoreCase))
                {
                    yield return Path.Combine(current.FullName, "Helpers", executableName);
                    break;
                }

                current = current.Parent;
            }
        }
    }

    /// <summary>
    /// Only existing directories are added, normalised to full paths so the later dedup compares
    /// equivalent paths.
    /// </summary>
    private static void AddIfDirectory(List<string?> directories, string? path)
    {
        if (!string.IsNullOrWhiteSpace(path) && Directory.Exists(path))
        {
            directories.Add(Path.GetFullPath(path));
        }
    }

    /// <summary>
    /// Leaves plain paths unquoted. Otherwise POSIX systems get single quotes with each embedded
    /// quote written as '\'' , so "/opt/my tools/melreto-daemon" becomes '/opt/my
    /// tools/melreto-daemon'. Windows gets double quotes with embedded double quotes escaped by a
    /// backslash.
    /// </summary>
    private static string QuoteCommandArgument(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "\"\"";
        }

        var needsQuotes = value.Any(character =>
            char.IsWhiteSpace(character) ||
            character is '"' or '\'' or '\\');
        if (!needsQuotes)
        {
            return value;
        }

        if (!OperatingSystem.IsWindows())
        {
            return $"'{value.Replace("'", "'\\''", StringComparison.Ordinal)}'";
        }

        return $"\"{value.Replace("\"", "\\\"", StringComparison.Ordinal)}\"";
    }

    /// <summary>
    /// Writes nothing unless the user has MCP log capture enabled.
    /// </summary>
    private void LogMcpEvent(string eventName, params LogParameter[] parameters)
    {
        if (!userPreferences.CaptureMcpLogs)
        {
            return;
        }

        log.Info(BuildMcpEventMessage(eventName, parameters));
    }

    /// <summary>
    /// Produces "event key=value ..." with each value as JSON, for example: mcp_tool_catalog_loaded
    /// sessionId="s1" toolCount=3. Parameters with blank names are skipped.
    /// </summary>
    private static string BuildMcpEventMessage(string eventName, IReadOnlyList<LogParameter> parameters)
    {
        var builder = new StringBuilder(eventName.Trim());
        for (var index = 0; index < parameters.Count; index++)
        {
            var parameterName = parameters[index].Name;
            if (string.IsNullOrWhiteSpace(parameterName))
            {
                continue;
            }

            builder.Append(' ');
            builder.Append(parameterName.Trim());
            builder.Append('=');
            builder.Append(SerializeMcpEventValue(parameters[index].Value));
        }

        return builder.ToString();
    }

    /// <summary>
    /// If a value cannot be serialized, its ToString text is serialized instead, so one odd value
    /// never breaks the log line.
    /// </summary>
    private static string SerializeMcpEventValue(object? value)
    {
        try
        {
            return JsonSerializer.Serialize(value);
        }
        catch
        {
            return JsonSerializer.Serialize(value?.ToString());
        }
    }

    /// <summary>
    /// Joins the trimmed non-blank parts with " · ". With nothing left it returns null, which the
    /// caller replaces with its own fallback.
    /// </summary>
    private static string JoinNonEmpty(params string?[] values)
    {
        var compact = values
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => value!.Trim())
            .ToArray();

        return compact.Length == 0 ? null! : string.Join(" · ", compact);
    }
}
