// Stand-in for a device app with the Melreto agent: the ui.* and maui.* tools on its visual tree.
using System.Text.Json.Nodes;

namespace Melreto.Agent;

internal sealed partial class AgentTools
{
    private const int VisibleFlag = 1, EnabledFlag = 2, CurrentPageFlag = 4, ActivePageFlag = 8;
    private const int IsSetFlag = 1, HasBindingFlag = 2;

    private void AddTree(string id, string name, string description, string scope, string keywords, JsonObject arguments, JsonObject result, Func<JsonObject, ToolResult> handler)
        => Add(id, name, description, id.StartsWith("ui.") ? "UI" : "MAUI", scope, keywords, arguments, result, args =>
        {
            // Tool calls arrive concurrently; the tree is read and changed under one lock.
            lock (Tree)
            {
                return handler(args);
            }
        });

    private void AddVisualTreeTools()
    {
        if (!Tree.IsLoaded)
        {
            return;
        }

        var treeArguments = Schema("rootScope:string", "nodeId:string", "maxDepth:integer", "maxNodes:integer", "includeInactivePages:boolean", "includeProperties:boolean");
        var treeResult = Schema("format:string", "types:array", "flagBits:object", "root:object", "currentPage:object", "truncated:boolean");
        AddTree("ui.get_visual_tree", "Get visual tree", "Returns the element tree of the current page, root page or window.", "visual-tree",
            "ui, tree, elements, layout", treeArguments, treeResult, arguments => BuildTree(arguments, maui: false));
        AddTree("maui.get_visual_tree", "Get MAUI visual tree", "Returns the MAUI element tree with property values and binding contexts.", "visual-tree",
            "maui, tree, elements, bindable", treeArguments, treeResult, arguments => BuildTree(arguments, maui: true));

        AddTree("maui.get_element", "Get element", "Returns one element with its bindable properties, binding context and actions.", "element",
            "maui, element, properties", Schema("*nodeId:string"), Schema("element:object", "bindableProperties:array", "bindingContext:object", "actions:array"),
            arguments =>
            {
                var node = Tree.Find(Text(arguments, "nodeId"));
                var element = NodeJson(node, null, includeProperties: true);
                return new ToolResult(new JsonObject
                {
                    ["element"] = element,
                    ["bindableProperties"] = new JsonArray(Tree.PropertyNames(node).Select(property => (JsonNode)BindableProperty(node, property)).ToArray()),
                    ["bindingContext"] = BindingContextJson(node),
                    ["actions"] = new JsonArray(ActionsOf(node).Select(action => (JsonNode)action).ToArray())
                }, $"Loaded {element["label"]} ({NodeTypeName(node)}).");
            });

        AddTree("maui.get_bindable_property", "Get bindable property", "Reads one bindable property of an element.", "element",
            "maui, property, read", Schema("*nodeId:string", "*propertyName:string"), Schema("nodeId:string", "property:object"),
            arguments =>
            {
                var node = Tree.Find(Text(arguments, "nodeId"));
                var name = RequirePropertyName(node, Text(arguments, "propertyName"));
                return new ToolResult(new JsonObject { ["nodeId"] = node["id"]!.DeepClone(), ["property"] = BindableProperty(node, name) }, $"Read {name}.");
            });

        AddTree("maui.set_bindable_property", "Set bindable property", "Sets a bindable property of an element to a local value.", "element",
            "maui, property, write, edit", Schema("*nodeId:string", "*propertyName:string", "*value:string"), Schema("nodeId:string", "property:object", "previousValue:object"),
            arguments =>
            {
                var node = Tree.Find(Text(arguments, "nodeId"));
                var name = Text(arguments, "propertyName");
                if (name.Length == 0)
                {
                    throw new ToolException("invalid_property", "Pass the name of a property.");
                }

                var previous = ValueSnapshot(Tree.GetProperty(node, name));
                var value = arguments["value"] is JsonObject wrapped ? wrapped["value"] ?? wrapped["stringValue"] : arguments["value"];
                Tree.SetProperty(node, name, value);
                return new ToolResult(new JsonObject { ["nodeId"] = node["id"]!.DeepClone(), ["property"] = BindableProperty(node, name), ["previousValue"] = previous }, $"Set {name}.");
            });

        AddTree("maui.get_binding_context", "Get binding context", "Returns the binding context an element inherits, with its values and commands.", "binding",
            "maui, binding, viewmodel", Schema("*nodeId:string"), Schema("nodeId:string", "sourceNodeId:string", "bindingContext:object"),
            arguments =>
            {
                var node = Tree.Find(Text(arguments, "nodeId"));
                var context = Tree.FindBindingContext(node) ?? throw new ToolException("no_binding_context", $"{node["id"]} has no binding context.");
                return new ToolResult(new JsonObject
                {
                    ["nodeId"] = node["id"]!.DeepClone(),
                    ["sourceNodeId"] = context.Owner["id"]!.DeepClone(),
                    ["bindingContext"] = BindingContextJson(node)
                }, $"Loaded {context.Context["type"]}.");
            });

        AddTree("maui.invoke_binding_context_command", "Invoke command", "Executes a command of the element's binding context.", "binding",
            "maui, command, execute", Schema("*nodeId:string", "*commandName:string", "parameter:string"), Schema("executed:boolean", "changed:array", "bindingContext:object"),
            arguments =>
            {
                var node = Tree.Find(Text(arguments, "nodeId"));
                var changed = InvokeCommand(node, Text(arguments, "commandName"), arguments["parameter"]);
                return new ToolResult(new JsonObject
                {
                    ["nodeId"] = node["id"]!.DeepClone(),
                    ["commandName"] = Text(arguments, "commandName"),
                    ["executed"] = true,
                    ["changed"] = changed,
                    ["bindingContext"] = BindingContextJson(node)
                }, $"Executed {Text(arguments, "commandName")}.");
            });

        AddTree("maui.invoke_element_action", "Invoke element action", "Performs an action on an element: tap (runs its Command or selects its tab), focus or unfocus.", "element",
            "maui, tap, focus, action", Schema("*nodeId:string", "*action:string"), Schema("nodeId:string", "action:string", "performed:boolean"),
            arguments =>
            {
                var node = Tree.Find(Text(arguments, "nodeId"));
                var action = Text(arguments, "action").ToLowerInvariant();
                if (!ActionsOf(node).Contains(action))
                {
                    throw new ToolException("unsupported_action", $"{node["id"]} supports: {string.Join(", ", ActionsOf(node))}.");
                }

                var detail = PerformAction(node, action);
                return new ToolResult(new JsonObject { ["nodeId"] = node["id"]!.DeepClone(), ["action"] = action, ["performed"] = true, ["detail"] = detail }, detail);
            });

        AddTree("maui.get_navigation_state", "Get navigation state", "Returns windows, the navigation and modal stacks, tabs, flyout and Shell state.", "navigation",
            "maui, navigation, pages, shell", Schema("includeWindows:boolean", "includeShellItems:boolean"), Schema("currentPage:object", "navigation:object", "windows:array", "shell:object"),
            arguments => NavigationState(Flag(arguments, "includeWindows", true), Flag(arguments, "includeShellItems", true)));

        AddTree("ui.get_screenshot", "Get screenshot", "Draws the current screen as a PNG; overlayNodeIds outlines elements until ui.clear_overlays.", "screen",
            "ui, screenshot, image", Schema("scale:number", "overlayNodeIds:array"), Schema("mimeType:string", "base64:string", "width:integer", "height:integer"),
            arguments =>
            {
                foreach (var id in (arguments["overlayNodeIds"] as JsonArray ?? []).Select(node => node?.GetValue<string>()))
                {
                    Tree.Overlays.Add(Tree.Find(id)["id"]!.GetValue<string>());
                }

                var scale = arguments["scale"] is JsonValue value && value.TryGetValue<double>(out var s) && s > 0 ? Math.Min(s, 4) : 1;
                var (png, width, height) = Tree.RenderPng(scale);
                return new ToolResult(new JsonObject
                {
                    ["mimeType"] = "image/png",
                    ["format"] = "png",
                    ["width"] = width,
                    ["height"] = height,
                    ["scale"] = scale,
                    ["coordinateSpace"] = "window",
                    ["capturedAtUtc"] = DateTimeOffset.UtcNow.ToString("O"),
                    ["overlayNodeIds"] = new JsonArray(Tree.Overlays.Select(id => (JsonNode)id).ToArray()),
                    ["base64"] = Convert.ToBase64String(png)
                }, $"Captured a {width}x{height} screenshot.");
            });

        AddTree("ui.clear_overlays", "Clear overlays", "Removes the element outlines drawn on screenshots.", "screen",
            "ui, overlay, highlight", Schema(), Schema("cleared:integer"),
            _ =>
            {
                var cleared = Tree.Overlays.Count;
                Tree.Overlays.Clear();
                return new ToolResult(new JsonObject { ["cleared"] = cleared }, $"Cleared {cleared} overlay(s).");
            });
    }

    private ToolResult BuildTree(JsonObject arguments, bool maui)
    {
        var window = Tree.ActiveWindow;
        var scope = Text(arguments, "rootScope", "currentPage");
        var root = arguments["nodeId"] is not null ? Tree.Find(Text(arguments, "nodeId")) : scope switch
        {
            "window" => window,
            "rootPage" => Tree.RootPage(window),
            _ => Tree.CurrentPage(window)
        };
        var maxDepth = Number(arguments, "maxDepth", 64);
        var maxNodes = Number(arguments, "maxNodes", 5000);
        var includeInactive = Flag(arguments, "includeInactivePages");
        var includeProperties = maui && Flag(arguments, "includeProperties", true);
        var types = new List<string>();
        var count = 0;
        var truncated = false;
        JsonObject Build(JsonObject node, long depth)
        {
            count++;
            var json = NodeJson(node, types, includeProperties);
            var children = new JsonArray();
            foreach (var child in VisualTreeDocument.Children(node).Where(child => includeInactive || Tree.IsShown(child)))
            {
                if (depth >= maxDepth || count >= maxNodes)
                {
                    truncated = true;
                    break;
                }

                children.Add(Build(child, depth + 1));
            }

            json["children"] = children;
            return json;
        }

        var tree = Build(root, 0);
        var navigationPage = Tree.ActiveNavigationPage(window);
        var prefix = maui ? "maui" : "ui";
        var result = new JsonObject
        {
            ["format"] = $"melreto.{prefix}.visual-tree.v1",
            ["source"] = prefix,
            ["adapter"] = "melreto.agent",
            ["treeKind"] = "visual",
            ["platform"] = Tree.Platform,
            ["capturedAtUtc"] = DateTimeOffset.UtcNow.ToString("O"),
            ["rootScope"] = scope,
            ["coordinateSpace"] = "window",
            ["screen"] = new JsonObject { ["width"] = Tree.ScreenWidth, ["height"] = Tree.ScreenHeight },
            ["windowCount"] = Tree.WindowCount,
            ["includeInactivePages"] = includeInactive,
            ["truncated"] = truncated,
            ["nodeCount"] = count,
            ["boundsColumns"] = new JsonArray("x", "y", "width", "height"),
            ["flagBits"] = new JsonObject { ["visible"] = VisibleFlag, ["enabled"] = EnabledFlag, ["currentPage"] = CurrentPageFlag, ["activePage"] = ActivePageFlag },
            ["bindablePropertyFlagBits"] = new JsonObject { ["isSet"] = IsSetFlag, ["hasBinding"] = HasBindingFlag },
            ["types"] = new JsonArray(types.Select(type => (JsonNode)type).ToArray()),
            ["currentPage"] = Summary(Tree.CurrentPage(window)),
            ["activeNavigationPage"] = navigationPage is null ? null : Summary(navigationPage),
            ["root"] = tree
        };
        return new ToolResult(result, $"Captured {count} element(s){(truncated ? " (truncated)" : string.Empty)}.");
    }

    private static string NodeTypeName(JsonObject node) => node["type"]!.GetValue<string>();

    private JsonObject NodeJson(JsonObject node, List<string>? types, bool includeProperties)
    {
        var window = Tree.ActiveWindow;
        var current = Tree.CurrentPage(window);
        var flags = (Tree.Flag(node, "IsVisible") ? VisibleFlag : 0)
            | (Tree.Flag(node, "IsEnabled") ? EnabledFlag : 0)
            | (ReferenceEquals(node, current) ? CurrentPageFlag : 0)
            | (Tree.IsWithin(node, current) ? ActivePageFlag : 0);
        var type = NodeTypeName(node);
        var json = new JsonObject
        {
            ["id"] = node["id"]!.DeepClone(),
            ["type"] = type,
            ["kind"] = VisualTreeDocument.Kind(node),
            ["label"] = FirstOf(Tree.Text(node, "Text"), Tree.Text(node, "Title"), Tree.Text(node, "AutomationId"), VisualTreeDocument.ShortType(node)),
            ["text"] = Tree.Text(node, "Text"),
            ["title"] = Tree.Text(node, "Title"),
            ["automationId"] = Tree.Text(node, "AutomationId"),
            ["styleId"] = Tree.Text(node, "StyleId"),
            ["classId"] = Tree.Text(node, "ClassId"),
            ["flags"] = flags,
            ["childCount"] = VisualTreeDocument.Children(node).Count,
            ["bounds"] = new JsonArray(Tree.Bounds(node).Select(value => (JsonNode)value).ToArray())
        };
        if (types is not null)
        {
            json["typeId"] = TypeId(types, type);
        }

        if (Tree.FindBindingContext(node) is { } context)
        {
            var contextType = context.Context["type"]?.GetValue<string>() ?? "object";
            json["bindingContext"] = new JsonObject { ["kind"] = "object", ["type"] = contextType, ["typeName"] = contextType.Split('.')[^1] };
            if (types is not null)
            {
                json["bindingContextTypeId"] = TypeId(types, contextType);
            }
        }

        if (includeProperties)
        {
            json["properties"] = new JsonObject(Tree.PropertyNames(node).Select(name => KeyValuePair.Create(name, Tree.GetProperty(node, name)?.DeepClone())));
        }

        return json;
    }

    private static int TypeId(List<string> types, string type)
    {
        var index = types.IndexOf(type);
        if (index < 0)
        {
            types.Add(type);
            index = types.Count - 1;
        }

        return index;
    }

    private static string FirstOf(params string[] values) => values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? string.Empty;

    private JsonObject Summary(JsonObject node)
        => new()
        {
            ["id"] = node["id"]!.DeepClone(),
            ["type"] = NodeTypeName(node),
            ["kind"] = VisualTreeDocument.Kind(node),
            ["title"] = Tree.Text(node, "Title"),
            ["label"] = FirstOf(Tree.Text(node, "Text"), Tree.Text(node, "Title")),
            ["automationId"] = Tree.Text(node, "AutomationId"),
            ["styleId"] = Tree.Text(node, "StyleId"),
            ["classId"] = Tree.Text(node, "ClassId"),
            ["route"] = Tree.Text(node, "Route")
        };

    /// <summary>
    /// This stub guesses types from the JSON value: any whole number is reported as System.Int32
    /// and any string starting with '#' as a MAUI Color. MAUI properties carry their declared
    /// types, so here a double property holding 2 reports System.Int32, and declaredType always
    /// repeats runtimeType.
    /// </summary>
    private static JsonObject ValueSnapshot(JsonNode? value)
    {
        var runtimeType = value switch
        {
            null => "System.Object",
            JsonValue text when text.TryGetValue<string>(out var s) && s.StartsWith('#') => "Microsoft.Maui.Graphics.Color",
            JsonValue text when text.TryGetValue<string>(out _) => "System.String",
            JsonValue flag when flag.TryGetValue<bool>(out _) => "System.Boolean",
            JsonValue number when number.TryGetValue<long>(out _) => "System.Int32",
            JsonValue => "System.Double",
            _ => "System.Object"
        };
        var typeJson = new JsonObject { ["name"] = runtimeType.Split('.')[^1], ["fullName"] = runtimeType };
        return new JsonObject
        {
            ["isNull"] = value is null,
            ["value"] = value?.DeepClone(),
            ["stringValue"] = value is JsonValue jsonValue ? jsonValue.ToString() : value?.ToJsonString(),
            ["runtimeType"] = typeJson,
            ["declaredType"] = typeJson.DeepClone()
        };
    }

    /// <summary>
    /// This stub always sets IsSetFlag for the property it reports, even one the node does not
    /// list. MAUI's BindableObject.IsSet is false for a property still at its default value.
    /// </summary>
    private JsonObject BindableProperty(JsonObject node, string name)
    {
        var value = ValueSnapshot(Tree.GetProperty(node, name));
        var binding = node["bindings"]?[name];
        return new JsonObject
        {
            ["name"] = name,
            ["memberName"] = $"{name}Property",
            ["declaringType"] = NodeTypeName(node),
            ["valueType"] = value["runtimeType"]!["fullName"]!.DeepClone(),
            ["flags"] = IsSetFlag | (binding is null ? 0 : HasBindingFlag),
            ["bindingPath"] = binding?.DeepClone(),
            ["value"] = value
        };
    }

    private string RequirePropertyName(JsonObject node, string name)
        => Tree.PropertyNames(node).FirstOrDefault(candidate => string.Equals(candidate, name, StringComparison.OrdinalIgnoreCase))
            ?? throw new ToolException("invalid_property", $"{node["id"]} has no property '{name}'.");

    private JsonObject? BindingContextJson(JsonObject node)
    {
        if (Tree.FindBindingContext(node) is not { } found)
        {
            return null;
        }

        var type = found.Context["type"]?.GetValue<string>() ?? "object";
        var values = found.Context["values"] as JsonObject ?? new JsonObject();
        var commands = found.Context["commands"] as JsonObject ?? new JsonObject();
        return new JsonObject
        {
            ["kind"] = "object",
            ["type"] = type,
            ["typeName"] = type.Split('.')[^1],
            ["runtimeType"] = new JsonObject { ["name"] = type.Split('.')[^1], ["fullName"] = type },
            ["properties"] = new JsonObject(values.Select(value => KeyValuePair.Create(value.Key, (JsonNode?)ValueSnapshot(value.Value)))),
            ["commands"] = new JsonArray(commands.Select(command => (JsonNode)new JsonObject
            {
                ["name"] = command.Key,
                ["canExecute"] = command.Value?["canExecute"]?.GetValue<bool>() ?? true,
                ["executionCount"] = command.Value?["executionCount"]?.GetValue<int>() ?? 0
            }).ToArray())
        };
    }

    /// <summary>Runs a binding-context command: its "sets" write the context values ("$parameter" takes the parameter).</summary>
    private JsonArray InvokeCommand(JsonObject node, string commandName, JsonNode? parameter)
    {
        var (_, context) = Tree.FindBindingContext(node) ?? throw new ToolException("no_binding_context", $"{node["id"]} has no binding context.");
        if (context["commands"]?[commandName] is not JsonObject command)
        {
            throw new ToolException("unknown_command", $"{context["type"]} has no command '{commandName}'.");
        }

        if (command["canExecute"]?.GetValue<bool>() == false)
        {
            throw new ToolException("cannot_execute", $"{commandName} cannot execute now.");
        }

        if (context["values"] is not JsonObject values)
        {
            context["values"] = values = new JsonObject();
        }

        var changed = new JsonArray();
        // A command in this stub only copies its listed "sets" values into the context, and its
        // CanExecute comes from a JSON flag. A MAUI ICommand runs view-model code in Execute and
        // answers CanExecute itself.
        foreach (var (path, value) in command["sets"] as JsonObject ?? [])
        {
            values[path] = value is JsonValue token && token.TryGetValue<string>(out var text) && text == "$parameter" ? parameter?.DeepClone() : value?.DeepClone();
            changed.Add(path);
        }

        command["executionCount"] = (command["executionCount"]?.GetValue<int>() ?? 0) + 1;
        return changed;
    }

    private IReadOnlyList<string> ActionsOf(JsonObject node)
    {
        var actions = new List<string>();
        var parent = Tree.Parent(node);
        if (node["bindings"]?["Command"] is not null || parent is not null && VisualTreeDocument.ShortType(parent) is "TabbedPage" or "ShellItem" or "ShellSection" or "Shell" or "TabBar")
        {
            actions.Add("tap");
        }

        if (VisualTreeDocument.Kind(node) == "view")
        {
            actions.AddRange(["focus", "unfocus"]);
        }

        return actions;
    }

    private string PerformAction(JsonObject node, string action)
    {
        switch (action)
        {
            // This stub stores focus as a local IsFocused value and removes it from other elements
            // only where they already carry that property. In MAUI, IsFocused is read-only and
            // changes only when the platform actually moves focus.
            case "focus":
                foreach (var other in Tree.Windows.SelectMany(Descendants))
                {
                    if (other["properties"]?["IsFocused"] is not null)
                    {
                        Tree.SetProperty(other, "IsFocused", false);
                    }
                }

                Tree.SetProperty(node, "IsFocused", true);
                return $"Focused {node["id"]}.";
            case "unfocus":
                Tree.SetProperty(node, "IsFocused", false);
                return $"Unfocused {node["id"]}.";
            default:
                if (node["bindings"]?["Command"] is JsonValue commandPath)
                {
                    var changed = InvokeCommand(node, commandPath.GetValue<string>(), Tree.GetProperty(node, "CommandParameter"));
                    return $"Tapped {node["id"]}: {commandPath} changed {changed.Count} value(s).";
                }

                // Tapping a tab or Shell item selects it.
                var parent = Tree.Parent(node)!;
                parent["currentIndex"] = VisualTreeDocument.Children(parent).ToList().FindIndex(child => ReferenceEquals(child, node));
                return $"Selected {node["id"]}.";
        }
    }

    private static IEnumerable<JsonObject> Descendants(JsonObject node)
        => VisualTreeDocument.Children(node).SelectMany(Descendants).Prepend(node);

    private ToolResult NavigationState(bool includeWindows, bool includeShellItems)
    {
        var window = Tree.ActiveWindow;
        var rootPage = Tree.RootPage(window);
        var current = Tree.CurrentPage(window);
        var navigationPage = Tree.ActiveNavigationPage(window);
        var modals = VisualTreeDocument.Children(window).Skip(1).ToArray();
        var navigationStack = navigationPage is null ? [rootPage] : VisualTreeDocument.Children(navigationPage);
        var navigation = new JsonObject
        {
            ["currentPageId"] = current["id"]!.DeepClone(),
            ["navigationStack"] = new JsonArray(navigationStack.Select(page => (JsonNode)Summary(page)).ToArray()),
            ["modalStack"] = new JsonArray(modals.Select(page => (JsonNode)Summary(page)).ToArray()),
            ["activeNavigationPage"] = navigationPage is null ? null : Summary(navigationPage)
        };
        var result = new JsonObject
        {
            ["platform"] = Tree.Platform,
            ["capturedAtUtc"] = DateTimeOffset.UtcNow.ToString("O"),
            ["windowCount"] = Tree.WindowCount,
            ["activeWindow"] = Summary(window),
            ["rootPage"] = Summary(rootPage),
            ["currentPage"] = Summary(current),
            ["activeNavigationPage"] = navigationPage is null ? null : Summary(navigationPage),
            ["navigation"] = navigation
        };

        // The flyout and tabbed pages that lead to the current page.
        for (var node = Tree.Parent(current); node is not null; node = Tree.Parent(node))
        {
            var children = VisualTreeDocument.Children(node);
            if (VisualTreeDocument.ShortType(node) == "FlyoutPage" && children.Count == 2 && navigation["flyout"] is null)
            {
                var presented = node["isPresented"]?.GetValue<bool>() == true;
                navigation["flyout"] = new JsonObject
                {
                    ["page"] = Summary(node),
                    ["flyoutPage"] = Summary(children[0]),
                    ["detailPage"] = Summary(children[1]),
                    ["displayedPage"] = Summary(presented ? children[0] : children[1]),
                    ["isPresented"] = presented
                };
            }
            else if (VisualTreeDocument.ShortType(node) == "TabbedPage" && navigation["tabbed"] is null)
            {
                var selected = VisualTreeDocument.CurrentChild(node)!;
                navigation["tabbed"] = new JsonObject
                {
                    ["page"] = Summary(node),
                    ["currentPage"] = Summary(selected),
                    ["tabs"] = new JsonArray(children.Select((tab, index) =>
                    {
                        var json = Summary(tab);
                        json["index"] = index;
                        json["isCurrent"] = ReferenceEquals(tab, selected);
                        return (JsonNode)json;
                    }).ToArray())
                };
            }
        }

        if (VisualTreeDocument.ShortType(rootPage) == "Shell")
        {
            var item = VisualTreeDocument.CurrentChild(rootPage);
            var section = item is null ? null : VisualTreeDocument.CurrentChild(item);
            var content = section is null ? null : VisualTreeDocument.CurrentChild(section);
            string Route(JsonObject? node) => node is null ? string.Empty : FirstOf(Tree.Text(node, "Route"), node["id"]!.GetValue<string>());
            var state = $"//{Route(item)}/{Route(section)}/{Route(content)}";
            navigation["shellCurrentState"] = state;
            var shell = new JsonObject
            {
                ["currentState"] = state,
                ["currentItem"] = item is null ? null : Summary(item),
                ["currentSection"] = section is null ? null : Summary(section),
                ["currentContent"] = content is null ? null : Summary(content),
                ["currentPage"] = Summary(current)
            };
            if (includeShellItems)
            {
                JsonObject Level(JsonObject node, string childKey, string? grandChildKey)
                {
                    var json = Summary(node);
                    json["isCurrent"] = Tree.IsShown(node);
                    json[childKey] = new JsonArray(VisualTreeDocument.Children(node)
                        .Select(child => (JsonNode)(grandChildKey is null ? WithCurrent(child) : Level(child, grandChildKey, null))).ToArray());
                    return json;
                }

                JsonObject WithCurrent(JsonObject node)
                {
                    var json = Summary(node);
                    json["isCurrent"] = Tree.IsShown(node);
                    return json;
                }

                shell["items"] = new JsonArray(VisualTreeDocument.Children(rootPage).Select(child => (JsonNode)Level(child, "sections", "contents")).ToArray());
            }

            result["shell"] = shell;
        }

        if (includeWindows)
        {
            result["windows"] = new JsonArray(Tree.Windows.Select(candidate =>
            {
                var json = Summary(candidate);
                json["page"] = Summary(Tree.RootPage(candidate));
                return (JsonNode)json;
            }).ToArray());
        }

        return new ToolResult(result, $"Current page: {FirstOf(Tree.Text(current, "Title"), current["id"]!.GetValue<string>())}.");
    }
}
