/*
 * Fetches the MAUI navigation state through the owning tools ViewModel's
 * "maui.get_navigation_state" tool and turns the JSON reply into bindable summary rows, stack
 * rows, a flattened Shell tree, a Mermaid flowchart with its WebView source, and pretty-printed
 * raw JSON. RefreshNavigationStateAsync checks tool availability and the busy flag, runs the
 * request inside RunBusyAsync, then ApplyNavigationState builds every result before publishing any
 * of them. HandleToolContextChanged resets all published data when the available tools change. The
 * nested graph builder merges nodes that share an element id, drops duplicate edges, and gives
 * each node its highest-priority style class. The JSON helpers return null or empty for missing or
 * wrongly typed properties, so absent parts of the payload are skipped.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Text;
using System.Text.Json.Nodes;
using Melreto.Host;
using Melreto.Studio.Features.SessionAnalysis;
using Melreto.Studio.Features.Tools;
using Melreto.Studio.Mvvm;
using Melreto.Studio.Utilities;

namespace Melreto.Studio.ViewModels;

/// <summary>
/// ViewModel for inspecting Melreto's MAUI navigation-state tool.
/// </summary>
internal sealed class NavigationStateToolViewModel : BaseViewModel
{
    /// <summary>
    /// Only source of tool availability and tool execution; the constructor rejects null.
    /// </summary>
    private readonly ToolsViewModel tools;
    private readonly ObservableCollection<NavigationStateDetailRowViewModel> summaryRows = new();
    private readonly ObservableCollection<NavigationStateStackEntryViewModel> stackEntries = new();
    private readonly ObservableCollection<NavigationStateShellEntryViewModel> shellEntries = new();
    /// <summary>
    /// Sent with the next request as "includeWindows"; changing it does not trigger a refresh by
    /// itself.
    /// </summary>
    private bool includeWindows = true;
    private bool includeShellItems = true;
    private bool isBusy;
    /// <summary>
    /// Same text CreateReadyStatus returns when the tool is available.
    /// </summary>
    private string status = "Refresh navigation state to render the active MAUI graph.";
    private string mermaidDefinition = string.Empty;
    /// <summary>
    /// Null means no graph; HasGraph and HasNoGraph are derived from it.
    /// </summary>
    private HtmlWebViewSource? graphSource;
    private string rawJson = string.Empty;

    /// <summary>
    /// Initializes a new instance of the <see cref="NavigationStateToolViewModel"/> class.
    /// </summary>
    /// <param name="tools">The owning tools ViewModel.</param>
    public NavigationStateToolViewModel(ToolsViewModel tools)
    {
        this.tools = tools ?? throw new ArgumentNullException(nameof(tools));
    }

    /// <summary>
    /// Gets navigation detail rows.
    /// </summary>
    public ObservableCollection<NavigationStateDetailRowViewModel> SummaryRows => this.summaryRows;

    /// <summary>
    /// Gets navigation stack rows.
    /// </summary>
    public ObservableCollection<NavigationStateStackEntryViewModel> StackEntries => this.stackEntries;

    /// <summary>
    /// Gets Shell item rows.
    /// </summary>
    public ObservableCollection<NavigationStateShellEntryViewModel> ShellEntries => this.shellEntries;

    /// <summary>
    /// Gets or sets a value indicating whether window data is included in the request.
    /// </summary>
    public bool IncludeWindows
    {
        get => this.includeWindows;
        set
        {
            if (this.includeWindows == value)
            {
                return;
            }

            this.includeWindows = value;
            this.OnPropertyChanged(nameof(this.IncludeWindows));
        }
    }

    /// <summary>
    /// Gets or sets a value indicating whether Shell items are included in the request.
    /// </summary>
    public bool IncludeShellItems
    {
        get => this.includeShellItems;
        set
        {
            if (this.includeShellItems == value)
            {
                return;
            }

            this.includeShellItems = value;
            this.OnPropertyChanged(nameof(this.IncludeShellItems));
        }
    }

    /// <summary>
    /// Gets a value indicating whether the tool is running.
    /// </summary>
    public bool IsBusy
    {
        get => this.isBusy;
        private set
        {
            if (this.isBusy == value)
            {
                return;
            }

            this.isBusy = value;
            // CanRefreshNavigationState depends on IsBusy, so bindings on it are notified as well.
            this.OnPropertyChanged(nameof(this.CanRefreshNavigationState));
            this.OnPropertyChanged(nameof(this.IsBusy));
        }
    }

    /// <summary>
    /// Gets a value indicating whether the refresh command can run.
    /// </summary>
    public bool CanRefreshNavigationState => this.tools.HasTool("maui.get_navigation_state") && !this.IsBusy;

    /// <summary>
    /// Gets the status message.
    /// </summary>
    public string Status
    {
        get => this.status;
        private set
        {
            if (string.Equals(this.status, value, StringComparison.Ordinal))
            {
                return;
            }

            this.status = value;
            this.OnPropertyChanged(nameof(this.Status));
        }
    }

    /// <summary>
    /// Gets the rendered Mermaid definition.
    /// </summary>
    public string MermaidDefinition
    {
        get => this.mermaidDefinition;
        private set
        {
            if (string.Equals(this.mermaidDefinition, value, StringComparison.Ordinal))
            {
                return;
            }

            this.mermaidDefinition = value;
            this.OnPropertyChanged(nameof(this.MermaidDefinition));
        }
    }

    /// <summary>
    /// Gets the generated graph source consumed by the WebView.
    /// </summary>
    public HtmlWebViewSource? GraphSource
    {
        get => this.graphSource;
        private set
        {
            // When the same source instance is assigned again, no notifications are raised.
            if (Equals(this.graphSource, value))
            {
                return;
            }

            this.graphSource = value;
            // HasGraph and HasNoGraph have no backing fields, so they are notified here whenever
            // the source changes.
            this.OnPropertyChanged(nameof(this.HasGraph));
            this.OnPropertyChanged(nameof(this.HasNoGraph));
            this.OnPropertyChanged(nameof(this.GraphSource));
        }
    }

    /// <summary>
    /// Gets a value indicating whether a Mermaid graph is available.
    /// </summary>
    public bool HasGraph => this.GraphSource is not null;

    /// <summary>
    /// Gets a value indicating whether no Mermaid graph is available.
    /// </summary>
    public bool HasNoGraph => this.GraphSource is null;

    /// <summary>
    /// Gets the raw JSON returned by Melreto.
    /// </summary>
    public string RawJson
    {
        get => this.rawJson;
        private set
        {
            if (string.Equals(this.rawJson, value, StringComparison.Ordinal))
            {
                return;
            }

            this.rawJson = value;
            // HasRawJson is derived from RawJson and is notified with it.
            this.OnPropertyChanged(nameof(this.HasRawJson));
            this.OnPropertyChanged(nameof(this.RawJson));
        }
    }

    /// <summary>
    /// Gets a value indicating whether raw JSON is available.
    /// </summary>
    public bool HasRawJson => !string.IsNullOrWhiteSpace(this.RawJson);

    /// <summary>
    /// Clears stale navigation data after tool availability changes.
    /// </summary>
    public void HandleToolContextChanged()
    {
        // Empties all three collections so rows from the previously selected app cannot remain
        // visible.
        ObservableCollectionSync.Replace(this.summaryRows, Array.Empty<NavigationStateDetailRowViewModel>());
        ObservableCollectionSync.Replace(this.stackEntries, Array.Empty<NavigationStateStackEntryViewModel>());
        ObservableCollectionSync.Replace(this.shellEntries, Array.Empty<NavigationStateShellEntryViewModel>());
        this.MermaidDefinition = string.Empty;
        this.GraphSource = null;
        this.RawJson = string.Empty;
        // Chooses the ready or unavailable message, depending on whether the tool is currently
        // exposed.
        this.Status = this.CreateReadyStatus();
        // Raised explicitly because tool availability may have changed while IsBusy stayed the
        // same, and the IsBusy setter is then never reached.
        this.OnPropertyChanged(nameof(this.CanRefreshNavigationState));
    }

    /// <summary>
    /// Refreshes navigation state from the selected app.
    /// </summary>
    /// <returns>The operation result.</returns>
    public async Task<OperationResult> RefreshNavigationStateAsync()
    {
        // Checked before the busy flag, so a missing tool is reported as a failure even while a
        // refresh is running.
        if (!this.tools.HasTool("maui.get_navigation_state"))
        {
            return OperationResult.Failure("The selected app does not expose maui.get_navigation_state.");
        }

        if (this.IsBusy)
        {
            // Reported as success without starting a second request; the refresh already running
            // still publishes its own results.
            return OperationResult.Success("Navigation state refresh is already in progress.");
        }

        return await this.RunBusyAsync(async () =>
        {
            this.Status = "Loading MAUI navigation state...";
            // Captures the two flag values at the moment of the call; toggling them later affects
            // only the next refresh.
            var arguments = new JsonObject
            {
                ["includeWindows"] = this.IncludeWindows,
                ["includeShellItems"] = this.IncludeShellItems,
            };
            var result = await this.tools.ExecuteToolAsync("maui.get_navigation_state", arguments);
            if (!result.IsSuccess)
            {
                // On a failed call the message is shown in Status and also returned, and the
                // previously loaded rows and graph stay as they were.
                this.Status = result.Message;
                return OperationResult.Failure(result.Message);
            }

            // A result that is null, an array or a plain value is rejected here, before any
            // published data is touched.
            if (result.Result is not JsonObject payload)
            {
                this.Status = "Navigation state response did not include a JSON object.";
                return OperationResult.Failure(this.Status);
            }

            this.ApplyNavigationState(payload);
            // Status at this point holds the "Loaded navigation graph..." text written by
            // ApplyNavigationState.
            return OperationResult.Success(this.Status);
        });
    }

    private void ApplyNavigationState(JsonObject payload)
    {
        // Everything is built first and published afterwards; the summary rows need the finished
        // stack and Shell rows for their counts.
        var stackRows = BuildStackEntries(payload);
        var shellRows = BuildShellEntries(payload);
        var summaryRows = BuildSummaryRows(payload, stackRows, shellRows);
        var mermaid = BuildMermaidDefinition(payload);

        // The collections and properties are updated only after every build step has finished, so
        // an exception during building leaves the previous display unchanged.
        ObservableCollectionSync.Replace(this.summaryRows, summaryRows);
        ObservableCollectionSync.Replace(this.stackEntries, stackRows);
        ObservableCollectionSync.Replace(this.shellEntries, shellRows);
        this.MermaidDefinition = mermaid;
        this.GraphSource = MermaidHtmlBuilder.CreateSource(mermaid);
        this.RawJson = RemoteToolJson.SerializePretty(payload);
        // Status is set last, after the graph and JSON have been assigned.
        this.Status = CreateLoadedStatus(payload, stackRows, shellRows);
    }

    /// <summary>
    /// Holds IsBusy true for the whole awaited action; the finally block clears it after success, a
    /// failure result or an exception.
    /// </summary>
    private async Task<OperationResult> RunBusyAsync(Func<Task<OperationResult>> action)
    {
        this.IsBusy = true;
        try
        {
            return await action();
        }
        finally
        {
            this.IsBusy = false;
        }
    }

    /// <summary>
    /// Uses the same availability test as RefreshNavigationStateAsync and
    /// CanRefreshNavigationState.
    /// </summary>
    private string CreateReadyStatus()
    {
        return this.tools.HasTool("maui.get_navigation_state")
            ? "Refresh navigation state to render the active MAUI graph."
            : "The selected app does not expose maui.get_navigation_state.";
    }

    /// <summary>
    /// Builds the success message, for example "Loaded navigation graph for ContentPage: Home (3
    /// navigation page(s), 1 modal page(s)). 2 Shell item(s)."; the Shell sentence is left out when
    /// there are no Shell entries.
    /// </summary>
    private static string CreateLoadedStatus(
        JsonObject payload,
        IReadOnlyList<NavigationStateStackEntryViewModel> stackEntries,
        IReadOnlyList<NavigationStateShellEntryViewModel> shellEntries)
    {
        var currentPage = GetObject(payload, "currentPage");
        // Matches the capitalized stack names that BuildStackEntries assigns, not the lowercase
        // names used in the graph.
        var navigationCount = stackEntries.Count(entry => string.Equals(entry.StackName, "Navigation", StringComparison.Ordinal));
        var modalCount = stackEntries.Count(entry => string.Equals(entry.StackName, "Modal", StringComparison.Ordinal));
        var shellCount = shellEntries.Count == 0 ? string.Empty : $" {shellEntries.Count} Shell item(s).";
        return $"Loaded navigation graph for {CreateElementDisplayName(currentPage)} ({navigationCount} navigation page(s), {modalCount} modal page(s)).{shellCount}";
    }

    /// <summary>
    /// Rows appear in a fixed order; AddRow drops blank values, so missing strings such as platform
    /// disappear, while missing objects still show as "(unknown)" and counts still show as "0".
    /// </summary>
    private static IReadOnlyList<NavigationStateDetailRowViewModel> BuildSummaryRows(
        JsonObject payload,
        IReadOnlyList<NavigationStateStackEntryViewModel> stackEntries,
        IReadOnlyList<NavigationStateShellEntryViewModel> shellEntries)
    {
        var rows = new List<NavigationStateDetailRowViewModel>();
        AddRow(rows, "Platform", RemoteToolJson.ReadString(payload, "platform"));
        AddRow(rows, "Captured", RemoteToolJson.ReadString(payload, "capturedAtUtc"));
        AddRow(rows, "Window Count", RemoteToolJson.ReadInt(payload, "windowCount").ToString());

        var navigation = GetObject(payload, "navigation");
        AddRow(rows, "Active Window", CreateElementDisplayName(GetObject(payload, "activeWindow")));
        AddRow(rows, "Root Page", CreateElementDisplayName(GetObject(payload, "rootPage")));
        AddRow(rows, "Current Page", CreateElementDisplayName(GetObject(payload, "currentPage")));
        // The top-level activeNavigationPage takes precedence; navigation.activeNavigationPage is
        // used only when the top-level object is absent.
        AddRow(rows, "Active Navigation Page", CreateElementDisplayName(FirstObject(GetObject(payload, "activeNavigationPage"), GetObject(navigation, "activeNavigationPage"))));
        AddRow(rows, "Navigation Stack", stackEntries.Count(entry => string.Equals(entry.StackName, "Navigation", StringComparison.Ordinal)).ToString());
        AddRow(rows, "Modal Stack", stackEntries.Count(entry => string.Equals(entry.StackName, "Modal", StringComparison.Ordinal)).ToString());
        // Prefers navigation.shellCurrentState and passes shell.currentState as ReadString's
        // fallback argument.
        AddRow(rows, "Shell Route", RemoteToolJson.ReadString(navigation, "shellCurrentState", RemoteToolJson.ReadString(GetObject(payload, "shell"), "currentState")));
        AddRow(rows, "Shell Items", shellEntries.Count.ToString());
        AddFlyoutSummaryRows(rows, navigation);
        AddTabbedSummaryRows(rows, navigation);
        return rows;
    }

    /// <summary>
    /// Adds nothing when the payload has no navigation.flyout object, because GetObject also
    /// accepts a null navigation.
    /// </summary>
    private static void AddFlyoutSummaryRows(List<NavigationStateDetailRowViewModel> rows, JsonObject? navigation)
    {
        var flyout = GetObject(navigation, "flyout");
        if (flyout is null)
        {
            return;
        }

        // Written out as "True"/"False" so that AddRow, which drops blank values, always keeps the
        // row.
        AddRow(rows, "Flyout Presented", RemoteToolJson.ReadBoolean(flyout, "isPresented") ? "True" : "False");
        AddRow(rows, "Flyout Page", CreateElementDisplayName(GetObject(flyout, "flyoutPage")));
        AddRow(rows, "Detail Page", CreateElementDisplayName(GetObject(flyout, "detailPage")));
        AddRow(rows, "Displayed Flyout Child", CreateElementDisplayName(GetObject(flyout, "displayedPage")));
    }

    private static void AddTabbedSummaryRows(List<NavigationStateDetailRowViewModel> rows, JsonObject? navigation)
    {
        var tabbed = GetObject(navigation, "tabbed");
        if (tabbed is null)
        {
            return;
        }

        AddRow(rows, "Tabbed Page", CreateElementDisplayName(GetObject(tabbed, "page")));
        AddRow(rows, "Selected Tab", CreateElementDisplayName(GetObject(tabbed, "currentPage")));
        // A missing tabs array counts as zero tabs.
        AddRow(rows, "Tab Count", (GetArray(tabbed, "tabs")?.Count ?? 0).ToString());
    }

    private static IReadOnlyList<NavigationStateStackEntryViewModel> BuildStackEntries(JsonObject payload)
    {
        var entries = new List<NavigationStateStackEntryViewModel>();
        var navigation = GetObject(payload, "navigation");
        // The current page id comes from navigation.currentPageId, or else from currentPage.id; it
        // is trimmed and is empty when neither is present, in which case no stack entry is marked
        // current.
        var currentPageId = FirstNonEmpty(RemoteToolJson.ReadString(navigation, "currentPageId"), RemoteToolJson.ReadString(GetObject(payload, "currentPage"), "id"));
        // Navigation entries come before modal entries, and each stack numbers its own entries
        // from zero.
        AddStackEntries(entries, "Navigation", GetArray(navigation, "navigationStack"), currentPageId);
        AddStackEntries(entries, "Modal", GetArray(navigation, "modalStack"), currentPageId);
        return entries;
    }

    private static void AddStackEntries(
        List<NavigationStateStackEntryViewModel> entries,
        string stackName,
        JsonArray? stack,
        string currentPageId)
    {
        if (stack is null)
        {
            return;
        }

        var index = 0;
        // Nulls and non-object items are skipped and not counted, so [A, null, B] yields indexes 0
        // and 1.
        foreach (var element in stack.OfType<JsonObject>())
        {
            entries.Add(new NavigationStateStackEntryViewModel
            {
                StackName = stackName,
                Index = index,
                Title = CreateElementDisplayName(element),
                DetailSummary = CreateElementDetailSummary(element),
                IsCurrent = IsElementId(element, currentPageId),
            });
            index++;
        }
    }

    private static IReadOnlyList<NavigationStateShellEntryViewModel> BuildShellEntries(JsonObject payload)
    {
        // Without a shell object the Shell list is empty, which also removes the Shell clause from
        // the loaded status.
        var shell = GetObject(payload, "shell");
        if (shell is null)
        {
            return Array.Empty<NavigationStateShellEntryViewModel>();
        }

        var entries = new List<NavigationStateShellEntryViewModel>();
        // A missing items, sections or contents array is treated as empty, so partial Shell trees
        // still flatten.
        var items = GetArray(shell, "items") ?? new JsonArray();
        foreach (var item in items.OfType<JsonObject>())
        {
            // Flattens depth-first, so each item is followed by its sections and each section by
            // its contents: Item(0), Section(1), Content(2), Content(2), Section(1), and so on.
            AddShellEntry(entries, "Item", item, 0);
            var sections = GetArray(item, "sections") ?? new JsonArray();
            foreach (var section in sections.OfType<JsonObject>())
            {
                AddShellEntry(entries, "Section", section, 1);
                var contents = GetArray(section, "contents") ?? new JsonArray();
                foreach (var content in contents.OfType<JsonObject>())
                {
                    AddShellEntry(entries, "Content", content, 2);
                }
            }
        }

        return entries;
    }

    private static void AddShellEntry(
        List<NavigationStateShellEntryViewModel> entries,
        string kind,
        JsonObject element,
        int depth)
    {
        entries.Add(new NavigationStateShellEntryViewModel
        {
            Kind = kind,
            Depth = depth,
            Title = CreateElementDisplayName(element),
            DetailSummary = CreateElementDetailSummary(element),
            IsCurrent = RemoteToolJson.ReadBoolean(element, "isCurrent"),
        });
    }

    private static string BuildMermaidDefinition(JsonObject payload)
    {
        // Each node added below is keyed by its element id, so the same page reached through
        // several paths becomes one node with merged roles.
        var graph = new NavigationStateGraphBuilder();
        var navigation = GetObject(payload, "navigation");
        var activeWindow = GetObject(payload, "activeWindow");
        var rootPage = GetObject(payload, "rootPage");
        var currentPage = GetObject(payload, "currentPage");
        var activeNavigationPage = FirstObject(GetObject(payload, "activeNavigationPage"), GetObject(navigation, "activeNavigationPage"));
        var currentPageId = FirstNonEmpty(RemoteToolJson.ReadString(navigation, "currentPageId"), RemoteToolJson.ReadString(currentPage, "id"));

        // A missing object gives a null node id, and AddEdge ignores edges with a null end, so
        // absent parts simply drop out of the graph.
        var activeWindowNode = graph.AddElementNode(activeWindow, "active window", "window");
        var rootPageNode = graph.AddElementNode(rootPage, "root page", "root");
        var currentPageNode = graph.AddElementNode(currentPage, "current page", "current");
        // If the root page and the current page share an id "p1", both calls return the same node,
        // whose label lists "root page, current page" and whose class becomes "current" because it
        // outranks "root".
        var activeNavigationPageNode = graph.AddElementNode(activeNavigationPage, "active navigation page", "navigation");

        // AddEdge skips self-loops, so when the window's root page is also the active navigation
        // page, no edge loops back on the same node.
        graph.AddEdge(activeWindowNode, rootPageNode, "root page");
        graph.AddEdge(rootPageNode, activeNavigationPageNode, "active navigation");
        AddStackToGraph(graph, GetArray(navigation, "navigationStack"), "navigation", currentPageId, rootPageNode);
        // Modal pages hang from the current page when there is one, and otherwise from the root
        // page.
        AddStackToGraph(graph, GetArray(navigation, "modalStack"), "modal", currentPageId, currentPageNode ?? rootPageNode);
        // Runs after the stacks, so windows, Shell, flyout and tab elements with known ids reuse
        // the nodes that already exist.
        AddWindowsToGraph(graph, payload, activeWindowNode);
        AddShellToGraph(graph, payload, rootPageNode, currentPageId);
        AddFlyoutToGraph(graph, navigation, rootPageNode, currentPageId);
        AddTabbedToGraph(graph, navigation, rootPageNode, currentPageId);

        return graph.Build();
    }

    private static void AddStackToGraph(
        NavigationStateGraphBuilder graph,
        JsonArray? stack,
        string stackName,
        string currentPageId,
        string? parentNode)
    {
        // An empty or missing stack adds no nodes or edges.
        if (stack is null || stack.Count == 0)
        {
            return;
        }

        string? previousNode = null;
        var index = 0;
        foreach (var element in stack.OfType<JsonObject>())
        {
            var isCurrent = IsElementId(element, currentPageId);
            // Modal entries always request "modal"; a modal page that is also current still ends
            // up "current" because ChooseClassName keeps the higher-priority class.
            var className = string.Equals(stackName, "modal", StringComparison.Ordinal) ? "modal" : isCurrent ? "current" : "page";
            var node = graph.AddElementNode(
                element,
                isCurrent ? "current page" : $"{stackName} {index}",
                className);
            // The first element is linked from the parent with the stack name as label and each
            // later one from its predecessor with "next", e.g. R -navigation-> A -next-> B -next->
            // C; a null parent leaves A unlinked.
            if (index == 0)
            {
                graph.AddEdge(parentNode, node, stackName);
            }
            else
            {
                graph.AddEdge(previousNode, node, "next");
            }

            previousNode = node;
            index++;
        }
    }

    private static void AddWindowsToGraph(NavigationStateGraphBuilder graph, JsonObject payload, string? activeWindowNode)
    {
        // Windows are added only when the payload includes a windows array, which depends on the
        // includeWindows request flag.
        var windows = GetArray(payload, "windows");
        if (windows is null)
        {
            return;
        }

        var index = 0;
        foreach (var windowElement in windows.OfType<JsonObject>())
        {
            var windowNode = graph.AddElementNode(windowElement, $"window {index}", "window");
            // Only the first window edge is labeled "windows"; the others have a blank label,
            // which Build renders as a plain arrow.
            graph.AddEdge(activeWindowNode, windowNode, index == 0 ? "windows" : string.Empty);
            // Each window's page is added with class "page", the lowest priority, so it never
            // downgrades a node that already exists for that page.
            graph.AddEdge(windowNode, GetObject(windowElement, "page"), "page");
            index++;
        }
    }

    private static void AddShellToGraph(
        NavigationStateGraphBuilder graph,
        JsonObject payload,
        string? rootPageNode,
        string currentPageId)
    {
        var shell = GetObject(payload, "shell");
        if (shell is null)
        {
            return;
        }

        // The route text node uses the fixed key "shell-route", so at most one route node exists
        // per graph.
        var shellStateText = RemoteToolJson.ReadString(shell, "currentState");
        if (!string.IsNullOrWhiteSpace(shellStateText))
        {
            var shellStateNode = graph.AddTextNode("shell-route", "Shell route", shellStateText, "shell");
            graph.AddEdge(rootPageNode, shellStateNode, "route");
        }

        // Builds the current item, section, content and page chain; the same elements normally
        // reappear in the items loop below and merge with these nodes by id.
        var currentItemNode = graph.AddElementNode(GetObject(shell, "currentItem"), "current Shell item", "shell");
        var currentSectionNode = graph.AddElementNode(GetObject(shell, "currentSection"), "current Shell section", "shell");
        var currentContentNode = graph.AddElementNode(GetObject(shell, "currentContent"), "current Shell content", "shell");
        var currentShellPageNode = graph.AddElementNode(GetObject(shell, "currentPage"), "Shell current page", "current");
        graph.AddEdge(rootPageNode, currentItemNode, "current item");
        graph.AddEdge(currentItemNode, currentSectionNode, "section");
        graph.AddEdge(currentSectionNode, currentContentNode, "content");
        graph.AddEdge(currentContentNode, currentShellPageNode, "page");

        var items = GetArray(shell, "items") ?? new JsonArray();
        foreach (var item in items.OfType<JsonObject>())
        {
            // The edge from the root is labeled "Shell" while the current chain uses "current
            // item"; edge keys include the label, so both edges are kept for the current item.
            var itemNode = graph.AddElementNode(item, "Shell item", RemoteToolJson.ReadBoolean(item, "isCurrent") ? "current" : "shell");
            graph.AddEdge(rootPageNode, itemNode, "Shell");
            var sections = GetArray(item, "sections") ?? new JsonArray();
            foreach (var section in sections.OfType<JsonObject>())
            {
                var sectionNode = graph.AddElementNode(section, "Shell section", RemoteToolJson.ReadBoolean(section, "isCurrent") ? "current" : "shell");
                graph.AddEdge(itemNode, sectionNode, "section");
                var contents = GetArray(section, "contents") ?? new JsonArray();
                foreach (var content in contents.OfType<JsonObject>())
                {
                    var contentNode = graph.AddElementNode(
                        content,
                        "Shell content",
                        RemoteToolJson.ReadBoolean(content, "isCurrent") || IsElementId(content, currentPageId) ? "current" : "shell");
                    graph.AddEdge(sectionNode, contentNode, "content");
                }
            }
        }
    }

    private static void AddFlyoutToGraph(
        NavigationStateGraphBuilder graph,
        JsonObject? navigation,
        string? rootPageNode,
        string currentPageId)
    {
        var flyout = GetObject(navigation, "flyout");
        if (flyout is null)
        {
            return;
        }

        // "page" is the FlyoutPage container, "flyoutPage" is its menu page and "detailPage" is
        // its detail page.
        var flyoutPageNode = graph.AddElementNode(GetObject(flyout, "page"), "FlyoutPage", "flyout");
        var flyoutMenuPageNode = graph.AddElementNode(GetObject(flyout, "flyoutPage"), "flyout menu page", "flyout");
        var detailPageNode = graph.AddElementNode(GetObject(flyout, "detailPage"), "flyout detail page", "page");
        var displayedPage = GetObject(flyout, "displayedPage");
        // The role reflects isPresented: while the menu is shown, the displayed page is labeled as
        // the menu page.
        var displayedNode = graph.AddElementNode(
            displayedPage,
            RemoteToolJson.ReadBoolean(flyout, "isPresented") ? "displayed menu page" : "displayed detail page",
            IsElementId(displayedPage, currentPageId) ? "current" : "flyout");
        graph.AddEdge(rootPageNode, flyoutPageNode, "flyout");
        graph.AddEdge(flyoutPageNode, flyoutMenuPageNode, "menu");
        graph.AddEdge(flyoutPageNode, detailPageNode, "detail");
        graph.AddEdge(flyoutPageNode, displayedNode, "displayed");
    }

    private static void AddTabbedToGraph(
        NavigationStateGraphBuilder graph,
        JsonObject? navigation,
        string? rootPageNode,
        string currentPageId)
    {
        var tabbed = GetObject(navigation, "tabbed");
        if (tabbed is null)
        {
            return;
        }

        // Adds nothing when the payload has no navigation.tabbed object.
        var tabbedPageNode = graph.AddElementNode(GetObject(tabbed, "page"), "TabbedPage", "tab");
        graph.AddEdge(rootPageNode, tabbedPageNode, "tabs");
        var tabs = GetArray(tabbed, "tabs") ?? new JsonArray();
        foreach (var tab in tabs.OfType<JsonObject>())
        {
            var isCurrent = RemoteToolJson.ReadBoolean(tab, "isCurrent") || IsElementId(tab, currentPageId);
            var tabNode = graph.AddElementNode(
                tab,
                isCurrent ? "selected tab" : "tab",
                isCurrent ? "current" : "tab");
            // The edge label is the tab's "index" value from the JSON, not its position in the
            // loop.
            graph.AddEdge(tabbedPageNode, tabNode, RemoteToolJson.ReadInt(tab, "index").ToString());
        }
    }

    private static JsonObject? GetObject(JsonNode? node, string propertyName)
    {
        // Returns null for a null node, a non-object node, a missing property or a property that
        // is not an object, so lookups can be chained without null checks.
        return node is JsonObject obj && obj[propertyName] is JsonObject value ? value : null;
    }

    /// <summary>
    /// Returns the first non-null argument, or null when all of them are null.
    /// </summary>
    private static JsonObject? FirstObject(params JsonObject?[] values)
    {
        foreach (var value in values)
        {
            if (value is not null)
            {
                return value;
            }
        }

        return null;
    }

    private static JsonArray? GetArray(JsonNode? node, string propertyName)
    {
        // Same null rules as GetObject, but for array-valued properties.
        return node is JsonObject obj && obj[propertyName] is JsonArray array ? array : null;
    }

    private static bool IsElementId(JsonObject? element, string elementId)
    {
        // A blank target id never matches anything; non-blank ids are compared ignoring case.
        return !string.IsNullOrWhiteSpace(elementId) &&
            string.Equals(RemoteToolJson.ReadString(element, "id"), elementId, StringComparison.OrdinalIgnoreCase);
    }

    private static string CreateElementDisplayName(JsonObject? element)
    {
        if (element is null)
        {
            return "(unknown)";
        }

        // The title falls back from title to label to automationId; for example, type
        // "ContentPage" with only automationId "Login" becomes "ContentPage: Login", and with no
        // title at all just "ContentPage".
        var type = RemoteToolJson.ReadString(element, "type", "(unknown type)");
        var title = FirstNonEmpty(
            RemoteToolJson.ReadString(element, "title"),
            RemoteToolJson.ReadString(element, "label"),
            RemoteToolJson.ReadString(element, "automationId"));
        return string.IsNullOrWhiteSpace(title) ? type : $"{type}: {title}";
    }

    private static string CreateElementDetailSummary(JsonObject? element)
    {
        if (element is null)
        {
            return string.Empty;
        }

        // Produces text such as "page | automation: Login | id: 42", keeping only the parts that
        // are present.
        return JoinNonEmpty(
            RemoteToolJson.ReadString(element, "kind"),
            CreatePrefixedValue("automation", RemoteToolJson.ReadString(element, "automationId")),
            CreatePrefixedValue("style", RemoteToolJson.ReadString(element, "styleId")),
            CreatePrefixedValue("class", RemoteToolJson.ReadString(element, "classId")),
            CreatePrefixedValue("id", RemoteToolJson.ReadString(element, "id")));
    }

    private static string CreatePrefixedValue(string prefix, string value)
    {
        return string.IsNullOrWhiteSpace(value) ? string.Empty : prefix + ": " + value;
    }

    /// <summary>
    /// Rows whose value is null, empty or whitespace are dropped.
    /// </summary>
    private static void AddRow(List<NavigationStateDetailRowViewModel> rows, string key, string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        rows.Add(new NavigationStateDetailRowViewModel
        {
            Key = key,
            Value = value,
        });
    }

    /// <summary>
    /// Returns the first non-blank value, trimmed, or an empty string when all values are blank.
    /// </summary>
    private static string FirstNonEmpty(params string?[] values)
    {
        foreach (var value in values)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Trims each non-blank value and joins them with " | "; returns empty when none remain.
    /// </summary>
    private static string JoinNonEmpty(params string?[] values)
    {
        var parts = values
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => value!.Trim())
            .ToArray();
        return parts.Length == 0 ? string.Empty : string.Join(" | ", parts);
    }

    /// <summary>
    /// Collects nodes and edges for the Mermaid flowchart and renders them in Build; nodes are
    /// identified by a key and exposed to callers only through their generated Mermaid ids.
    /// </summary>
    private sealed class NavigationStateGraphBuilder
    {
        private readonly Dictionary<string, NavigationStateGraphNode> nodesByKey = new(StringComparer.Ordinal);
        private readonly List<NavigationStateGraphEdge> edges = [];
        /// <summary>
        /// Holds "from-&gt;to:label" strings so that an identical edge is emitted only once.
        /// </summary>
        private readonly HashSet<string> edgeKeys = new(StringComparer.Ordinal);
        /// <summary>
        /// Decides which class a merged node keeps: the higher number wins, so "current" (8) beats
        /// every other class and "page" (0) never replaces anything.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, int> ClassPriority = new Dictionary<string, int>(StringComparer.Ordinal)
        {
            ["page"] = 0,
            ["root"] = 1,
            ["window"] = 2,
            ["shell"] = 3,
            ["navigation"] = 4,
            ["flyout"] = 5,
            ["tab"] = 6,
            ["modal"] = 7,
            ["current"] = 8,
        };

        public string? AddElementNode(JsonObject? element, string role, string className)
        {
            if (element is null)
            {
                return null;
            }

            // Elements without an id get a key built from the role and the current node count,
            // e.g. "window 1:4", so each id-less element becomes its own node.
            var key = FirstNonEmpty(RemoteToolJson.ReadString(element, "id"), $"{role}:{this.nodesByKey.Count}");
            return this.AddNode(key, CreateElementDisplayName(element), role, className);
        }

        /// <summary>
        /// The title serves as both display prefix and role, so the route node's label reads "Shell
        /// route: //home - Shell route".
        /// </summary>
        public string AddTextNode(string key, string title, string detail, string className)
        {
            return this.AddNode(key, title + ": " + detail, title, className);
        }

        public void AddEdge(string? fromNode, string? toNode, string label)
        {
            // Edges with a blank end, or from a node to itself, are dropped silently.
            if (string.IsNullOrWhiteSpace(fromNode) ||
                string.IsNullOrWhiteSpace(toNode) ||
                string.Equals(fromNode, toNode, StringComparison.Ordinal))
            {
                return;
            }

            // The label is part of the key, so the same pair of nodes may have several edges with
            // different labels, but never two with the same label.
            var edgeKey = $"{fromNode}->{toNode}:{label}";
            if (!this.edgeKeys.Add(edgeKey))
            {
                return;
            }

            this.edges.Add(new NavigationStateGraphEdge(fromNode, toNode, label));
        }

        public void AddEdge(string? fromNode, JsonObject? toElement, string label)
        {
            // The label doubles as the new node's role and the class is "page", so the role text
            // appears in the node label.
            this.AddEdge(fromNode, this.AddElementNode(toElement, label, "page"), label);
        }

        public string Build()
        {
            // Returns a one-node placeholder chart instead of an empty flowchart.
            if (this.nodesByKey.Count == 0)
            {
                return "flowchart TB\n    empty[\"No navigation state returned\"]";
            }

            var builder = new StringBuilder();
            builder.AppendLine("flowchart TB");
            // One classDef is defined for each of the nine names in ClassPriority, so every class
            // statement emitted below refers to a defined style.
            builder.AppendLine("    classDef current fill:#33FA441F,stroke:#FA441F,color:#1A1A1E;");
            builder.AppendLine("    classDef modal fill:#1FEAB308,stroke:#EAB308,color:#1A1A1E;");
            builder.AppendLine("    classDef shell fill:#1F22C55E,stroke:#22C55E,color:#1A1A1E;");
            builder.AppendLine("    classDef navigation fill:#33FA441F,stroke:#FC8B70,color:#1A1A1E;");
            builder.AppendLine("    classDef flyout fill:#1FFA441F,stroke:#FA441F,color:#1A1A1E;");
            builder.AppendLine("    classDef tab fill:#08000000,stroke:#26000000,color:#1A1A1E;");
            builder.AppendLine("    classDef window fill:#EDEDE6,stroke:#26000000,color:#1A1A1E;");
            builder.AppendLine("    classDef root fill:#F5F5EF,stroke:#FA441F,color:#1A1A1E;");
            builder.AppendLine("    classDef page fill:#FFFFFF,stroke:#26000000,color:#1A1A1E;");

            // Each node is written as N0["escaped label"], using the generated id rather than the
            // element id.
            foreach (var node in this.nodesByKey.Values)
            {
                builder.Append("    ");
                builder.Append(node.MermaidId);
                builder.Append("[\"");
                builder.Append(EscapeMermaidText(node.Label));
                builder.AppendLine("\"]");
            }

            foreach (var edge in this.edges)
            {
                builder.Append("    ");
                builder.Append(edge.FromNode);
                // A blank label produces "N0 --> N1"; otherwise the output is "N0 -->|label| N1".
                if (string.IsNullOrWhiteSpace(edge.Label))
                {
                    builder.Append(" --> ");
                }
                else
                {
                    builder.Append(" -->|");
                    builder.Append(EscapeMermaidText(edge.Label));
                    builder.Append("| ");
                }

                builder.AppendLine(edge.ToNode);
            }

            // Class assignments are written after all edges, once every node's final class has
            // been settled.
            foreach (var node in this.nodesByKey.Values)
            {
                builder.Append("    class ");
                builder.Append(node.MermaidId);
                builder.Append(' ');
                builder.AppendLine(node.ClassName);
            }

            return builder.ToString();
        }

        private string AddNode(string key, string displayName, string role, string className)
        {
            if (!this.nodesByKey.TryGetValue(key, out var node))
            {
                node = new NavigationStateGraphNode
                {
                    MermaidId = $"N{this.nodesByKey.Count}",
                    DisplayName = displayName,
                    ClassName = NormalizeClassName(className),
                };
                this.nodesByKey[key] = node;
            }

            // This also runs for an existing node: the role is appended and the class may rise,
            // but the display name from the first insertion is kept.
            node.AddRole(role);
            node.ClassName = ChooseClassName(node.ClassName, className);
            return node.MermaidId;
        }

        private static string ChooseClassName(string currentClassName, string requestedClassName)
        {
            var current = NormalizeClassName(currentClassName);
            var requested = NormalizeClassName(requestedClassName);
            // On a tie the current class stays; for example, an existing "current" (8) node asked
            // for "modal" (7) remains "current".
            return ClassPriority[requested] > ClassPriority[current] ? requested : current;
        }

        private static string NormalizeClassName(string className)
        {
            // Any name outside the priority table is stored as "page", which keeps the dictionary
            // lookups in ChooseClassName from throwing.
            return ClassPriority.ContainsKey(className) ? className : "page";
        }

        private static string EscapeMermaidText(string text)
        {
            // Blank text becomes "(empty)", and line breaks, quotes, brackets, braces and pipes
            // are replaced, since those characters delimit node text and edge labels in the
            // emitted syntax.
            var escaped = string.IsNullOrWhiteSpace(text) ? "(empty)" : text.Trim();
            escaped = escaped.Replace('\r', ' ').Replace('\n', ' ');
            escaped = escaped.Replace("\"", "'", StringComparison.Ordinal);
            escaped = escaped.Replace("[", "(", StringComparison.Ordinal).Replace("]", ")", StringComparison.Ordinal);
            escaped = escaped.Replace("{", "(", StringComparison.Ordinal).Replace("}", ")", StringComparison.Ordinal);
            escaped = escaped.Replace("|", "/", StringComparison.Ordinal);
            // Texts longer than 120 characters keep their first 117 characters plus "...", giving
            // exactly 120.
            return escaped.Length <= 120 ? escaped : escaped[..117] + "...";
        }
    }

    private sealed class NavigationStateGraphNode
    {
        /// <summary>
        /// Roles in the order they were first added, without duplicates; Label appends them after
        /// the display name.
        /// </summary>
        private readonly List<string> roles = [];

        public required string MermaidId { get; init; }

        public required string DisplayName { get; init; }

        /// <summary>
        /// Settable because AddNode can raise the class when the same node is added again.
        /// </summary>
        public required string ClassName { get; set; }

        /// <summary>
        /// For example "ContentPage: Home - root page, current page"; with no roles it is just the
        /// display name.
        /// </summary>
        public string Label => this.roles.Count == 0
            ? this.DisplayName
            : this.DisplayName + " - " + string.Join(", ", this.roles);

        public void AddRole(string role)
        {
            if (string.IsNullOrWhiteSpace(role) || this.roles.Contains(role))
            {
                return;
            }

            this.roles.Add(role);
        }
    }

    /// <summary>
    /// FromNode and ToNode hold generated Mermaid ids such as "N3", not element ids.
    /// </summary>
    private sealed record NavigationStateGraphEdge(string FromNode, string ToNode, string Label);
}
