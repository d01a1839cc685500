/*
 * Shows the apps connected to the host runtime, loads the selected app's remote tool catalog, and
 * exposes that catalog both as Studio tool groups and as a browsable definition tree. Host and
 * known-app events only set pending flags under a lock. A timed scheduler later flushes them into
 * a rebuild of the connected-app list, which then reselects an app and may reload its tools.
 * Selecting an app clears all tool state, then queries the catalog. A version counter discards
 * responses that arrive after a newer load or a change of app. The five tool sub-view-models
 * receive this instance and are told whenever the tool context changes, and most operations fail
 * early when no app is selected.
 */
using System.Collections.ObjectModel;
using System.Text;
using System.Text.Json.Nodes;
using Melreto.Studio.Features.Tools;
using Melreto.Studio.Models;
using Melreto.Studio.Utilities;

namespace Melreto.Studio.ViewModels;

/// <summary>
/// Owns the connected-app list, the tool catalog for one selected app, and the flattened tree rows
/// bound by the UI.
/// </summary>
internal sealed class ToolsViewModel : Mvvm.BaseViewModel
{
    /// <summary>
    /// Minimum spacing the scheduler uses between flushes of queued refreshes.
    /// </summary>
    private static readonly TimeSpan UiRefreshInterval = TimeSpan.FromMilliseconds(333);
    private readonly Host.HostRuntime hostRuntime;
    private readonly Services.IKnownAppsDataSource knownAppsDataSource;
    private readonly IToolProviderRepository toolProviderRepository;
    private readonly UiRefreshScheduler refreshScheduler;
    /// <summary>
    /// Guards refreshConnectedAppsPending and pendingNavigationAutoRefreshSessionId, which are
    /// written from event handlers and read by FlushPendingRefreshes.
    /// </summary>
    private readonly object refreshGate = new();
    /// <summary>
    /// Tool ids of the current catalog, compared ordinally. HasTool checks this map, so it gates
    /// ExecuteToolAsync, PushFileToAppAsync and the navigation auto-refresh.
    /// </summary>
    private readonly Dictionary<string, RemoteToolDefinitionViewModel> availableToolsById = new(StringComparer.Ordinal);
    private bool initialized;
    private bool refreshConnectedAppsPending;
    /// <summary>
    /// True while a catalog query is running. CanRefreshTools and CanOpenToolDefinitionExplorer
    /// read it.
    /// </summary>
    private bool isLoadingTools;
    /// <summary>
    /// Bumped at the start of each catalog load. A response whose captured number no longer matches
    /// is dropped.
    /// </summary>
    private int toolLoadVersion;
    private ToolConnectedAppViewModel? selectedApp;
    private ToolProviderItemViewModel? selectedProvider;
    /// <summary>
    /// Catalog sorted by category, scope and name. HasToolDefinitions and the explorer summary
    /// count this list.
    /// </summary>
    private IReadOnlyList<RemoteToolDefinitionViewModel> availableToolDefinitions = [];
    private ToolDefinitionTreeNodeViewModel? selectedToolDefinitionNode;
    /// <summary>
    /// Full tree, including collapsed branches. ToolDefinitionTreeNodes holds only its currently
    /// visible rows.
    /// </summary>
    private IReadOnlyList<ToolDefinitionTreeNodeViewModel> toolDefinitionRootNodes = [];
    /// <summary>
    /// Session id whose navigation state should be re-read on the next flush. An empty string means
    /// none is pending.
    /// </summary>
    private string pendingNavigationAutoRefreshSessionId = string.Empty;

    public ToolsViewModel(
        Host.HostRuntime hostRuntime,
        Services.IKnownAppsDataSource knownAppsDataSource,
        Services.IStudioPickerService pickerService,
        IToolProviderRepository toolProviderRepository)
    {
        this.hostRuntime = hostRuntime;
        this.knownAppsDataSource = knownAppsDataSource;
        this.toolProviderRepository = toolProviderRepository;
        // The scheduler invokes FlushPendingRefreshes, so every event-driven refresh goes through
        // the queue and flag logic below.
        refreshScheduler = new UiRefreshScheduler(UiRefreshInterval, FlushPendingRefreshes);
        // Each tool sub-view-model gets this instance, so it can call HasTool, ExecuteToolAsync
        // and the save methods against the selected app.
        FileSystem = new FileSystemToolViewModel(this, pickerService);
        Artifacts = new ArtifactToolViewModel(this);
        Database = new DatabaseToolViewModel(this, pickerService);
        VisualTree = new VisualTreeToolViewModel(this);
        NavigationState = new NavigationStateToolViewModel(this);
    }

    public ObservableCollection<ToolConnectedAppViewModel> ConnectedApps { get; } = new();

    public ObservableCollection<ToolProviderItemViewModel> ToolProviders { get; } = new();

    public ObservableCollection<ToolDefinitionTreeNodeViewModel> ToolDefinitionTreeNodes { get; } = new();

    public FileSystemToolViewModel FileSystem { get; }

    public ArtifactToolViewModel Artifacts { get; }

    public DatabaseToolViewModel Database { get; }

    public VisualTreeToolViewModel VisualTree { get; }

    public NavigationStateToolViewModel NavigationState { get; }

    public ToolConnectedAppViewModel? SelectedApp
    {
        get => selectedApp;
        set
        {
            // Assigning the current app again does nothing. Otherwise SelectConnectedAppAsync is
            // started without being awaited, and its synchronous part stores the new app and
            // clears the old catalog before the notifications below fire.
            if (Equals(selectedApp, value))
            {
                return;
            }

            _ = SelectConnectedAppAsync(value);
            OnPropertyChanged(nameof(CanRefreshTools));
            OnPropertyChanged(nameof(CanOpenToolDefinitionExplorer));
            OnPropertyChanged(nameof(HeaderSummary));
            OnPropertyChanged(nameof(ToolDefinitionExplorerSummary));
            OnPropertyChanged(nameof(SelectedApp));
        }
    }

    public ToolProviderItemViewModel? SelectedProvider
    {
        get => selectedProvider;
        set
        {
            // SetProperty repeats the equality check. When the value changes, the IsSelected flags
            // of all providers are rewritten so exactly the chosen one, or none for null, is
            // marked.
            if (Equals(selectedProvider, value))
            {
                return;
            }

            if (!SetProperty(ref selectedProvider, value))
            {
                return;
            }

            foreach (var provider in ToolProviders)
            {
                provider.IsSelected = ReferenceEquals(provider, value);
            }

            OnPropertyChanged(nameof(HasSelectedProvider));
            OnPropertyChanged(nameof(NoSelectedProvider));
        }
    }

    public ToolDefinitionTreeNodeViewModel? SelectedToolDefinitionNode
    {
        get => selectedToolDefinitionNode;
        set
        {
            // SelectToolDefinitionNode stores the node and syncs the row highlight. The
            // notifications here mirror the ones it already raises.
            if (Equals(selectedToolDefinitionNode, value))
            {
                return;
            }

            SelectToolDefinitionNode(value);
            OnPropertyChanged(nameof(SelectedToolDefinition));
            OnPropertyChanged(nameof(HasSelectedToolDefinition));
            OnPropertyChanged(nameof(HasSelectedToolDefinitionKeywords));
            OnPropertyChanged(nameof(SelectedToolDefinitionKeywords));
            OnPropertyChanged(nameof(HasSelectedToolDefinitionNode));
            OnPropertyChanged(nameof(NoSelectedToolDefinitionNode));
            OnPropertyChanged(nameof(HasSelectedToolDefinitionNodeDetailJson));
            OnPropertyChanged(nameof(SelectedToolDefinitionNodeDetailJson));
            OnPropertyChanged(nameof(SelectedToolDefinitionNode));
        }
    }

    public RemoteToolDefinitionViewModel? SelectedToolDefinition => SelectedToolDefinitionNode?.ToolDefinition;

    public bool HasConnectedApps => ConnectedApps.Count > 0;

    public bool NoConnectedApps => !HasConnectedApps;

    public bool HasToolProviders => ToolProviders.Count > 0;

    public bool NoToolProviders => !HasToolProviders;

    public bool HasSelectedProvider => SelectedProvider is not null;

    public bool NoSelectedProvider => !HasSelectedProvider;

    public bool HasToolDefinitions => availableToolDefinitions.Count > 0;

    public bool NoToolDefinitions => !HasToolDefinitions;

    public bool HasSelectedToolDefinitionNode => SelectedToolDefinitionNode is not null;

    public bool NoSelectedToolDefinitionNode => !HasSelectedToolDefinitionNode;

    public bool HasSelectedToolDefinition => SelectedToolDefinition is not null;

    public bool HasSelectedToolDefinitionNodeDetailJson => SelectedToolDefinitionNode?.HasDetailJson == true;

    public bool HasSelectedToolDefinitionKeywords => !string.IsNullOrWhiteSpace(SelectedToolDefinition?.Keywords);

    /// <summary>
    /// False during a catalog load, so the user cannot start an overlapping reload from the UI.
    /// </summary>
    public bool CanRefreshTools => SelectedApp is not null && !isLoadingTools;

    public bool CanOpenToolDefinitionExplorer => SelectedApp is not null && !isLoadingTools;

    public string HeaderSummary => SelectedApp is null
        ? "Select a connected app to load its remote tool groups."
        : $"Remote tools exposed by {SelectedApp.DisplayName}.";

    public string CatalogStatus
    {
        get;
        // Raises a change only when the text differs ordinally. Callers that also call
        // OnPropertyChanged for this property send a second, redundant notice.
        private set
        {
            if (SameValue(field, value))
            {
                return;
            }

            field = value;
            OnPropertyChanged(nameof(CatalogStatus));
        }
    } = "Select a connected app to load its tool catalog.";

    /// <summary>
    /// For example, three loaded definitions from an app named Demo produce "3 installed tool
    /// definition(s) loaded from Demo."
    /// </summary>
    public string ToolDefinitionExplorerSummary => SelectedApp is null
        ? "Select a connected app to inspect its installed tool definitions."
        : HasToolDefinitions
            ? $"{availableToolDefinitions.Count} installed tool definition(s) loaded from {SelectedApp.DisplayName}."
            : $"No installed tool definitions are loaded for {SelectedApp.DisplayName}.";

    public string SelectedToolDefinitionNodeDetailJson => SelectedToolDefinitionNode?.DetailJson ?? string.Empty;

    public string SelectedToolDefinitionKeywords => SelectedToolDefinition?.Keywords ?? string.Empty;

    public void Initialize()
    {
        // Idempotent: a second call does not subscribe the handlers again.
        if (initialized)
        {
            return;
        }

        initialized = true;
        BindEvents();
        // Runs synchronously, and selects the previously selected session or else the first
        // connected app, which starts its catalog load.
        RefreshConnectedApps();
    }

    public void Shutdown()
    {
        if (!initialized)
        {
            return;
        }

        // Disposes the scheduler before unbinding. A flush that is already running may still
        // execute.
        initialized = false;
        refreshScheduler.Dispose();
        UnbindEvents();
    }

    public Task RefreshSelectedAppToolsAsync()
        => SelectedApp is null
            ? Task.CompletedTask
            : LoadToolsForSelectedAppAsync(SelectedApp.SessionId);

    /// <summary>
    /// The id is trimmed before the ordinal lookup, so " files.push_file " matches, while null or
    /// whitespace ids are always false.
    /// </summary>
    public bool HasTool(string? toolId)
        => !string.IsNullOrWhiteSpace(toolId) && availableToolsById.ContainsKey(toolId.Trim());

    public async Task<RemoteToolInvocationResult> ExecuteToolAsync(
        string toolId,
        JsonObject? arguments,
        CancellationToken cancellationToken = default)
    {
        // The checks run in order: no app selected, then a tool missing from the catalog. Each one
        // returns a failure result carrying the tool id instead of calling the host.
        if (SelectedApp is null)
        {
            return RemoteToolInvocationResult.FromFailure("Select a connected app first.", toolId);
        }

        if (!HasTool(toolId))
        {
            return RemoteToolInvocationResult.FromFailure($"The selected app does not expose '{toolId}'.", toolId);
        }

        // ConfigureAwait(false) means the remaining lines may run off the UI context. They only
        // build a result and touch no bindable state.
        var result = await hostRuntime.CallAppToolAsync(SelectedApp.SessionId, toolId, arguments, cancellationToken).ConfigureAwait(false);
        // A successful response without an envelope is also treated as a failure, using the host's
        // message.
        if (!result.Success || result.Envelope is null)
        {
            return RemoteToolInvocationResult.FromFailure(result.Message, toolId);
        }

        return RemoteToolInvocationResult.FromEnvelope(result.Envelope, toolId);
    }

    public Task<Host.HostRuntimeAppToolResponse> PushFileToAppAsync(
        string localFilePath,
        string directoryPath,
        string root,
        string? fileName,
        bool overwrite,
        bool createDirectory,
        CancellationToken cancellationToken = default)
    {
        if (SelectedApp is null)
        {
            return Task.FromResult(new Host.HostRuntimeAppToolResponse(false, "Select a connected app first."));
        }

        // The host transfer is only attempted when the app's catalog advertises the push tool.
        if (!HasTool("files.push_file"))
        {
            return Task.FromResult(new Host.HostRuntimeAppToolResponse(false, "The selected app does not expose files.push_file."));
        }

        return hostRuntime.PushFileToAppAsync(
            SelectedApp.SessionId,
            localFilePath,
            directoryPath,
            root,
            fileName,
            overwrite,
            createDirectory,
            cancellationToken);
    }

    public async Task<Host.OperationResult> SelectConnectedAppBySessionIdAsync(string? sessionId)
    {
        if (string.IsNullOrWhiteSpace(sessionId))
        {
            return Host.OperationResult.Failure("Select a live session first.");
        }

        // Session ids are matched ordinally after trimming the argument.
        var connectedApp = ConnectedApps.FirstOrDefault(app =>
            string.Equals(app.SessionId, sessionId.Trim(), StringComparison.Ordinal));
        if (connectedApp is null)
        {
            // The app may have connected since the last queued refresh, so the list is rebuilt
            // synchronously once before giving up. RefreshConnectedApps may itself start selecting
            // an app.
            RefreshConnectedApps();
            connectedApp = ConnectedApps.FirstOrDefault(app =>
                string.Equals(app.SessionId, sessionId.Trim(), StringComparison.Ordinal));
        }

        if (connectedApp is null)
        {
            return Host.OperationResult.Failure("The selected session is not connected to a live app.");
        }

        // SelectConnectedAppAsync does nothing for the app that is already selected, so its
        // catalog would not be reloaded. This flag catches that case.
        var wasAlreadySelected = ReferenceEquals(selectedApp, connectedApp);
        await SelectConnectedAppAsync(connectedApp);

        // Reloads only when the already-selected app has an empty catalog, for example after a
        // failed query. If a load started by RefreshConnectedApps is still running, the version
        // counter discards its older response.
        if (wasAlreadySelected && availableToolsById.Count == 0)
        {
            await LoadToolsForSelectedAppAsync(connectedApp.SessionId);
        }

        return Host.OperationResult.Success($"Selected {connectedApp.DisplayName} for remote tools.");
    }

    public void PublishFocusedControl(
        VisualTreeNodeViewModel? node,
        string? screenshotImagePath,
        string? screenshotStatus)
    {
        // With no app selected, the focused control is cleared without a session id. With a null
        // node, it is cleared only for the selected session.
        if (SelectedApp is null)
        {
            hostRuntime.ClearFocusedControl();
            return;
        }

        if (node is null)
        {
            hostRuntime.ClearFocusedControl(SelectedApp.SessionId);
            return;
        }

        // The snapshot copies identifying fields from the selected app and the node, and stamps
        // the current UTC time.
        hostRuntime.SetFocusedControl(new Host.HostRuntimeFocusedControlSnapshot
        {
            SessionId = SelectedApp.SessionId,
            AppId = SelectedApp.AppId,
            ClientName = SelectedApp.ClientName,
            Source = "studio.tools.visualTree",
            NodeId = node.NodeId,
            Type = node.Type,
            Kind = node.Kind,
            Label = node.Label,
            AutomationId = node.AutomationId,
            FocusedAtUtc = DateTimeOffset.UtcNow,
            Depth = node.Depth,
            ChildCount = node.ChildCount,
            LocalBounds = CreateFocusedControlLocalBounds(node.SourceJson["bounds"]),
            AbsoluteBounds = node.AbsoluteBounds?.ToJson(),
            NormalizedBounds = node.OverlayRect?.ToJson(),
            ScreenshotArtifactPath = screenshotImagePath,
            ScreenshotStatus = screenshotStatus,
            Node = node.SourceJson.DeepClone() as JsonObject ?? new JsonObject()
        });
    }

    /// <summary>
    /// Converts a node's bounds into an object. The object form is cloned as is. The array form [x,
    /// y, width, height] is mapped to named keys, so [10, 20, 100, 40] becomes x 10, y 20, width
    /// 100, height 40. Extra elements are ignored. Shorter arrays, missing values and other kinds
    /// give null.
    /// </summary>
    private static JsonObject? CreateFocusedControlLocalBounds(JsonNode? bounds)
    {
        if (bounds is JsonObject boundsObject)
        {
            return boundsObject.DeepClone() as JsonObject;
        }

        if (bounds is not JsonArray boundsArray || boundsArray.Count < 4)
        {
            return null;
        }

        return new JsonObject
        {
            ["x"] = boundsArray[0]?.DeepClone(),
            ["y"] = boundsArray[1]?.DeepClone(),
            ["width"] = boundsArray[2]?.DeepClone(),
            ["height"] = boundsArray[3]?.DeepClone()
        };
    }

    public Host.OperationResult SaveVisualTreeSnapshotForSelectedApp(SessionVisualTreeSnapshot? snapshot)
    {
        if (SelectedApp is null)
        {
            return Host.OperationResult.Failure("Select a connected app first.");
        }

        if (snapshot is null)
        {
            return Host.OperationResult.Failure("Capture a visual tree snapshot first.");
        }

        return hostRuntime.AddSessionVisualTreeSnapshot(SelectedApp.SessionId, snapshot);
    }

    public Host.OperationResult SaveArtifactSnapshotForSelectedApp(
        string? sessionId,
        SessionArtifactSnapshot? snapshot,
        string? sourceDirectoryPath)
    {
        if (SelectedApp is null)
        {
            return Host.OperationResult.Failure("Select a connected app first.");
        }

        if (snapshot is null)
        {
            return Host.OperationResult.Failure("Capture an artifact snapshot first.");
        }

        // The folder must already exist on disk. The host is handed its path together with the
        // snapshot.
        if (string.IsNullOrWhiteSpace(sourceDirectoryPath) || !Directory.Exists(sourceDirectoryPath))
        {
            return Host.OperationResult.Failure("The artifact snapshot folder was not created.");
        }

        // The caller's session must be the tool app's session, compared ordinally. A null session
        // id therefore always fails here.
        if (!string.Equals(SelectedApp.SessionId, sessionId, StringComparison.Ordinal))
        {
            return Host.OperationResult.Failure("The selected tool app does not match the selected dashboard session.");
        }

        return hostRuntime.AddSessionArtifactSnapshot(SelectedApp.SessionId, snapshot, sourceDirectoryPath);
    }

    /// <summary>
    /// Returns the newest captured frame for the selected session, or null when there is no app, no
    /// session snapshot, no frame, a frame that is too old, or a missing image file.
    /// </summary>
    public ToolSessionScreenshotSnapshot? TryGetLatestSessionScreenshot(TimeSpan maximumAge)
    {
        if (SelectedApp is null
            || !hostRuntime.TryGetSessionSnapshot(SelectedApp.SessionId, out var session)
            || session is null)
        {
            return null;
        }

        SessionImageFrame? latest = null;
        foreach (var image in session.Images)
        {
            // A strict greater-than keeps the first frame encountered when two share a timestamp.
            if (latest is null || image.CapturedAtUtc > latest.CapturedAtUtc)
            {
                latest = image;
            }
        }

        if (latest is null)
        {
            return null;
        }

        var age = DateTimeOffset.UtcNow - latest.CapturedAtUtc;
        // A zero or negative maximumAge disables the age check. With 5 seconds, a frame captured 8
        // seconds ago yields null.
        if (maximumAge > TimeSpan.Zero && age > maximumAge)
        {
            return null;
        }

        // The file path is derived from the host's capture root, the app id, the session id and
        // the frame, and it is only returned if the file exists.
        var imagePath = SessionImageArtifactPath.ResolveCapturedImagePath(
            SessionImageArtifactPath.ResolveSessionCapturesRootPath(hostRuntime.ApplicationPaths),
            session.AppId,
            session.SessionId,
            latest);
        if (!File.Exists(imagePath))
        {
            return null;
        }

        return new ToolSessionScreenshotSnapshot(
            latest.FrameId,
            imagePath,
            latest.CapturedAtUtc,
            latest.Width,
            latest.Height,
            latest.Format);
    }

    private void BindEvents()
    {
        // Unsubscribes first, so calling this twice does not attach any handler twice.
        UnbindEvents();
        hostRuntime.AppConnectionsChanged += HandleAppConnectionsChanged;
        hostRuntime.PairingEventOccurred += HandlePairingEventOccurred;
        hostRuntime.ClientAppStateChanged += HandleClientAppStateChanged;
        hostRuntime.SessionCaptureEventOccurred += HandleSessionCaptureEventOccurred;
        hostRuntime.SessionTransferEventOccurred += HandleSessionTransferEventOccurred;
        hostRuntime.SessionUpdated += HandleSessionUpdated;
        hostRuntime.SessionDeleted += HandleSessionDeleted;
        knownAppsDataSource.Changed += HandleKnownAppsChanged;
    }

    private void UnbindEvents()
    {
        hostRuntime.AppConnectionsChanged -= HandleAppConnectionsChanged;
        hostRuntime.PairingEventOccurred -= HandlePairingEventOccurred;
        hostRuntime.ClientAppStateChanged -= HandleClientAppStateChanged;
        hostRuntime.SessionCaptureEventOccurred -= HandleSessionCaptureEventOccurred;
        hostRuntime.SessionTransferEventOccurred -= HandleSessionTransferEventOccurred;
        hostRuntime.SessionUpdated -= HandleSessionUpdated;
        hostRuntime.SessionDeleted -= HandleSessionDeleted;
        knownAppsDataSource.Changed -= HandleKnownAppsChanged;
    }

    /// <summary>
    /// Runs synchronously up to the catalog query. Clearing happens first, so the tool
    /// sub-view-models never see the old app's catalog paired with the new selection.
    /// </summary>
    private async Task SelectConnectedAppAsync(ToolConnectedAppViewModel? app)
    {
        if (!ApplySelectedApp(app))
        {
            return;
        }

        // The old catalog, tree, focused control, providers and provider selection are dropped
        // before anything is loaded for the new app.
        availableToolsById.Clear();
        ApplyToolDefinitionTree([]);
        hostRuntime.ClearFocusedControl();
        ObservableCollectionSync.Replace(ToolProviders, Array.Empty<ToolProviderItemViewModel>());
        SelectedProvider = null;
        NotifyToolContextChanged();

        // Deselecting leaves everything empty and restores the initial status text.
        if (app is null)
        {
            CatalogStatus = "Select a connected app to load its tool catalog.";
            OnPropertyChanged(nameof(CatalogStatus));
            OnPropertyChanged(nameof(HasToolProviders));
            OnPropertyChanged(nameof(NoToolProviders));
            OnPropertyChanged(nameof(CanOpenToolDefinitionExplorer));
            return;
        }

        await LoadToolsForSelectedAppAsync(app.SessionId);
    }

    /// <summary>
    /// Stores the app and rewrites each connected app's IsSelected flag. Returns false for the same
    /// reference, which lets callers skip clearing and reloading.
    /// </summary>
    private bool ApplySelectedApp(ToolConnectedAppViewModel? app)
    {
        if (ReferenceEquals(selectedApp, app))
        {
            return false;
        }

        selectedApp = app;
        OnPropertyChanged(nameof(SelectedApp));
        foreach (var connectedApp in ConnectedApps)
        {
            connectedApp.IsSelected = ReferenceEquals(connectedApp, app);
        }

        OnPropertyChanged(nameof(HeaderSummary));
        OnPropertyChanged(nameof(CanRefreshTools));
        OnPropertyChanged(nameof(CanOpenToolDefinitionExplorer));
        OnPropertyChanged(nameof(ToolDefinitionExplorerSummary));
        return true;
    }

    private async Task LoadToolsForSelectedAppAsync(string sessionId)
    {
        // Interlocked gives each load a distinct number. Only the load whose number is still
        // current may apply its response.
        var loadVersion = Interlocked.Increment(ref toolLoadVersion);
        isLoadingTools = true;
        CatalogStatus = $"Loading tools for {SelectedApp?.DisplayName ?? "selected app"}...";
        OnPropertyChanged(nameof(CatalogStatus));
        OnPropertyChanged(nameof(CanRefreshTools));
        OnPropertyChanged(nameof(CanOpenToolDefinitionExplorer));

        try
        {
            var response = await hostRuntime.QueryAppToolsAsync(sessionId);
            // Dropped if a newer load started or the selected app changed while awaiting. For
            // example, load 3 for session A returns after load 4 began, so it is ignored.
            if (loadVersion != toolLoadVersion
                || SelectedApp is null
                || !string.Equals(SelectedApp.SessionId, sessionId, StringComparison.Ordinal))
            {
                return;
            }

            // On a failed query the catalog is still applied as empty, which clears providers and
            // the tree, and the host's message becomes the status.
            if (!response.Success || response.Envelope is null)
            {
                ApplyToolCatalog([]);
                CatalogStatus = response.Message;
                return;
            }

            // The envelope must be of type "tool.catalog" and carry an object payload. Anything
            // else empties the catalog and reports the type it received.
            if (!string.Equals(response.Envelope.Type, "tool.catalog", StringComparison.Ordinal)
                || response.Envelope.Payload is not JsonObject payload)
            {
                ApplyToolCatalog([]);
                CatalogStatus = $"Unexpected response type '{response.Envelope.Type}' while loading tools.";
                return;
            }

            // Non-object entries in "tools" are skipped. A missing or non-array "tools" value
            // becomes an empty catalog.
            var tools = payload["tools"] is JsonArray array
                ? array.OfType<JsonObject>().Select(CreateRemoteToolDefinition).ToArray()
                : null;
            tools ??= [];

            ApplyToolCatalog(tools);
            // For example, 12 tools grouped into 3 providers give "Loaded 12 remote tool(s) across
            // 3 Studio group(s)."
            CatalogStatus = ToolProviders.Count == 0
                ? "No Studio tool groups are available for the selected app."
                : $"Loaded {tools.Length} remote tool(s) across {ToolProviders.Count} Studio group(s).";
            // Navigation state is read only after the catalog is applied, because the
            // auto-populate step checks HasTool.
            await AutoPopulateNavigationStateForSelectedAppAsync(sessionId);
        }
        finally
        {
            // The finally block runs on every path, including the stale-response return, and
            // re-enables the refresh commands.
            isLoadingTools = false;
            OnPropertyChanged(nameof(CatalogStatus));
            OnPropertyChanged(nameof(CanRefreshTools));
            OnPropertyChanged(nameof(CanOpenToolDefinitionExplorer));
        }
    }

    /// <summary>
    /// A duplicate ToolId keeps the last definition in the map, while the tree is built from the
    /// full list and shows both.
    /// </summary>
    private void ApplyToolCatalog(IReadOnlyList<RemoteToolDefinitionViewModel> tools)
    {
        availableToolsById.Clear();
        foreach (var tool in tools)
        {
            availableToolsById[tool.ToolId] = tool;
        }

        ApplyToolDefinitionTree(tools);

        var knownToolIds = new HashSet<string>(availableToolsById.Keys, StringComparer.Ordinal);
        // Providers are resolved from the set of known tool ids, so groups depend only on which
        // ids the app exposes.
        var resolvedProviders = toolProviderRepository.GetProviders(knownToolIds);
        // Captured before ToolProviders is replaced, so the same group stays selected when it
        // still exists. Otherwise the first group is chosen, or null when none exist.
        var selectedProviderId = SelectedProvider?.ProviderId;
        ObservableCollectionSync.Replace(ToolProviders, resolvedProviders);

        SelectedProvider = ToolProviders.FirstOrDefault(provider =>
            string.Equals(provider.ProviderId, selectedProviderId, StringComparison.Ordinal))
            ?? ToolProviders.FirstOrDefault();
        OnPropertyChanged(nameof(HasToolProviders));
        OnPropertyChanged(nameof(NoToolProviders));
        NotifyToolContextChanged();
    }

    /// <summary>
    /// Public so the view can select a row directly. Only rows currently visible get their
    /// IsSelected flag updated.
    /// </summary>
    public void SelectToolDefinitionNode(ToolDefinitionTreeNodeViewModel? node)
    {
        if (!SetProperty(ref selectedToolDefinitionNode, node, nameof(SelectedToolDefinitionNode)))
        {
            return;
        }

        foreach (var treeNode in ToolDefinitionTreeNodes)
        {
            treeNode.IsSelected = ReferenceEquals(treeNode, node);
        }

        OnPropertyChanged(nameof(SelectedToolDefinition));
        OnPropertyChanged(nameof(HasSelectedToolDefinitionNode));
        OnPropertyChanged(nameof(NoSelectedToolDefinitionNode));
        OnPropertyChanged(nameof(HasSelectedToolDefinition));
        OnPropertyChanged(nameof(HasSelectedToolDefinitionNodeDetailJson));
        OnPropertyChanged(nameof(HasSelectedToolDefinitionKeywords));
        OnPropertyChanged(nameof(SelectedToolDefinitionNodeDetailJson));
        OnPropertyChanged(nameof(SelectedToolDefinitionKeywords));
    }

    public void ToggleToolDefinitionNode(ToolDefinitionTreeNodeViewModel node)
    {
        ArgumentNullException.ThrowIfNull(node);
        // Leaf rows ignore toggling.
        if (!node.CanExpand)
        {
            return;
        }

        node.IsExpanded = !node.IsExpanded;
        RefreshVisibleToolDefinitionTreeNodes();

        // Collapsing an ancestor of the selected row hides it, so selection moves to the toggled
        // row. For example, collapsing a tool while one of its schema properties is selected
        // selects the tool.
        if (SelectedToolDefinitionNode is not null && !ToolDefinitionTreeNodes.Contains(SelectedToolDefinitionNode))
        {
            SelectToolDefinitionNode(node);
        }
    }

    /// <summary>
    /// Copies the selected row's detail JSON: the full definition for a tool row, the schema text
    /// for a schema row, or empty when nothing is selected.
    /// </summary>
    public string BuildSelectedToolDefinitionClipboardText()
        => SelectedToolDefinitionNode?.DetailJson ?? string.Empty;

    private void ApplyToolDefinitionTree(IReadOnlyList<RemoteToolDefinitionViewModel> tools)
    {
        // Read before the tree is rebuilt, because selection is restored by NodeId, not by
        // instance.
        var previousNodeId = SelectedToolDefinitionNode?.NodeId;

        availableToolDefinitions = tools
            .OrderBy(tool => tool.Category, StringComparer.OrdinalIgnoreCase)
            .ThenBy(tool => tool.Scope, StringComparer.OrdinalIgnoreCase)
            .ThenBy(tool => tool.Name, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        toolDefinitionRootNodes = BuildToolDefinitionTree(availableToolDefinitions);

        RefreshVisibleToolDefinitionTreeNodes();

        // The previous row is restored only if it is visible in the new tree. Tool rows start
        // collapsed, so a previously selected schema row falls back to the first tool row.
        var selectedNode = FindToolDefinitionNodeById(toolDefinitionRootNodes, previousNodeId);
        if (selectedNode is not null && !ToolDefinitionTreeNodes.Contains(selectedNode))
        {
            selectedNode = null;
        }

        // Falls back to the first tool in tree order, then to the first root. An empty catalog
        // yields null.
        selectedNode ??= FindFirstToolDefinitionNode(toolDefinitionRootNodes) ?? toolDefinitionRootNodes.FirstOrDefault();
        SelectToolDefinitionNode(selectedNode);
        OnPropertyChanged(nameof(HasToolDefinitions));
        OnPropertyChanged(nameof(NoToolDefinitions));
        OnPropertyChanged(nameof(ToolDefinitionExplorerSummary));
    }

    /// <summary>
    /// Flattens the tree depth-first, parents before children, skipping the children of collapsed
    /// rows, then re-marks the selected row.
    /// </summary>
    private void RefreshVisibleToolDefinitionTreeNodes()
    {
        var visibleNodes = new List<ToolDefinitionTreeNodeViewModel>();
        foreach (var root in toolDefinitionRootNodes)
        {
            AddVisibleToolDefinitionNode(visibleNodes, root);
        }

        ObservableCollectionSync.Replace(ToolDefinitionTreeNodes, visibleNodes);
        foreach (var node in ToolDefinitionTreeNodes)
        {
            node.IsSelected = ReferenceEquals(node, SelectedToolDefinitionNode);
        }
    }

    private static void AddVisibleToolDefinitionNode(ICollection<ToolDefinitionTreeNodeViewModel> visibleNodes, ToolDefinitionTreeNodeViewModel node)
    {
        // A collapsed row is itself visible. Only its descendants are omitted.
        visibleNodes.Add(node);
        if (!node.IsExpanded)
        {
            return;
        }

        foreach (var child in node.Children)
        {
            AddVisibleToolDefinitionNode(visibleNodes, child);
        }
    }

    /// <summary>
    /// Called both after clearing and after loading, so each sub-view-model re-reads HasTool and
    /// the selected app.
    /// </summary>
    private void NotifyToolContextChanged()
    {
        FileSystem.HandleToolContextChanged();
        Artifacts.HandleToolContextChanged();
        Database.HandleToolContextChanged();
        VisualTree.HandleToolContextChanged();
        NavigationState.HandleToolContextChanged();
    }

    private async Task AutoPopulateNavigationStateForSelectedAppAsync(string sessionId)
    {
        // Re-checked because a queued flush can name a session that is no longer selected.
        // Navigation is refreshed only when the app exposes "maui.get_navigation_state".
        if (SelectedApp is null
            || !string.Equals(SelectedApp.SessionId, sessionId, StringComparison.Ordinal)
            || !HasTool("maui.get_navigation_state"))
        {
            return;
        }

        await NavigationState.RefreshNavigationStateAsync();
    }

    private void RefreshConnectedApps()
    {
        var selectedSessionId = SelectedApp?.SessionId;
        // ToDictionary throws if the known-apps snapshot holds two entries with the same AppId.
        var knownApps = knownAppsDataSource.GetSnapshot()
            .ToDictionary(static app => app.AppId, StringComparer.Ordinal);
        // Sessions without a retrievable snapshot are dropped, and the rest are ordered with the
        // most recently updated first.
        var connected = hostRuntime.GetConnectedAppSessionIds()
            .Select(sessionId => hostRuntime.TryGetSessionSnapshot(sessionId, out var snapshot) ? snapshot : null)
            .Where(static snapshot => snapshot is not null)
            .Cast<AppSessionSnapshot>()
            .OrderByDescending(static snapshot => snapshot.LastUpdatedUtc)
            .Select(snapshot =>
            {
                knownApps.TryGetValue(snapshot.AppId, out var knownApp);
                var deviceProfile = snapshot.DeviceProfile?.Device;
                var appProfile = snapshot.DeviceProfile?.App;
                // The display name is the known app's name, else the reported app name, else the
                // client name, else the app id, trimmed.
                var displayName = FirstNonEmpty(knownApp?.Name, appProfile?.AppName, snapshot.ClientName, snapshot.AppId);
                var deviceSummary = SessionDeviceProfileSummaryBuilder.BuildCompactDeviceSummary(deviceProfile);
                return new ToolConnectedAppViewModel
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

        // Synced in place rather than replaced, so the existing instance for each session
        // survives. That keeps the identity ApplySelectedApp compares against.
        SyncConnectedApps(connected);
        OnPropertyChanged(nameof(HasConnectedApps));
        OnPropertyChanged(nameof(NoConnectedApps));

        // When the previously selected session is still connected, its surviving instance is the
        // current selectedApp, so the call below is a no-op and no reload happens.
        var selected = ConnectedApps.FirstOrDefault(app =>
            string.Equals(app.SessionId, selectedSessionId, StringComparison.Ordinal));
        if (selected is not null)
        {
            _ = SelectConnectedAppAsync(selected);
            return;
        }

        if (ConnectedApps.Count == 0)
        {
            // No sessions: selection is cleared and the status explains why.
            _ = SelectConnectedAppAsync(null);
            CatalogStatus = "No connected app sessions are available.";
            OnPropertyChanged(nameof(CatalogStatus));
            return;
        }

        // A vanished selection falls back to the first app, which is the most recently updated
        // one.
        _ = SelectConnectedAppAsync(ConnectedApps[0]);
    }

    /// <summary>
    /// Reorders ConnectedApps to match the incoming order, updates matching items via Apply,
    /// inserts new ones and removes the rest. For example, existing [A, B] and incoming [C, A]:
    /// insert C at 0 gives [C, A, B], A is already at 1, and B is then removed, leaving [C, A].
    /// </summary>
    private void SyncConnectedApps(IReadOnlyList<ToolConnectedAppViewModel> apps)
    {
        var existingBySessionId = ConnectedApps.ToDictionary(
            static app => app.SessionId,
            StringComparer.Ordinal);

        for (var index = 0; index < apps.Count; index++)
        {
            var app = apps[index];
            if (existingBySessionId.TryGetValue(app.SessionId, out var existing))
            {
                existing.Apply(app);
                var currentIndex = ConnectedApps.IndexOf(existing);
                if (currentIndex != index)
                {
                    ConnectedApps.Move(currentIndex, index);
                }

                existingBySessionId.Remove(app.SessionId);
                continue;
            }

            ConnectedApps.Insert(index, app);
        }

        foreach (var stale in existingBySessionId.Values.ToArray())
        {
            ConnectedApps.Remove(stale);
        }
    }

    /// <summary>
    /// Only sets flags under the lock and asks the scheduler to run. Several events before a flush
    /// result in one rebuild. A later non-empty session id replaces an earlier one, and null leaves
    /// a pending id untouched.
    /// </summary>
    private void QueueConnectedAppsRefresh(string? navigationAutoRefreshSessionId = null)
    {
        lock (refreshGate)
        {
            refreshConnectedAppsPending = true;
            if (!string.IsNullOrWhiteSpace(navigationAutoRefreshSessionId))
            {
                pendingNavigationAutoRefreshSessionId = navigationAutoRefreshSessionId;
            }
        }

        refreshScheduler.Schedule();
    }

    private void FlushPendingRefreshes()
    {
        var refreshConnectedApps = false;
        string? pendingNavigationSessionId;
        // Pending work is copied and reset under the lock, then executed outside it, so events
        // arriving during the rebuild queue a fresh flush.
        lock (refreshGate)
        {
            if (refreshConnectedAppsPending)
            {
                refreshConnectedApps = true;
                refreshConnectedAppsPending = false;
            }

            pendingNavigationSessionId = pendingNavigationAutoRefreshSessionId;
            pendingNavigationAutoRefreshSessionId = string.Empty;
        }

        // The app list is rebuilt before the navigation refresh, so that step sees the current
        // selection.
        if (refreshConnectedApps)
        {
            RefreshConnectedApps();
        }

        if (!string.IsNullOrWhiteSpace(pendingNavigationSessionId))
        {
            _ = AutoPopulateNavigationStateForSelectedAppAsync(pendingNavigationSessionId);
        }
    }

    private void HandleAppConnectionsChanged(object? sender, EventArgs e) => QueueConnectedAppsRefresh();

    private void HandlePairingEventOccurred(object? sender, Host.HostRuntimePairingEvent e) => QueueConnectedAppsRefresh();

    /// <summary>
    /// Only a transition to the foreground also requests a navigation-state refresh for that
    /// session. Other states just refresh the app list.
    /// </summary>
    private void HandleClientAppStateChanged(object? sender, Host.HostRuntimeClientAppStateChangedEvent e)
        => QueueConnectedAppsRefresh(e.CurrentState == AppLifecycleState.Foreground ? e.SessionId : null);

    private void HandleSessionCaptureEventOccurred(object? sender, Host.HostRuntimeSessionCaptureEvent e)
    {
        // Of the capture event kinds, only the two listed here trigger a refresh.
        if (e.Kind is Host.HostRuntimeSessionCaptureEventKind.SessionSnapshotReceived
            or Host.HostRuntimeSessionCaptureEventKind.TextCaptureReceived)
        {
            QueueConnectedAppsRefresh();
        }
    }

    private void HandleSessionTransferEventOccurred(object? sender, Host.HostRuntimeSessionTransferEvent e)
    {
        if (e.Kind == Host.HostRuntimeSessionTransferKind.RemoteClipboardImageReceived)
        {
            QueueConnectedAppsRefresh();
        }
    }

    private void HandleSessionUpdated(object? sender, AppSessionSnapshot snapshot) => QueueConnectedAppsRefresh();

    private void HandleSessionDeleted(object? sender, string sessionId) => QueueConnectedAppsRefresh();

    private void HandleKnownAppsChanged(object? sender, EventArgs e) => QueueConnectedAppsRefresh();

    /// <summary>
    /// Builds category, then scope, then tool rows at levels 0, 1 and 2. Grouping ignores case, and
    /// each group is titled with the first member's spelling. Blank categories become "General" and
    /// blank scopes "Unknown". Category and scope rows start expanded.
    /// </summary>
    private static IReadOnlyList<ToolDefinitionTreeNodeViewModel> BuildToolDefinitionTree(IReadOnlyList<RemoteToolDefinitionViewModel> tools)
    {
        return tools
            .GroupBy(tool => FirstNonEmpty(tool.Category, "General"), StringComparer.OrdinalIgnoreCase)
            .OrderBy(group => group.Key, StringComparer.OrdinalIgnoreCase)
            .Select(categoryGroup =>
            {
                // Ids are path-like, e.g. "category/general/scope/app/tool/files-push-file", so
                // they stay stable across reloads for restoring the selection.
                var categoryId = $"category/{NormalizeNodeId(categoryGroup.Key)}";
                var scopeNodes = categoryGroup
                    .GroupBy(tool => FirstNonEmpty(tool.Scope, "Unknown"), StringComparer.OrdinalIgnoreCase)
                    .OrderBy(group => group.Key, StringComparer.OrdinalIgnoreCase)
                    .Select(scopeGroup =>
                    {
                        var scopeId = $"{categoryId}/scope/{NormalizeNodeId(scopeGroup.Key)}";
                        var toolNodes = scopeGroup
                            .OrderBy(tool => tool.Name, StringComparer.OrdinalIgnoreCase)
                            .Select(tool => CreateToolDefinitionNode(tool, scopeId, level: 2))
                            .ToArray();

                        return new ToolDefinitionTreeNodeViewModel
                        {
                            NodeId = scopeId,
                            Kind = ToolDefinitionTreeNodeKind.Scope,
                            Title = scopeGroup.Key,
                            Subtitle = $"{toolNodes.Length} tool definition(s)",
                            Level = 1,
                            IsExpanded = true,
                            Children = toolNodes
                        };
                    })
                    .ToArray();

                return new ToolDefinitionTreeNodeViewModel
                {
                    NodeId = categoryId,
                    Kind = ToolDefinitionTreeNodeKind.Category,
                    Title = categoryGroup.Key,
                    Subtitle = $"{categoryGroup.Count()} tool definition(s)",
                    Level = 0,
                    IsExpanded = true,
                    Children = scopeNodes
                };
            })
            .ToArray();
    }

    /// <summary>
    /// A tool row starts collapsed and always has two children, for the arguments and result
    /// schemas, one level deeper.
    /// </summary>
    private static ToolDefinitionTreeNodeViewModel CreateToolDefinitionNode(
        RemoteToolDefinitionViewModel tool,
        string parentId,
        int level)
    {
        var nodeId = $"{parentId}/tool/{NormalizeNodeId(tool.ToolId)}";
        var children = new[]
        {
            CreateSchemaRootNode(
                $"{nodeId}/arguments",
                ToolDefinitionTreeNodeKind.ArgumentsSchema,
                "Arguments schema",
                tool.ArgumentsSchemaJson,
                level + 1),
            CreateSchemaRootNode(
                $"{nodeId}/result",
                ToolDefinitionTreeNodeKind.ResultSchema,
                "Result schema",
                tool.ResultSchemaJson,
                level + 1)
        };

        return new ToolDefinitionTreeNodeViewModel
        {
            NodeId = nodeId,
            Kind = ToolDefinitionTreeNodeKind.Tool,
            Title = tool.Name,
            Subtitle = tool.ToolId,
            Level = level,
            ToolDefinition = tool,
            DetailJson = tool.RawDefinitionJson,
            IsExpanded = false,
            Children = children
        };
    }

    /// <summary>
    /// Unparseable or non-object schema text yields a row summarised as "No schema." with no
    /// children, while DetailJson keeps the original text.
    /// </summary>
    private static ToolDefinitionTreeNodeViewModel CreateSchemaRootNode(
        string nodeId,
        ToolDefinitionTreeNodeKind kind,
        string title,
        string schemaJson,
        int level)
    {
        var schema = TryParseJsonObject(schemaJson);
        return new ToolDefinitionTreeNodeViewModel
        {
            NodeId = nodeId,
            Kind = kind,
            Title = title,
            Subtitle = CreateSchemaSummary(schema),
            Level = level,
            DetailJson = schemaJson,
            IsExpanded = false,
            Children = schema is null
                ? []
                : BuildSchemaChildNodes(schema, nodeId, level + 1, depth: 0)
        };
    }

    /// <summary>
    /// Builds child rows from "properties", object-form "items", and "allOf", "anyOf" and "oneOf",
    /// in that order. No other keyword produces children.
    /// </summary>
    private static IReadOnlyList<ToolDefinitionTreeNodeViewModel> BuildSchemaChildNodes(
        JsonObject schema,
        string parentId,
        int level,
        int depth)
    {
        // Bounds recursion: calls start at depth 0, so at most six nested layers below a schema
        // root become rows, and deeper layers are cut off.
        if (depth >= 6)
        {
            return [];
        }

        var nodes = new List<ToolDefinitionTreeNodeViewModel>();
        if (schema["properties"] is JsonObject properties)
        {
            foreach (var property in properties.OrderBy(property => property.Key, StringComparer.OrdinalIgnoreCase))
            {
                // A property whose schema is not an object, for example a boolean schema, gets no
                // row.
                if (property.Value is not JsonObject propertySchema)
                {
                    continue;
                }

                // Keys that differ only by case or punctuation normalise to the same id.
                // FindToolDefinitionNodeById then returns the first in tree order.
                var propertyId = $"{parentId}/property/{NormalizeNodeId(property.Key)}";
                nodes.Add(new ToolDefinitionTreeNodeViewModel
                {
                    NodeId = propertyId,
                    Kind = ToolDefinitionTreeNodeKind.SchemaProperty,
                    Title = property.Key,
                    Subtitle = CreateSchemaSummary(propertySchema),
                    Level = level,
                    DetailJson = RemoteToolJson.SerializePretty(propertySchema),
                    IsExpanded = false,
                    Children = BuildSchemaChildNodes(propertySchema, propertyId, level + 1, depth + 1)
                });
            }
        }

        if (schema["items"] is JsonObject itemsSchema)
        {
            var itemsId = $"{parentId}/items";
            nodes.Add(new ToolDefinitionTreeNodeViewModel
            {
                NodeId = itemsId,
                Kind = ToolDefinitionTreeNodeKind.SchemaBranch,
                Title = "items",
                Subtitle = CreateSchemaSummary(itemsSchema),
                Level = level,
                DetailJson = RemoteToolJson.SerializePretty(itemsSchema),
                IsExpanded = false,
                Children = BuildSchemaChildNodes(itemsSchema, itemsId, level + 1, depth + 1)
            });
        }

        AddComposedSchemaBranchNodes(nodes, schema, "allOf", parentId, level, depth);
        AddComposedSchemaBranchNodes(nodes, schema, "anyOf", parentId, level, depth);
        AddComposedSchemaBranchNodes(nodes, schema, "oneOf", parentId, level, depth);
        return nodes;
    }

    private static void AddComposedSchemaBranchNodes(
        ICollection<ToolDefinitionTreeNodeViewModel> nodes,
        JsonObject schema,
        string branchName,
        string parentId,
        int level,
        int depth)
    {
        if (schema[branchName] is not JsonArray branchArray)
        {
            return;
        }

        // The index comes from the original array, so skipped non-object entries leave gaps. For
        // example, anyOf[0] and anyOf[2] remain when entry 1 is a string.
        for (var index = 0; index < branchArray.Count; index++)
        {
            if (branchArray[index] is not JsonObject branchSchema)
            {
                continue;
            }

            var branchId = $"{parentId}/{branchName}/{index}";
            nodes.Add(new ToolDefinitionTreeNodeViewModel
            {
                NodeId = branchId,
                Kind = ToolDefinitionTreeNodeKind.SchemaBranch,
                Title = $"{branchName}[{index}]",
                Subtitle = CreateSchemaSummary(branchSchema),
                Level = level,
                DetailJson = RemoteToolJson.SerializePretty(branchSchema),
                IsExpanded = false,
                Children = BuildSchemaChildNodes(branchSchema, branchId, level + 1, depth + 1)
            });
        }
    }

    /// <summary>
    /// Depth-first search over the full tree, including collapsed branches, by ordinal NodeId. A
    /// blank id finds nothing.
    /// </summary>
    private static ToolDefinitionTreeNodeViewModel? FindToolDefinitionNodeById(
        IEnumerable<ToolDefinitionTreeNodeViewModel> nodes,
        string? nodeId)
    {
        if (string.IsNullOrWhiteSpace(nodeId))
        {
            return null;
        }

        foreach (var node in nodes)
        {
            if (string.Equals(node.NodeId, nodeId, StringComparison.Ordinal))
            {
                return node;
            }

            var childMatch = FindToolDefinitionNodeById(node.Children, nodeId);
            if (childMatch is not null)
            {
                return childMatch;
            }
        }

        return null;
    }

    /// <summary>
    /// Returns the first row flagged as a tool in depth-first order.
    /// </summary>
    private static ToolDefinitionTreeNodeViewModel? FindFirstToolDefinitionNode(IEnumerable<ToolDefinitionTreeNodeViewModel> nodes)
    {
        foreach (var node in nodes)
        {
            if (node.IsTool)
            {
                return node;
            }

            var childMatch = FindFirstToolDefinitionNode(node.Children);
            if (childMatch is not null)
            {
                return childMatch;
            }
        }

        return null;
    }

    private static JsonObject? TryParseJsonObject(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        // Any parse failure is swallowed. Valid JSON that is not an object, such as an array, also
        // gives null.
        try
        {
            return JsonNode.Parse(json) as JsonObject;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Joins type, property count and description with " · ". For example, an object schema with
    /// two properties described as "Options" gives "object · 2 properties · Options", and one with
    /// none of these gives "Schema branch."
    /// </summary>
    private static string CreateSchemaSummary(JsonObject? schema)
    {
        if (schema is null)
        {
            return "No schema.";
        }

        var type = ReadSchemaType(schema);
        var description = RemoteToolJson.ReadString(schema, "description");
        var propertyCount = schema["properties"] is JsonObject properties ? properties.Count : 0;

        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(type))
        {
            parts.Add(type);
        }

        if (propertyCount > 0)
        {
            // Singular for one property: "1 property".
            parts.Add($"{propertyCount} propert{(propertyCount == 1 ? "y" : "ies")}");
        }

        if (!string.IsNullOrWhiteSpace(description))
        {
            parts.Add(description);
        }

        return parts.Count == 0 ? "Schema branch." : string.Join(" · ", parts);
    }

    /// <summary>
    /// A single type is returned as is. A type array is joined with " | ", so ["string", "null"]
    /// becomes "string | null". Anything else gives an empty string.
    /// </summary>
    private static string ReadSchemaType(JsonObject schema)
    {
        if (schema["type"] is JsonValue value)
        {
            return value.ToString();
        }

        if (schema["type"] is JsonArray values)
        {
            return string.Join(" | ", values.OfType<JsonValue>().Select(value => value.ToString()).Where(value => !string.IsNullOrWhiteSpace(value)));
        }

        return string.Empty;
    }

    /// <summary>
    /// Missing fields get fallbacks: name falls back to the id, then "Unnamed tool". Category and
    /// scope default to "General" and "Unknown", matching the defaults used when grouping the tree.
    /// </summary>
    private static RemoteToolDefinitionViewModel CreateRemoteToolDefinition(JsonObject tool)
    {
        var toolId = RemoteToolJson.ReadString(tool, "id", "unknown");
        return new RemoteToolDefinitionViewModel
        {
            ToolId = toolId,
            Name = FirstNonEmpty(RemoteToolJson.ReadString(tool, "name"), toolId, "Unnamed tool"),
            Description = FirstNonEmpty(RemoteToolJson.ReadString(tool, "description"), "No description."),
            Category = FirstNonEmpty(RemoteToolJson.ReadString(tool, "category"), "General"),
            Scope = FirstNonEmpty(RemoteToolJson.ReadString(tool, "scope"), "Unknown"),
            Keywords = ReadKeywords(tool["keywords"]),
            ArgumentsSchemaJson = RemoteToolJson.SerializePretty(tool["argumentsSchema"]),
            ResultSchemaJson = RemoteToolJson.SerializePretty(tool["resultSchema"]),
            RawDefinitionJson = RemoteToolJson.SerializePretty(tool)
        };
    }

    /// <summary>
    /// Accepts a single value or an array, and joins non-blank array items with ", ". Other shapes
    /// give an empty string.
    /// </summary>
    private static string ReadKeywords(JsonNode? node)
    {
        return node switch
        {
            JsonValue value => value.ToString(),
            JsonArray array => string.Join(", ", array.OfType<JsonValue>().Select(value => value.ToString()).Where(value => !string.IsNullOrWhiteSpace(value))),
            _ => string.Empty
        };
    }

    /// <summary>
    /// Lower-cases the trimmed text, replaces every non-letter, non-digit character with '-', and
    /// trims dashes from the ends. "Files.Push_File" becomes "files-push-file", and input that is
    /// blank or made only of symbols becomes "unknown".
    /// </summary>
    private static string NormalizeNodeId(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "unknown";
        }

        var builder = new StringBuilder(value.Length);
        foreach (var character in value.Trim().ToLowerInvariant())
        {
            builder.Append(char.IsLetterOrDigit(character) ? character : '-');
        }

        var normalized = builder.ToString().Trim('-');
        return string.IsNullOrWhiteSpace(normalized) ? "unknown" : normalized;
    }

    /// <summary>
    /// Returns the first argument that is not null or whitespace, trimmed, or an empty string when
    /// every argument is blank.
    /// </summary>
    private static string FirstNonEmpty(params string?[] values)
        => values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? string.Empty;

    /// <summary>
    /// Joins trimmed non-blank values with " · ", returning null rather than an empty string when
    /// none remain.
    /// </summary>
    private static string? JoinNonEmpty(params string?[] values)
    {
        var normalized = values
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => value!.Trim())
            .ToArray();
        return normalized.Length == 0 ? null : string.Join(" · ", normalized);
    }

    /// <summary>
    /// Ordinal comparison used by the CatalogStatus setter to suppress unchanged notifications.
    /// </summary>
    private static bool SameValue(string left, string right)
        => string.Equals(left, right, StringComparison.Ordinal);

}
