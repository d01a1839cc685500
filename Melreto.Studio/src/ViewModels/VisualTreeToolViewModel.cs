/*
 * Loads a running app's element tree through whichever tree tool it offers, flattens it into rows
 * and lets a user select or hover them, then reads and changes the selected element's properties,
 * binding context and commands through further remote tools. The raw tree answer is kept in
 * treePayload and the last screenshot in screenshot. Every rebuild of the rows goes through
 * ApplyTreePayload, which fits the tree to the screenshot's pixel size and restores the selection
 * by node id. Every remote call goes through RunBusyAsync, so only one runs at a time, and node
 * calls also go through RunNodeToolAsync. Changing the selection discards whatever was read for
 * the previous element.
 */
using System.Collections.ObjectModel;
using System.Text.Json.Nodes;
using Melreto.Host;
using Melreto.Studio.Features.Tools;
using Melreto.Studio.Mvvm;
using Melreto.Studio.Pages.WorkspacePanels;
using Melreto.Studio.Utilities;

namespace Melreto.Studio.ViewModels;

/// <summary>
/// The live visual-tree inspector of the selected app, shared by the Tools panel and the
/// dashboard: loads the element tree through the app's ui.*/maui.*/react.* tools, selects and
/// hovers nodes, reads and sets bindable properties, reads the binding context, lists and invokes
/// commands, and captures a screenshot to draw the selection on.
/// </summary>
internal sealed class VisualTreeToolViewModel : BaseViewModel
{
    /// <summary>
    /// RefreshTreeAsync uses the first id here that the app offers, so this order sets the
    /// preference when an app offers several tree tools. CreateReadyStatus only checks whether any
    /// of them is offered.
    /// </summary>
    private static readonly string[] TreeToolIds =
    [
        RemoteToolIds.MauiGetVisualTree,
        RemoteToolIds.UiGetVisualTree,
        RemoteToolIds.ReactGetComponentTree,
        RemoteToolIds.ReactGetShadowTree
    ];

    /// <summary>
    /// RaiseSelectionChanged raises all of these whenever the selection or the tool context
    /// changes. A new property computed from selectedNode must be added here, or its bindings will
    /// keep the old value.
    /// </summary>
    private static readonly string[] SelectionDependentProperties =
    [
        nameof(SelectedNode),
        nameof(HasAnnotationSelection),
        nameof(HasElementAnnotationSelection),
        nameof(AnnotationSelectionDisplayName),
        nameof(AnnotationSelectionDetailSummary),
        nameof(AnnotationSelectionTargetSummary),
        nameof(EditableTargetIdentitySummary),
        nameof(CanInspectSelectedNode)
    ];

    /// <summary>
    /// Used by ShowToastAsync; a newer toast restarts this time, so a message can stay up longer
    /// than this.
    /// </summary>
    private static readonly TimeSpan ToastDuration = TimeSpan.FromSeconds(3);
    /// <summary>
    /// CreateScreenshot only falls back to a session frame newer than this. Its failure text and
    /// CaptureScreenshotAsync's summary both state the same 30 seconds.
    /// </summary>
    private static readonly TimeSpan SessionScreenshotMaximumAge = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Answers HasTool, runs remote tools and receives published focus and saved snapshots; every
    /// call to the app goes through it.
    /// </summary>
    private readonly ToolsViewModel tools;
    /// <summary>
    /// Holds every property from the last inspect, before filtering; BindableProperties is the
    /// filtered view of it. It is emptied whenever the selection changes.
    /// </summary>
    private readonly List<VisualTreeBindablePropertyViewModel> allBindableProperties = [];
    /// <summary>
    /// The two command targets are created once and reused for every element. The selection setter
    /// resets them, and CommandTargets holds them element first, so searches over it meet the
    /// element target first.
    /// </summary>
    private readonly VisualTreeCommandTargetViewModel elementCommandTarget =
        new(VisualTreeCommandTargetKind.Element, "Element", "Actions of the selected element", string.Empty);
    private readonly VisualTreeCommandTargetViewModel bindingContextCommandTarget =
        new(VisualTreeCommandTargetKind.BindingContext, "Binding context", "Commands of the element's binding context", string.Empty);
    /// <summary>
    /// The last tree answer, unchanged. It stays null until a refresh succeeds and again after a
    /// context change; CaptureScreenshotAsync rebuilds rows from it only when it is set.
    /// </summary>
    private JsonObject? treePayload;
    /// <summary>
    /// Both point into Nodes. A rebuild replaces every row, so ApplyTreePayload clears them and
    /// finds the selection again by id.
    /// </summary>
    private VisualTreeNodeViewModel? selectedNode;
    private VisualTreeNodeViewModel? hoveredNode;
    private VisualTreeBindablePropertyViewModel? selectedBindableProperty;
    private VisualTreePropertyEditorViewModel? selectedBindablePropertyEditor;
    private VisualTreeCommandTargetViewModel? selectedCommandTarget;
    /// <summary>
    /// Its Width and Height set the coordinate space inferred for the tree, so the overlay
    /// rectangles line up with this image.
    /// </summary>
    private VisualTreeScreenshotSnapshot? screenshot;
    private VisualTreeDetailTab selectedDetailTab = VisualTreeDetailTab.Properties;
    /// <summary>
    /// Sent as the rootScope argument of the next refresh; the IsXxxRootScope flags compare against
    /// these exact strings.
    /// </summary>
    private string rootScope = "currentPage";
    private string bindablePropertySearchText = string.Empty;
    private string bindingContextJson = string.Empty;
    private string status = string.Empty;
    private string toastMessage = string.Empty;
    private bool isBusy;
    /// <summary>
    /// Each toast takes the next number, and only the toast still holding the latest number clears
    /// the message when its delay ends.
    /// </summary>
    private int toastVersion;

    public VisualTreeToolViewModel(ToolsViewModel tools)
    {
        // Every availability check and remote call goes through tools, so a missing instance is
        // rejected here.
        this.tools = tools ?? throw new ArgumentNullException(nameof(tools));
        // Element first, then binding context; ReadCommandMetadataAsync relies on this order when
        // it picks a default target.
        CommandTargets = [elementCommandTarget, bindingContextCommandTarget];
        // Written to the field because no view is bound yet; the text depends on which tree tools
        // the app offers.
        status = CreateReadyStatus();
    }

    /// <summary>
    /// The tree flattened depth first, parents before their children.
    /// </summary>
    public ObservableCollection<VisualTreeNodeViewModel> Nodes { get; } = new ReplaceRangeObservableCollection<VisualTreeNodeViewModel>();

    /// <summary>
    /// The highlight drawn on the screenshot: the hovered node's, else the selected node's.
    /// </summary>
    public ObservableCollection<VisualTreeOverlayRectViewModel> OverlayRects { get; } = new ReplaceRangeObservableCollection<VisualTreeOverlayRectViewModel>();

    /// <summary>
    /// The selected node's bindable properties that match <see cref="BindablePropertySearchText"/>.
    /// </summary>
    public ObservableCollection<VisualTreeBindablePropertyViewModel> BindableProperties { get; } = new ReplaceRangeObservableCollection<VisualTreeBindablePropertyViewModel>();

    public IReadOnlyList<VisualTreeCommandTargetViewModel> CommandTargets { get; }

    public string Status
    {
        get => status;
        // Null is stored as an empty string, so bound text never reads null.
        set => SetProperty(ref status, value ?? string.Empty);
    }

    public bool IsBusy
    {
        get => isBusy;
        set
        {
            // The Can* flags below include !IsBusy, so command buttons are enabled or disabled as
            // each call starts and ends.
            if (SetProperty(ref isBusy, value))
            {
                OnPropertyChanged(nameof(CanInspectSelectedNode));
                OnPropertyChanged(nameof(CanReadBindableProperty));
                OnPropertyChanged(nameof(CanSetBindableProperty));
            }
        }
    }

    /// <summary>
    /// Which part of the app the tree starts from: "currentPage", "rootPage" or "window"; the next
    /// refresh uses it.
    /// </summary>
    public string RootScope
    {
        get => rootScope;
        set
        {
            // Only an actual change raises the three radio flags; the tree is not reloaded until
            // the next refresh.
            if (SetProperty(ref rootScope, value))
            {
                OnPropertyChanged(nameof(IsCurrentPageRootScope));
                OnPropertyChanged(nameof(IsRootPageRootScope));
                OnPropertyChanged(nameof(IsWindowRootScope));
            }
        }
    }

    public bool IsCurrentPageRootScope => RootScope == "currentPage";

    public bool IsRootPageRootScope => RootScope == "rootPage";

    public bool IsWindowRootScope => RootScope == "window";

    public VisualTreeNodeViewModel? SelectedNode
    {
        get => selectedNode;
        set
        {
            // Setting the same row again is ignored, so the properties, binding context and
            // commands already read for it are kept.
            if (ReferenceEquals(selectedNode, value))
            {
                return;
            }

            // Only one row carries IsSelected at a time: the old row is cleared before the new one
            // is marked.
            if (selectedNode is not null)
            {
                selectedNode.IsSelected = false;
            }

            selectedNode = value;
            if (value is not null)
            {
                value.IsSelected = true;
            }

            // Properties, binding context and commands belong to the previous node.
            allBindableProperties.Clear();
            // With the list cleared this empties BindableProperties, whatever the search text is.
            ApplyBindablePropertyFilter();
            // Going through the property setter also clears the editor and raises the Can* flags.
            SelectedBindableProperty = null;
            BindingContextJson = string.Empty;
            elementCommandTarget.Reset(string.Empty, string.Empty);
            bindingContextCommandTarget.Reset(string.Empty, string.Empty);
            // With no hover this draws the new selection's rectangles, or none when the selection
            // was cleared.
            ApplyOverlay();
            RaiseSelectionChanged();
            // The focus is published even when it is cleared, together with the current
            // screenshot's path and status.
            tools.PublishFocusedControl(value, screenshot?.ImagePath, screenshot?.Status);
        }
    }

    /// <summary>
    /// Empty when no screenshot has been taken or after a context change.
    /// </summary>
    public string ScreenshotPath => screenshot?.ImagePath ?? string.Empty;

    /// <summary>
    /// What a dashboard annotation would point at: the selected element.
    /// </summary>
    public bool HasAnnotationSelection => selectedNode is not null;

    public bool HasElementAnnotationSelection => selectedNode is not null;

    public string AnnotationSelectionDisplayName => selectedNode?.DisplayName ?? string.Empty;

    public string AnnotationSelectionDetailSummary => selectedNode?.DetailSummary ?? string.Empty;

    public string AnnotationSelectionTargetSummary => selectedNode?.TargetPathSummary ?? string.Empty;

    /// <summary>
    /// "Button · SaveButton": the element's type and its automation id, or its node id without one.
    /// </summary>
    public string EditableTargetIdentitySummary => selectedNode is null
        ? string.Empty
        : $"{selectedNode.Type} · {(string.IsNullOrWhiteSpace(selectedNode.AutomationId) ? selectedNode.NodeId : selectedNode.AutomationId)}";

    /// <summary>
    /// HasTool is asked on every read, so HandleToolContextChanged raises this name when the app or
    /// its tools change.
    /// </summary>
    public bool IsRuntimePropertyInspectionAvailable => tools.HasTool(RemoteToolIds.MauiGetElement);

    public string RuntimePropertiesDetailTitle => "Bindable Properties";

    public string RuntimePropertiesSearchPlaceholder => "Search bindable properties";

    public string RuntimePropertiesEmptyText => selectedNode is null
        ? "Select an element to inspect its bindable properties."
        : "Inspect the selected element to list its bindable properties.";

    public string RuntimePropertyUnavailableText => $"The selected app does not expose {RemoteToolIds.MauiGetElement}, so runtime properties cannot be read.";

    public string BindablePropertySearchText
    {
        get => bindablePropertySearchText;
        set
        {
            // Only a changed text refilters; null is stored as empty, which shows every property.
            if (SetProperty(ref bindablePropertySearchText, value ?? string.Empty))
            {
                ApplyBindablePropertyFilter();
            }
        }
    }

    public VisualTreeBindablePropertyViewModel? SelectedBindableProperty
    {
        get => selectedBindableProperty;
        set
        {
            // Reselecting the same property keeps its editor and any value typed into it.
            if (ReferenceEquals(selectedBindableProperty, value))
            {
                return;
            }

            if (selectedBindableProperty is not null)
            {
                selectedBindableProperty.IsSelected = false;
            }

            selectedBindableProperty = value;
            if (value is not null)
            {
                value.IsSelected = true;
            }

            // A new editor is built from the registry for each property chosen; clearing the
            // choice drops the editor.
            SelectedBindablePropertyEditor = value is null ? null : VisualTreePropertyEditorRegistry.Create(value);
            OnPropertyChanged(nameof(SelectedBindableProperty));
            OnPropertyChanged(nameof(CanReadBindableProperty));
            OnPropertyChanged(nameof(CanSetBindableProperty));
        }
    }

    public VisualTreePropertyEditorViewModel? SelectedBindablePropertyEditor
    {
        get => selectedBindablePropertyEditor;
        private set => SetProperty(ref selectedBindablePropertyEditor, value);
    }

    /// <summary>
    /// All three depend on the selection, IsBusy and the tools the app offers, so their names are
    /// raised from the selection, the IsBusy setter and HandleToolContextChanged.
    /// </summary>
    public bool CanInspectSelectedNode => selectedNode is not null && !IsBusy && tools.HasTool(RemoteToolIds.MauiGetElement);

    public bool CanReadBindableProperty => selectedBindableProperty is not null && !IsBusy && tools.HasTool(RemoteToolIds.MauiGetBindableProperty);

    public bool CanSetBindableProperty => selectedBindableProperty is not null && !IsBusy && tools.HasTool(RemoteToolIds.MauiSetBindableProperty);

    public string BindingContextJson
    {
        get => bindingContextJson;
        private set => SetProperty(ref bindingContextJson, value);
    }

    public VisualTreeCommandTargetViewModel? SelectedCommandTarget
    {
        get => selectedCommandTarget;
        set
        {
            if (ReferenceEquals(selectedCommandTarget, value))
            {
                return;
            }

            // Marks only the chosen target, so setting null unmarks both.
            foreach (var target in CommandTargets)
            {
                target.IsSelected = ReferenceEquals(target, value);
            }

            selectedCommandTarget = value;
            OnPropertyChanged(nameof(SelectedCommandTarget));
        }
    }

    public bool IsPropertiesDetailSelected => selectedDetailTab == VisualTreeDetailTab.Properties;

    public bool IsBindingContextDetailSelected => selectedDetailTab == VisualTreeDetailTab.BindingContext;

    public bool IsCommandsDetailSelected => selectedDetailTab == VisualTreeDetailTab.Commands;

    public string ToastMessage
    {
        get => toastMessage;
        private set
        {
            if (SetProperty(ref toastMessage, value))
            {
                OnPropertyChanged(nameof(IsToastVisible));
            }
        }
    }

    /// <summary>
    /// Empty text hides the toast; ShowToastAsync sets it back to empty after its delay.
    /// </summary>
    public bool IsToastVisible => !string.IsNullOrEmpty(toastMessage);

    /// <summary>
    /// Flattens a tree payload into node rows. Bounds are made absolute by adding each parent's
    /// origin (unless the payload's bounds already are absolute) and turned into overlay ratios of
    /// the payload's coordinate space, or of the root's bounds without one.
    /// </summary>
    public static IReadOnlyList<VisualTreeNodeViewModel> BuildSnapshotNodes(JsonObject? payload)
    {
        // A payload without a root object gives no rows instead of failing.
        if (payload?["root"] is not JsonObject root)
        {
            return [];
        }

        // The context interprets type ids and flags for this payload. Columns and the
        // absolute-bounds rule are read once and shared by every node.
        var context = VisualTreePayloadContext.FromPayload(payload);
        var columns = ReadBoundsColumns(payload);
        var rootBounds = ReadBounds(root["bounds"], columns, context.TreatObjectBoundsAsAbsolute);
        // The coordinate space comes first, then the root's own bounds; when neither has a
        // positive size geometry is null and no row gets an overlay.
        var geometry = ResolveGeometry(payload, rootBounds);
        var nodes = new List<VisualTreeNodeViewModel>();
        // The root starts at depth 0, at origin (0, 0), with an empty path and outside any active
        // page; AddNodes fills the list in visiting order.
        AddNodes(root, context, columns, geometry, 0, 0, 0, string.Empty, false, nodes);
        return nodes;
    }

    /// <summary>
    /// A payload without a coordinate space gets one that matches a screenshot of the given pixel
    /// size: the scale is the screenshot width over the root's right edge, so a 1179 px screenshot
    /// of a 393-unit wide root gives a 393 by (height / 3) space. Payloads that already have one,
    /// or whose root has no width, are returned unchanged; the original is never modified.
    /// </summary>
    public static JsonObject? CreatePayloadWithInferredScreenshotCoordinateSpace(JsonObject? payload, int width, int height)
    {
        // Nothing can be inferred without a payload or a positive pixel size, and an existing
        // coordinateSpace always wins.
        if (payload is null || width <= 0 || height <= 0 || payload["coordinateSpace"] is JsonObject)
        {
            return payload;
        }

        var context = VisualTreePayloadContext.FromPayload(payload);
        var rootBounds = ReadBounds(payload["root"]?["bounds"], ReadBoundsColumns(payload), context.TreatObjectBoundsAsAbsolute);
        // The scale is based on the root's right edge, so a root with no positive right edge keeps
        // the payload as it came.
        if (rootBounds is not { } bounds || bounds.X + bounds.Width <= 0)
        {
            return payload;
        }

        // A root at x 10 with width 380 has its right edge at 390; a 780 by 1600 screenshot then
        // gives scale 2 and a space of 390 by 800. The int width is divided by a double, so the
        // result is not truncated.
        double scale = width / (bounds.X + bounds.Width);
        // The clone keeps treePayload untouched, so a later screenshot of another size can infer a
        // space again.
        var inferred = (JsonObject)payload.DeepClone();
        inferred["coordinateSpace"] = new JsonObject
        {
            ["x"] = 0,
            ["y"] = 0,
            ["width"] = width / scale,
            ["height"] = height / scale,
            ["inferredFromScreenshot"] = true
        };
        return inferred;
    }

    /// <summary>
    /// Clears the tree and everything read from it when the selected app or its tools change.
    /// </summary>
    public void HandleToolContextChanged()
    {
        // The payload and hover are cleared before the selection, so the overlay drawn by the
        // SelectedNode setter is empty.
        treePayload = null;
        hoveredNode = null;
        SelectedNode = null;
        // Every row is removed; the next refresh must load the new app's tree.
        ObservableCollectionSync.Replace(Nodes, Array.Empty<VisualTreeNodeViewModel>());
        SetScreenshot(null);
        Status = CreateReadyStatus();
        // Raised again here because the SelectedNode setter returns early when nothing was
        // selected, and the names must be refreshed for the new app either way.
        RaiseSelectionChanged();
        // These values come from HasTool, which now answers for the new app.
        OnPropertyChanged(nameof(IsRuntimePropertyInspectionAvailable));
        OnPropertyChanged(nameof(CanReadBindableProperty));
        OnPropertyChanged(nameof(CanSetBindableProperty));
    }

    /// <summary>
    /// Loads the tree from the first tree tool the app offers (MAUI, plain UI, React components,
    /// React shadow tree), keeps the selected node when its id is still there, and files a compact
    /// snapshot into the app's session.
    /// </summary>
    public Task<OperationResult> RefreshTreeAsync() => RunBusyAsync(async () =>
    {
        // The first tool in TreeToolIds order that the app offers.
        var toolId = TreeToolIds.FirstOrDefault(tools.HasTool);
        if (toolId is null)
        {
            return Fail("The selected app does not expose a visual tree tool.");
        }

        Status = $"Loading the visual tree through {toolId}...";
        // The current RootScope is sent, so a scope change takes effect only here.
        var result = await tools.ExecuteToolAsync(toolId, new JsonObject { ["rootScope"] = RootScope });
        // An answer that succeeded but carries no root object counts as a failure too, and the
        // previous rows are kept.
        if (!result.IsSuccess || result.Result is not JsonObject payload || payload["root"] is not JsonObject)
        {
            // A failed call reports the tool's own message; a succeeded call without a tree names
            // the tool.
            return Fail(result.IsSuccess ? $"{toolId} did not return a tree with a root element." : result.Message);
        }

        // Stored before ApplyTreePayload, which reads the field, fits it to any screenshot and
        // rebuilds the rows.
        treePayload = payload;
        ApplyTreePayload();
        // Runs after the rows are built, because CreateSessionSnapshot counts Nodes.
        var saved = tools.SaveVisualTreeSnapshotForSelectedApp(CreateSessionSnapshot(payload, toolId));
        // A failed save does not fail the refresh; its message is only added to the status.
        Status = $"Loaded {Nodes.Count} element(s) through {toolId}.{(saved.IsSuccess ? string.Empty : " The snapshot was not saved: " + saved.Message)}";
        return OperationResult.Success(Status);
    });

    /// <summary>
    /// Selects the node with this id; false, and the selection unchanged, when no node has it.
    /// </summary>
    public bool SelectNode(string nodeId)
    {
        // The ids are compared exactly, so case matters. If ids repeat, the first row in tree
        // order wins.
        var node = Nodes.FirstOrDefault(candidate => string.Equals(candidate.NodeId, nodeId, StringComparison.Ordinal));
        if (node is not null)
        {
            SelectedNode = node;
        }

        // A missing id leaves the current selection as it was.
        return node is not null;
    }

    /// <summary>
    /// candidateCount comes from the caller's hit test and only changes the status text; 3 gives
    /// "one of 3 elements under the pointer".
    /// </summary>
    public void SelectNodeFromCanvas(VisualTreeNodeViewModel node, int candidateCount)
    {
        SelectedNode = node;
        Status = candidateCount > 1
            ? $"Selected {node.DisplayName}, one of {candidateCount} elements under the pointer."
            : $"Selected {node.DisplayName}.";
    }

    public void SetHoveredNode(VisualTreeNodeViewModel? node)
    {
        // Repeating the same hover does not redraw the overlay.
        if (ReferenceEquals(hoveredNode, node))
        {
            return;
        }

        hoveredNode = node;
        ApplyOverlay();
    }

    /// <summary>
    /// Clears the hover when it is this node (a pointer leaving a card) or when no node is given.
    /// </summary>
    public void ClearHoveredNode(VisualTreeNodeViewModel? node)
    {
        // A pointer leaving a row that is no longer hovered leaves the newer hover in place.
        if (node is null || ReferenceEquals(hoveredNode, node))
        {
            SetHoveredNode(null);
        }
    }

    /// <summary>
    /// Reads the selected element with its bindable properties and actions.
    /// </summary>
    public Task<OperationResult> InspectSelectedNodeAsync() => RunNodeToolAsync(RemoteToolIds.MauiGetElement, [], element =>
    {
        // The context is built from this answer, so the flag values used for its properties come
        // from the answer itself.
        var context = VisualTreePayloadContext.FromPayload(element);
        allBindableProperties.Clear();
        // Entries that are not objects are skipped; a missing array gives no properties.
        allBindableProperties.AddRange((element["bindableProperties"] as JsonArray ?? []).OfType<JsonObject>().Select(property => CreateBindableProperty(property, context)));
        ApplyBindablePropertyFilter();
        // The same answer also fills the element target's actions.
        ApplyCommandOptions(elementCommandTarget, element["actions"] as JsonArray, "action(s)");
        SelectPropertiesDetailTab();
        // RunNodeToolAsync checked for a selection before calling the tool; 1 property reads
        // "propert" + "y", any other count "propert" + "ies".
        return $"Read {allBindableProperties.Count} bindable propert{(allBindableProperties.Count == 1 ? "y" : "ies")} of {selectedNode!.DisplayName}.";
    });

    /// <summary>
    /// The value is null because RunPropertyToolAsync adds a value only for the set tool.
    /// </summary>
    public Task<OperationResult> ReadSelectedBindablePropertyAsync()
        => RunPropertyToolAsync(RemoteToolIds.MauiGetBindableProperty, null);

    /// <summary>
    /// Sends the value the property's editor holds; an editor value that does not parse fails
    /// before anything is sent.
    /// </summary>
    public Task<OperationResult> SetSelectedBindablePropertyAsync()
    {
        // Both a property and its editor are needed; the editor exists whenever a property is
        // selected.
        if (selectedBindableProperty is null || selectedBindablePropertyEditor is null)
        {
            return Task.FromResult(Fail("Select a bindable property first."));
        }

        // The editor turns its input into JSON text; a parse error stops here, with the editor's
        // message or a general one.
        if (!selectedBindablePropertyEditor.TryCreateValueJson(selectedBindableProperty, out var valueJson, out var error))
        {
            return Task.FromResult(Fail(string.IsNullOrWhiteSpace(error) ? "The value is not valid." : error));
        }

        // Null JSON text becomes the literal null, so the property is set to null instead of the
        // value being left out.
        return RunPropertyToolAsync(RemoteToolIds.MauiSetBindableProperty, JsonNode.Parse(valueJson ?? "null"));
    }

    /// <summary>
    /// The answer's bindingContext (or the answer itself) is shown as JSON and its commands listed.
    /// </summary>
    public Task<OperationResult> ReadBindingContextAsync() => RunNodeToolAsync(RemoteToolIds.MauiGetBindingContext, [], answer =>
    {
        // Answers that wrap the context under bindingContext and answers that are the context
        // itself both work.
        var bindingContext = answer["bindingContext"] as JsonObject ?? answer;
        BindingContextJson = RemoteToolJson.SerializePretty(bindingContext);
        // Commands are read from the same object that is shown.
        ApplyCommandOptions(bindingContextCommandTarget, bindingContext["commands"] as JsonArray, "command(s)");
        SelectBindingContextDetailTab();
        // "none" is shown when the context has no type.
        string type = RemoteToolJson.ReadString(bindingContext, "type", "none");
        return $"Read the binding context ({type}) of {selectedNode!.DisplayName}.";
    });

    /// <summary>
    /// Lists the element's actions and its binding context's commands, with the tools the app has.
    /// </summary>
    public async Task<OperationResult> ReadCommandMetadataAsync()
    {
        // At least one of the two tools is needed; with only one of them, only that side is read.
        if (!tools.HasTool(RemoteToolIds.MauiGetElement) && !tools.HasTool(RemoteToolIds.MauiGetBindingContext))
        {
            return Fail($"The selected app exposes neither {RemoteToolIds.MauiGetElement} nor {RemoteToolIds.MauiGetBindingContext}.");
        }

        // When the app lacks the element tool an empty success stands in, so the binding-context
        // read still runs.
        var result = tools.HasTool(RemoteToolIds.MauiGetElement) ? await InspectSelectedNodeAsync() : OperationResult.Success(string.Empty);
        // The binding context is read only if the element inspect succeeded; the first failure is
        // returned.
        if (result.IsSuccess && tools.HasTool(RemoteToolIds.MauiGetBindingContext))
        {
            result = await ReadBindingContextAsync();
        }

        if (!result.IsSuccess)
        {
            return result;
        }

        // A target already chosen is kept; otherwise the first one with options is taken, element
        // before binding context.
        SelectedCommandTarget ??= CommandTargets.FirstOrDefault(target => target.HasCommandOptions);
        SelectCommandsDetailTab();
        // The counts are taken from both targets, including options read by earlier calls.
        Status = $"Found {elementCommandTarget.CommandOptions.Count} action(s) and {bindingContextCommandTarget.CommandOptions.Count} command(s).";
        return OperationResult.Success(Status);
    }

    public void SelectCommandOption(VisualTreeCommandOptionViewModel option)
    {
        // The option is matched to its target by membership, so an option no target holds is
        // ignored.
        var target = CommandTargets.FirstOrDefault(candidate => candidate.CommandOptions.Contains(option));
        if (target is null)
        {
            return;
        }

        SelectedCommandTarget = target;
        // Puts the option's name into the target, where InvokeSelectedCommandAsync reads it.
        target.CommandName = option.CommandName;
    }

    /// <summary>
    /// Runs the selected target's command: an element action through maui.invoke_element_action,
    /// a binding-context command through maui.invoke_binding_context_command.
    /// </summary>
    public Task<OperationResult> InvokeSelectedCommandAsync()
    {
        // Captured so the target cannot change while the arguments are built.
        var target = selectedCommandTarget;
        if (target is null || string.IsNullOrWhiteSpace(target.CommandName))
        {
            return Task.FromResult(Fail("Choose a command first."));
        }

        // Element actions use the key "action" and context commands use "commandName"; the name is
        // trimmed in both.
        bool isElement = target.Kind == VisualTreeCommandTargetKind.Element;
        // An empty parameter is sent as JSON null; any other text is sent as a string, as typed.
        var arguments = new JsonObject
        {
            [isElement ? "action" : "commandName"] = target.CommandName.Trim(),
            ["parameter"] = string.IsNullOrEmpty(target.ParameterRaw) ? null : target.ParameterRaw
        };
        // The selected node's id is added by RunNodeToolAsync; the answer itself is not read, only
        // a status is built.
        return RunNodeToolAsync(
            isElement ? RemoteToolIds.MauiInvokeElementAction : RemoteToolIds.MauiInvokeBindingContextCommand,
            arguments,
            _ => $"Invoked {target.CommandName.Trim()} on {selectedNode!.DisplayName}.");
    }

    /// <summary>
    /// Clears the app's own highlight overlays, then asks for a screenshot. An image returned inline
    /// (mimeType with data or base64) is written to a temporary file; otherwise the session's newest
    /// screenshot of the last 30 seconds is used.
    /// </summary>
    public Task<OperationResult> CaptureScreenshotAsync() => RunBusyAsync(async () =>
    {
        // Without the screenshot tool nothing is sent, not even the overlay clearing.
        if (!tools.HasTool(RemoteToolIds.UiGetScreenshot))
        {
            return Fail($"The selected app does not expose {RemoteToolIds.UiGetScreenshot}.");
        }

        // The result is not checked, so a failure here does not stop the capture.
        if (tools.HasTool(RemoteToolIds.UiClearOverlays))
        {
            await tools.ExecuteToolAsync(RemoteToolIds.UiClearOverlays, new JsonObject());
        }

        var result = await tools.ExecuteToolAsync(RemoteToolIds.UiGetScreenshot, new JsonObject());
        if (!result.IsSuccess)
        {
            return Fail(result.Message);
        }

        // A result that is not an object is read as an empty one, which leads to the session-frame
        // fallback.
        var capture = CreateScreenshot(result.Result as JsonObject ?? new JsonObject());
        if (!capture.IsSuccess)
        {
            return Fail(capture.Message);
        }

        // After a new screenshot the rows are rebuilt so their overlays fit its pixel size, but
        // only when a tree was loaded.
        SetScreenshot(capture.Screenshot);
        if (treePayload is not null)
        {
            ApplyTreePayload();
        }

        Status = capture.Message;
        // The focus is published again so listeners get the new image with the current selection.
        tools.PublishFocusedControl(selectedNode, screenshot?.ImagePath, screenshot?.Status);
        return capture.Result;
    });

    public void SelectPropertiesDetailTab() => SelectDetailTab(VisualTreeDetailTab.Properties);

    public void SelectBindingContextDetailTab() => SelectDetailTab(VisualTreeDetailTab.BindingContext);

    public void SelectCommandsDetailTab() => SelectDetailTab(VisualTreeDetailTab.Commands);

    /// <summary>
    /// Shows a short message for three seconds; a newer message restarts the time.
    /// </summary>
    public async Task ShowToastAsync(string message)
    {
        // The number is taken before waiting; only the last call still matches it when its delay
        // ends.
        int version = ++toastVersion;
        ToastMessage = message ?? string.Empty;
        await Task.Delay(ToastDuration);
        if (version == toastVersion)
        {
            ToastMessage = string.Empty;
        }
    }

    private static void AddNodes(
        JsonObject node,
        VisualTreePayloadContext context,
        IReadOnlyList<string> columns,
        VisualTreeGeometryContext? geometry,
        int depth,
        double parentX,
        double parentY,
        string parentPath,
        bool parentInActivePage,
        List<VisualTreeNodeViewModel> nodes)
    {
        // The "type" text wins; otherwise the type name is looked up from typeId, with -1 when
        // that is missing.
        string type = RemoteToolJson.ReadString(node, "type", context.ResolveTypeName(RemoteToolJson.ReadInt(node, "typeId", -1)));
        // Paths join type names from the root, for example "ContentPage/Grid/Button".
        string path = parentPath.Length == 0 ? type : $"{parentPath}/{type}";
        // Only object children are visited; anything else in the array is skipped.
        var children = (node["children"] as JsonArray)?.OfType<JsonObject>().ToArray() ?? [];
        var bounds = ReadBounds(node["bounds"], columns, context.TreatObjectBoundsAsAbsolute);
        // Relative bounds are added to the parent's origin: a parent at (10, 20) and bounds (5, 6)
        // give (15, 26). Absolute bounds are used as given, and a node without bounds keeps the
        // parent's origin for its children.
        double x = bounds is { IsAbsolute: false } ? parentX + bounds.Value.X : bounds?.X ?? parentX;
        double y = bounds is { IsAbsolute: false } ? parentY + bounds.Value.Y : bounds?.Y ?? parentY;
        bool isCurrentPage = context.HasNodeFlag(node, context.CurrentPageFlag);
        // A page flag on any ancestor puts every descendant in the active page.
        bool isInActivePage = parentInActivePage || isCurrentPage || context.HasNodeFlag(node, context.ActivePageFlag);
        // Without bounds or a geometry the row has no overlay and nothing is drawn for it.
        var overlay = bounds is null || geometry is null
            ? null
            : VisualTreeOverlayRectViewModel.FromBounds(
                x, y, bounds.Value.Width, bounds.Value.Height,
                geometry.RootX, geometry.RootY, geometry.RootWidth, geometry.RootHeight, depth);
        // A node without an id gets "node-" plus its position in tree order, the same number as
        // TreeIndex.
        string nodeId = RemoteToolJson.ReadString(node, "id", $"node-{nodes.Count}");
        // The first non-empty of label, text and title is used.
        string label = new[] { "label", "text", "title" }
            .Select(name => RemoteToolJson.ReadString(node, name))
            .FirstOrDefault(text => text.Length > 0) ?? string.Empty;
        string automationId = RemoteToolJson.ReadString(node, "automationId");
        string kind = RemoteToolJson.ReadString(node, "kind", "Element");
        // Every property except children is copied, so a row holds its own data and not its
        // subtree. Each value is cloned because a JsonNode with a parent cannot be added to a
        // second object.
        var source = new JsonObject();
        foreach (var (key, value) in node.Where(property => property.Key != "children"))
        {
            source[key] = value?.DeepClone();
        }

        // TreeIndex equals the row's position in the list, because rows are added in visiting
        // order.
        nodes.Add(new VisualTreeNodeViewModel
        {
            TreeIndex = nodes.Count,
            NodeId = nodeId,
            Type = type,
            Kind = kind,
            Label = label,
            AutomationId = automationId,
            HierarchyPath = path,
            Depth = depth,
            ChildCount = RemoteToolJson.ReadInt(node, "childCount", children.Length),
            IsCurrentPage = isCurrentPage,
            IsInActivePage = isInActivePage,
            IsHidden = node["flags"] is not null && !context.HasNodeFlag(node, context.VisibleFlag),
            AbsoluteBounds = bounds is null
                ? null
                : new VisualTreeBoundsViewModel { X = x, Y = y, Width = bounds.Value.Width, Height = bounds.Value.Height },
            OverlayRect = overlay,
            OverlayRects = overlay is null ? [] : [overlay],
            SearchText = string.Join(' ', new[] { type, label, automationId, nodeId, kind }.Where(part => part.Length > 0)),
            SourceJson = source
        });

        // Children come right after their parent and take its absolute origin, path and
        // active-page state, so the list stays in depth-first order.
        foreach (var child in children)
        {
            AddNodes(child, context, columns, geometry, depth + 1, x, y, path, isInActivePage, nodes);
        }
    }

    /// <summary>
    /// Bounds come as an object {x, y, width, height} or as an array in the payload's boundsColumns
    /// order (x, y, width, height by default). Array bounds are relative to the parent; object
    /// bounds are too, except for React trees, whose bounds are absolute.
    /// </summary>
    private static VisualTreeNodeBounds? ReadBounds(JsonNode? bounds, IReadOnlyList<string> columns, bool objectBoundsAreAbsolute)
    {
        // Object bounds take the absolute rule from the payload context; missing or non-numeric
        // fields read as 0.
        if (bounds is JsonObject boundsObject)
        {
            return new VisualTreeNodeBounds(
                ReadDouble(boundsObject["x"]),
                ReadDouble(boundsObject["y"]),
                ReadDouble(boundsObject["width"]),
                ReadDouble(boundsObject["height"]),
                objectBoundsAreAbsolute);
        }

        // Arrays shorter than four are treated as no bounds.
        if (bounds is not JsonArray values || values.Count < 4)
        {
            return null;
        }

        // Names are looked up in boundsColumns only when it has as many entries as the array. For
        // example, columns [width, height, x, y] with [100, 40, 5, 6] give x 5, y 6, width 100,
        // height 40.
        double Column(string name, int fallbackIndex)
        {
            // A name missing from the columns falls back to the default position.
            int index = columns.Count == values.Count ? IndexOf(columns, name) : -1;
            return ReadDouble(values[index < 0 ? fallbackIndex : index]);
        }

        // Array bounds are always relative, whatever the payload context says.
        return new VisualTreeNodeBounds(Column("x", 0), Column("y", 1), Column("width", 2), Column("height", 3), false);
    }

    private static int IndexOf(IReadOnlyList<string> columns, string name)
    {
        for (int index = 0; index < columns.Count; index++)
        {
            // Column names are compared ignoring case.
            if (string.Equals(columns[index], name, StringComparison.OrdinalIgnoreCase))
            {
                return index;
            }
        }

        return -1;
    }

    /// <summary>
    /// Entries that are not strings become empty strings, so the other names keep their positions.
    /// </summary>
    private static IReadOnlyList<string> ReadBoundsColumns(JsonObject payload)
        => (payload["boundsColumns"] as JsonArray)?.Select(column => column is JsonValue name && name.TryGetValue(out string? text) ? text : string.Empty).ToArray() ?? [];

    private static VisualTreeGeometryContext? ResolveGeometry(JsonObject payload, VisualTreeNodeBounds? rootBounds)
    {
        // A coordinate space is used only with a positive width and height; otherwise the root's
        // bounds are tried.
        if (payload["coordinateSpace"] is JsonObject space
            && ReadDouble(space["width"]) > 0
            && ReadDouble(space["height"]) > 0)
        {
            return new VisualTreeGeometryContext
            {
                RootX = ReadDouble(space["x"]),
                RootY = ReadDouble(space["y"]),
                RootWidth = ReadDouble(space["width"]),
                RootHeight = ReadDouble(space["height"])
            };
        }

        // The root's bounds are the fallback and also need a positive size; otherwise geometry is
        // null.
        return rootBounds is { Width: > 0, Height: > 0 } bounds
            ? new VisualTreeGeometryContext { RootX = bounds.X, RootY = bounds.Y, RootWidth = bounds.Width, RootHeight = bounds.Height }
            : null;
    }

    /// <summary>
    /// Missing values and values that are not numbers read as 0.
    /// </summary>
    private static double ReadDouble(JsonNode? value)
        => value is JsonValue number && number.TryGetValue(out double result) ? result : 0;

    /// <summary>
    /// A property row from {name, memberName, declaringType, valueType, flags or isSet/hasBinding,
    /// value}; the member name defaults to the name plus "Property".
    /// </summary>
    private static VisualTreeBindablePropertyViewModel CreateBindableProperty(JsonObject property, VisualTreePayloadContext context)
    {
        // Name and member name come from the entry; each flag is true when either the context flag
        // or the boolean field says so.
        string name = RemoteToolJson.ReadString(property, "name");
        var row = new VisualTreeBindablePropertyViewModel
        {
            Name = name,
            MemberName = RemoteToolJson.ReadString(property, "memberName", name + "Property"),
            DeclaringTypeName = RemoteToolJson.ReadString(property, "declaringType"),
            ValueTypeName = RemoteToolJson.ReadString(property, "valueType"),
            IsSet = context.HasBindablePropertyFlag(property, context.BindableIsSetFlag) || RemoteToolJson.ReadBoolean(property, "isSet"),
            HasBinding = context.HasBindablePropertyFlag(property, context.BindableHasBindingFlag) || RemoteToolJson.ReadBoolean(property, "hasBinding")
        };
        // The value is applied last because it depends on ValueTypeName, which is set above.
        ApplyPropertyValue(row, property);
        return row;
    }

    private static void ApplyPropertyValue(VisualTreeBindablePropertyViewModel row, JsonObject property)
    {
        // The value is cloned so the row owns it; the registry turns it into editable text, with
        // "null" when it gives none.
        row.ValueSnapshot = property["value"]?.DeepClone();
        row.ValueSummary = VisualTreePropertyEditorRegistry.CreateEditableRawValue(row.ValueSnapshot, row.ValueTypeName) ?? "null";
        // The value text also feeds the search.
        row.SearchValue = row.ValueSummary;
    }

    /// <summary>
    /// Entries are names ("tap") or objects with a name and an optional detail or parameterType.
    /// </summary>
    private static void ApplyCommandOptions(VisualTreeCommandTargetViewModel target, JsonArray? entries, string noun)
    {
        // A missing array gives no options; plain names are trimmed, and entries with an empty
        // name are dropped.
        var options = (entries ?? [])
            .OfType<JsonNode>()
            .Select(entry => new VisualTreeCommandOptionViewModel
            {
                CommandName = entry is JsonValue name && name.TryGetValue(out string? text) ? text.Trim() : RemoteToolJson.ReadString(entry, "name"),
                Detail = RemoteToolJson.ReadString(entry, "detail", RemoteToolJson.ReadString(entry, "parameterType"))
            })
            .Where(option => option.CommandName.Length > 0)
            .ToArray();
        // The second argument is a summary such as "3 action(s)".
        target.SetCommandOptions(options, $"{options.Length} {noun}");
        // A name already chosen is kept; the first option is only filled in when the name is
        // empty.
        if (string.IsNullOrWhiteSpace(target.CommandName) && options.Length > 0)
        {
            target.CommandName = options[0].CommandName;
        }
    }

    /// <summary>
    /// Builds the screenshot from an inline image, or from the session's newest frame.
    /// </summary>
    private VisualTreeScreenshotCaptureResult CreateScreenshot(JsonObject result)
    {
        // Inline data is read from data, or from base64 when data is absent.
        string mimeType = RemoteToolJson.ReadString(result, "mimeType");
        string data = RemoteToolJson.ReadString(result, "data", RemoteToolJson.ReadString(result, "base64"));
        if (mimeType.StartsWith("image/", StringComparison.OrdinalIgnoreCase) && data.Length > 0)
        {
            // The file extension comes from the mime type: "image/png" gives png, and "image/jpeg"
            // gives jpg.
            string format = mimeType["image/".Length..];
            // The folder is created when needed, and each capture gets a new file named by a GUID.
            string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "melreto-visual-tree")).FullName;
            string imagePath = Path.Combine(folder, $"{Guid.NewGuid():N}.{(format == "jpeg" ? "jpg" : format)}");
            File.WriteAllBytes(imagePath, Convert.FromBase64String(data));
            // When capturedAtUtc is missing or does not parse, the local receive time is used.
            DateTimeOffset? capturedAtUtc = DateTimeOffset.TryParse(RemoteToolJson.ReadString(result, "capturedAtUtc"), out var parsed) ? parsed : DateTimeOffset.UtcNow;
            return VisualTreeScreenshotCaptureResult.Success(new VisualTreeScreenshotSnapshot(
                imagePath,
                "Captured a screenshot from the app.",
                RemoteToolJson.ReadString(result, "frameId") is { Length: > 0 } frameId ? frameId : null,
                capturedAtUtc,
                RemoteToolJson.ReadInt(result, "width"),
                RemoteToolJson.ReadInt(result, "height"),
                format));
        }

        // Without inline data the session's newest frame within SessionScreenshotMaximumAge is
        // used; with neither, the capture fails.
        return tools.TryGetLatestSessionScreenshot(SessionScreenshotMaximumAge) is { } frame
            ? VisualTreeScreenshotCaptureResult.Success(new VisualTreeScreenshotSnapshot(
                frame.ImagePath,
                $"Using the session screenshot captured at {frame.CapturedAtUtc.ToLocalTime():HH:mm:ss}.",
                frame.FrameId,
                frame.CapturedAtUtc,
                frame.Width,
                frame.Height,
                frame.Format))
            : VisualTreeScreenshotCaptureResult.Failure("The app returned no screenshot, and the session has none from the last 30 seconds.");
    }

    /// <summary>
    /// The tool id decides the stored kind and format; any tool other than the three named is
    /// stored as the plain UI kind.
    /// </summary>
    private SessionVisualTreeSnapshot CreateSessionSnapshot(JsonObject payload, string toolId)
    {
        (string kind, string format) = toolId switch
        {
            RemoteToolIds.MauiGetVisualTree => (VisualTreeSnapshotConstants.MauiKind, VisualTreeSnapshotConstants.MauiFormat),
            RemoteToolIds.ReactGetComponentTree => (VisualTreeSnapshotConstants.ReactComponentKind, VisualTreeSnapshotConstants.ReactComponentFormat),
            RemoteToolIds.ReactGetShadowTree => (VisualTreeSnapshotConstants.ReactShadowKind, VisualTreeSnapshotConstants.ReactShadowFormat),
            _ => (VisualTreeSnapshotConstants.UiKind, VisualTreeSnapshotConstants.UiFormat)
        };
        // The compacted payload gets the row count, and its format field is overwritten with the
        // format picked above.
        var compactPayload = VisualTreeSnapshotCompactor.CreatePayload(payload, Nodes.Count);
        compactPayload["format"] = format;
        return new SessionVisualTreeSnapshot
        {
            SnapshotId = Guid.NewGuid().ToString("N"),
            CapturedAtUtc = DateTimeOffset.UtcNow,
            RootScope = RemoteToolJson.ReadString(payload, "rootScope", RootScope),
            NodeCount = Nodes.Count,
            RuntimePlatform = RemoteToolJson.ReadString(payload, "platform"),
            Truncated = RemoteToolJson.ReadBoolean(compactPayload, "truncated"),
            ScreenshotFrameId = screenshot?.FrameId,
            ScreenshotCapturedAtUtc = screenshot?.CapturedAtUtc,
            VisualTreeKind = kind,
            VisualTreeFormat = format,
            Payload = compactPayload
        };
    }

    /// <summary>
    /// Rebuilds the rows from the last tree, sized to the screenshot when there is one, and keeps
    /// the selection by node id.
    /// </summary>
    private void ApplyTreePayload()
    {
        // Read before the rows are replaced, because the selected row object is about to be
        // discarded.
        string? selectedNodeId = selectedNode?.NodeId;
        // With a screenshot, the tree is fitted to its pixel size unless the payload has its own
        // coordinate space.
        var payload = screenshot is null
            ? treePayload
            : CreatePayloadWithInferredScreenshotCoordinateSpace(treePayload, screenshot.Width, screenshot.Height);
        // The hover and selection are cleared first because they point at rows the rebuild
        // removes; clearing the selection also clears what was read for it.
        hoveredNode = null;
        SelectedNode = null;
        ObservableCollectionSync.Replace(Nodes, BuildSnapshotNodes(payload));
        if (selectedNodeId is not null)
        {
            // If the id is no longer in the tree, nothing stays selected.
            SelectNode(selectedNodeId);
        }

        // Redrawn in every case, because SelectNode only draws when it finds the node.
        ApplyOverlay();
    }

    private void ApplyOverlay()
    {
        // The hovered row's rectangles win over the selected row's; neither gives an empty
        // overlay.
        ObservableCollectionSync.Replace(OverlayRects, (hoveredNode ?? selectedNode)?.OverlayRects ?? []);
    }

    private void ApplyBindablePropertyFilter()
    {
        // The search is trimmed and matched ignoring case; an empty search keeps every property.
        string search = bindablePropertySearchText.Trim();
        ObservableCollectionSync.Replace(
            BindableProperties,
            allBindableProperties.Where(property => search.Length == 0 || property.SearchText.Contains(search, StringComparison.OrdinalIgnoreCase)).ToArray());
    }

    private void SetScreenshot(VisualTreeScreenshotSnapshot? value)
    {
        // Only ScreenshotPath is raised; the rows are refit by ApplyTreePayload where that is
        // needed.
        screenshot = value;
        OnPropertyChanged(nameof(ScreenshotPath));
    }

    private void SelectDetailTab(VisualTreeDetailTab tab)
    {
        // The three tab flags are raised together, so exactly one reads true.
        selectedDetailTab = tab;
        OnPropertyChanged(nameof(IsPropertiesDetailSelected));
        OnPropertyChanged(nameof(IsBindingContextDetailSelected));
        OnPropertyChanged(nameof(IsCommandsDetailSelected));
    }

    /// <summary>
    /// Reads or sets the selected bindable property and shows the value the app answers with.
    /// </summary>
    private Task<OperationResult> RunPropertyToolAsync(string toolId, JsonNode? value)
    {
        // The property is captured, so the answer is applied to the one chosen when the call
        // started.
        var property = selectedBindableProperty;
        if (property is null)
        {
            return Task.FromResult(Fail("Select a bindable property first."));
        }

        var arguments = new JsonObject { ["propertyName"] = property.Name };
        // Only the set tool gets a value; a read sends only the property name.
        if (toolId == RemoteToolIds.MauiSetBindableProperty)
        {
            arguments["value"] = value;
        }

        return RunNodeToolAsync(toolId, arguments, answer =>
        {
            // The answer can wrap the property under "property" or be the property itself.
            ApplyPropertyValue(property, answer["property"] as JsonObject ?? answer);
            // A new editor is built so it shows the value the app answered with.
            SelectedBindablePropertyEditor = VisualTreePropertyEditorRegistry.Create(property);
            return $"{property.Name} is {property.ValueSummary}.";
        });
    }

    /// <summary>
    /// Calls a tool about the selected node (its id goes in as nodeId) and applies the answer.
    /// </summary>
    private Task<OperationResult> RunNodeToolAsync(string toolId, JsonObject arguments, Func<JsonObject, string> apply) => RunBusyAsync(async () =>
    {
        // The node is captured before the await, so its id is the one sent.
        var node = selectedNode;
        if (node is null)
        {
            return Fail("Select an element first.");
        }

        if (!tools.HasTool(toolId))
        {
            return Fail($"The selected app does not expose {toolId}.");
        }

        // The node id is written into the caller's argument object, so every node tool gets it.
        arguments["nodeId"] = node.NodeId;
        var result = await tools.ExecuteToolAsync(toolId, arguments);
        if (!result.IsSuccess)
        {
            return Fail(result.Message);
        }

        // The caller's function builds the status from the answer; an answer that is not an object
        // is passed as an empty one.
        Status = apply(result.Result as JsonObject ?? new JsonObject());
        return OperationResult.Success(Status);
    });

    private async Task<OperationResult> RunBusyAsync(Func<Task<OperationResult>> action)
    {
        // A second call while one is running fails at once and leaves Status unchanged.
        if (IsBusy)
        {
            return OperationResult.Failure("The visual tree inspector is busy.");
        }

        // The flag is reset in finally, so a throwing call still frees the inspector.
        IsBusy = true;
        try
        {
            return await action();
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Failures are shown in Status as well as returned to the caller.
    /// </summary>
    private OperationResult Fail(string message)
    {
        Status = message;
        return OperationResult.Failure(message);
    }

    /// <summary>
    /// Only checks whether any tree tool is offered, not which one.
    /// </summary>
    private string CreateReadyStatus()
        => TreeToolIds.Any(tools.HasTool)
            ? "Refresh to load the app's visual tree."
            : "The selected app does not expose a visual tree tool.";

    private void RaiseSelectionChanged()
    {
        foreach (string propertyName in SelectionDependentProperties)
        {
            OnPropertyChanged(propertyName);
        }

        // Raised with the selection names because its text depends on whether a node is selected.
        OnPropertyChanged(nameof(RuntimePropertiesEmptyText));
    }
}
