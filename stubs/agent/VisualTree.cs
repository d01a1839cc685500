// Stand-in for a device app with the Melreto agent: the app's MAUI visual tree, read from a JSON
// file, inspected and changed by the ui.* and maui.* tools and drawn into PNG screenshots.
using System.Reflection;
using System.Text.Json.Nodes;
using SkiaSharp;

namespace Melreto.Agent;

/// <summary>
/// The tree file: {"platform", "screen": {"width", "height"}, "windows": [{"id", "title", "page": node,
/// "modalStack": [node]}]}. A node: {"id", "type", "automationId", "text", "title", "bounds": [x, y,
/// width, height] relative to its parent, "properties": {Name: value}, "bindings": {Property: path},
/// "bindingContext": {"type", "values": {path: value}, "commands": {Name: {"canExecute", "sets":
/// {path: value}}}}, "currentIndex", "isPresented", "children": [node]}.
/// </summary>
internal sealed class VisualTreeDocument
{
    private static readonly HashSet<string> Layouts = ["StackLayout", "VerticalStackLayout", "HorizontalStackLayout", "Grid", "FlexLayout", "AbsoluteLayout", "ScrollView", "ContentView", "Border", "Frame"];
    private readonly List<JsonObject> windows = [];
    private readonly Dictionary<string, JsonObject> nodesById = new(StringComparer.Ordinal);
    private readonly Dictionary<JsonObject, JsonObject?> parents = new(ReferenceEqualityComparer.Instance);

    public VisualTreeDocument(string? path)
    {
        if (path is null)
        {
            return;
        }

        var document = JsonNode.Parse(File.ReadAllText(path)) as JsonObject ?? throw new InvalidDataException($"{path} is not a JSON object.");
        Platform = document["platform"]?.GetValue<string>() ?? "Unknown";
        ScreenWidth = document["screen"]?["width"]?.GetValue<int>() ?? 390;
        ScreenHeight = document["screen"]?["height"]?.GetValue<int>() ?? 844;
        var index = 0;
        foreach (var window in (document["windows"] as JsonArray ?? []).OfType<JsonObject>())
        {
            // A window's children are its page followed by its modal pages, as MAUI stacks them.
            var children = new JsonArray();
            if (window["page"] is JsonObject page)
            {
                window.Remove("page");
                children.Add(page);
            }

            foreach (var modal in (window["modalStack"] as JsonArray ?? []).OfType<JsonObject>().ToArray())
            {
                ((JsonArray)window["modalStack"]!).Remove(modal);
                children.Add(modal);
            }

            window.Remove("modalStack");
            window["type"] ??= "Window";
            window["children"] = children;
            Index(window, null, $"window-{index++}");
            windows.Add(window);
        }

        IsLoaded = windows.Count > 0;
    }

    public bool IsLoaded { get; }
    public string Platform { get; } = "Unknown";
    public int ScreenWidth { get; }
    public int ScreenHeight { get; }
    public HashSet<string> Overlays { get; } = new(StringComparer.Ordinal);
    /// <summary>
    /// This stub always treats the first window as the active one, whereas a MAUI app with several
    /// windows can have any of them activated.
    /// </summary>
    public JsonObject ActiveWindow => windows[0];
    public int WindowCount => windows.Count;
    public IReadOnlyList<JsonObject> Windows => windows;

    private void Index(JsonObject node, JsonObject? parent, string fallbackId)
    {
        var id = node["id"]?.GetValue<string>() ?? fallbackId;
        node["id"] = id;
        var type = node["type"]?.GetValue<string>() ?? "View";
        node["type"] = type.Contains('.') ? type : $"Microsoft.Maui.Controls.{type}";
        nodesById[id] = node;
        parents[node] = parent;
        var i = 0;
        foreach (var child in Children(node))
        {
            Index(child, node, $"{id}/{i++}");
        }
    }

    public static IReadOnlyList<JsonObject> Children(JsonObject node) => (node["children"] as JsonArray ?? []).OfType<JsonObject>().ToArray();

    public static string ShortType(JsonObject node) => node["type"]!.GetValue<string>().Split('.')[^1];

    public static string Kind(JsonObject node) => ShortType(node) switch
    {
        "Window" => "window",
        var type when type.EndsWith("Page") || type == "Shell" => "page",
        "ShellItem" or "ShellSection" or "ShellContent" or "Tab" or "TabBar" or "FlyoutItem" => "shell",
        var type when Layouts.Contains(type) => "layout",
        _ => "view"
    };

    public JsonObject Find(string? nodeId)
        => nodeId is not null && nodesById.TryGetValue(nodeId, out var node) ? node : throw new ToolException("not_found", $"No element with id '{nodeId}'.");

    public JsonObject? Parent(JsonObject node) => parents.GetValueOrDefault(node);

    public static JsonObject? CurrentChild(JsonObject node)
    {
        var children = Children(node);
        return children.Count == 0 ? null : children[Math.Clamp(node["currentIndex"]?.GetValue<int>() ?? 0, 0, children.Count - 1)];
    }

    /// <summary>The page a user sees inside a page: the top of a navigation stack, the selected tab, the shown flyout side, the Shell's current content.</summary>
    public static JsonObject CurrentOf(JsonObject page)
    {
        var children = Children(page);
        var next = ShortType(page) switch
        {
            "NavigationPage" => children.LastOrDefault(),
            "TabbedPage" => CurrentChild(page),
            "FlyoutPage" when children.Count == 2 => page["isPresented"]?.GetValue<bool>() == true ? children[0] : children[1],
            "Shell" => CurrentChild(page) is { } item && CurrentChild(item) is { } section && CurrentChild(section) is { } content ? Children(content).FirstOrDefault() : null,
            _ => null
        };
        return next is null ? page : CurrentOf(next);
    }

    public JsonObject RootPage(JsonObject window) => Children(window).FirstOrDefault() ?? window;

    public JsonObject CurrentPage(JsonObject window)
    {
        var children = Children(window);
        return children.Count == 0 ? window : CurrentOf(children[^1]);
    }

    public JsonObject? ActiveNavigationPage(JsonObject window)
    {
        for (var node = Parent(CurrentPage(window)); node is not null; node = Parent(node))
        {
            if (ShortType(node) == "NavigationPage")
            {
                return node;
            }
        }

        return null;
    }

    /// <summary>False for pages that are loaded but not shown: covered stack pages, other tabs, other Shell items, a closed flyout.</summary>
    public bool IsShown(JsonObject child)
    {
        var parent = Parent(child);
        if (parent is null)
        {
            return true;
        }

        var siblings = Children(parent);
        return ShortType(parent) switch
        {
            "NavigationPage" => ReferenceEquals(siblings[^1], child),
            "TabbedPage" or "Shell" or "ShellItem" or "ShellSection" or "TabBar" or "FlyoutItem" or "Tab" => ReferenceEquals(CurrentChild(parent), child),
            "FlyoutPage" => !ReferenceEquals(siblings[0], child) || parent["isPresented"]?.GetValue<bool>() == true,
            _ => true
        };
    }

    public bool IsWithin(JsonObject node, JsonObject ancestor)
    {
        for (var current = node; current is not null; current = Parent(current))
        {
            if (ReferenceEquals(current, ancestor))
            {
                return true;
            }
        }

        return false;
    }

    public (JsonObject Owner, JsonObject Context)? FindBindingContext(JsonObject node)
    {
        for (var current = node; current is not null; current = Parent(current))
        {
            if (current["bindingContext"] is JsonObject context)
            {
                return (current, context);
            }
        }

        return null;
    }

    /// <summary>A property's effective value: its binding, then its local value, then the node's shorthand field.</summary>
    public JsonNode? GetProperty(JsonObject node, string name)
    {
        if (node["bindings"]?[name] is JsonValue binding && FindBindingContext(node) is { } context)
        {
            // This stub reads a binding by looking up its whole path as one key in the nearest
            // context's values. A MAUI binding instead walks a dotted path property by property
            // and can apply a converter or an explicit Source.
            return context.Context["values"]?[binding.GetValue<string>()];
        }

        return node["properties"]?[name] ?? node[char.ToLowerInvariant(name[0]) + name[1..]];
    }

    public IEnumerable<string> PropertyNames(JsonObject node)
    {
        var names = new SortedSet<string>(StringComparer.Ordinal);
        foreach (var source in new[] { node["properties"] as JsonObject, node["bindings"] as JsonObject })
        {
            names.UnionWith(source?.Select(property => property.Key) ?? []);
        }

        foreach (var shorthand in new[] { "text", "title", "automationId" })
        {
            if (node[shorthand] is not null)
            {
                names.Add(char.ToUpperInvariant(shorthand[0]) + shorthand[1..]);
            }
        }

        return names;
    }

    public void SetProperty(JsonObject node, string name, JsonNode? value)
    {
        (node["bindings"] as JsonObject)?.Remove(name);
        node.Remove(char.ToLowerInvariant(name[0]) + name[1..]);
        if (node["properties"] is not JsonObject properties)
        {
            node["properties"] = properties = new JsonObject();
        }

        properties[name] = value?.DeepClone();
    }

    public bool Flag(JsonObject node, string name) => GetProperty(node, name) is not JsonValue value || !value.TryGetValue<bool>(out var flag) || flag;

    public string Text(JsonObject node, string name) => GetProperty(node, name) is JsonValue value ? value.ToString() : string.Empty;

    /// <summary>Draws what the active window shows, pages the user cannot see left out, with the overlays on top.</summary>
    public (byte[] Png, int Width, int Height) RenderPng(double scale = 1)
    {
        // This stub draws the screenshot with SkiaSharp from the JSON bounds, colours and text, so
        // controls appear as plain boxes, lines and text. It is not captured from rendered
        // platform views as on a real MAUI device.
        var width = (int)Math.Round(ScreenWidth * scale);
        var height = (int)Math.Round(ScreenHeight * scale);
        using var surface = SKSurface.Create(new SKImageInfo(width, height));
        var canvas = surface.Canvas;
        canvas.Clear(SKColors.White);
        canvas.Scale((float)scale);
        var overlayRects = new List<SKRect>();
        Draw(canvas, ActiveWindow, 0, 0, overlayRects);
        using var overlayPaint = new SKPaint { Color = SKColors.Red, IsStroke = true, StrokeWidth = 2 };
        foreach (var rect in overlayRects)
        {
            canvas.DrawRect(rect, overlayPaint);
        }

        using var image = surface.Snapshot();
        using var data = image.Encode(SKEncodedImageFormat.Png, 100);
        return (data.ToArray(), width, height);
    }

    public float[] Bounds(JsonObject node)
    {
        if (node["bounds"] is JsonArray bounds && bounds.Count >= 4)
        {
            return bounds.Take(4).Select(value => value!.GetValue<float>()).ToArray();
        }

        return Kind(node) is "window" or "page" or "shell" ? [0, 0, ScreenWidth, ScreenHeight] : [0, 0, 0, 0];
    }

    private void Draw(SKCanvas canvas, JsonObject node, float originX, float originY, List<SKRect> overlayRects)
    {
        if (!Flag(node, "IsVisible") || !IsShown(node))
        {
            return;
        }

        var b = Bounds(node);
        var rect = SKRect.Create(originX + b[0], originY + b[1], b[2], b[3]);
        var type = ShortType(node);
        var background = Color(node, "BackgroundColor");
        using var fill = new SKPaint { IsAntialias = true };
        using var stroke = new SKPaint { IsAntialias = true, IsStroke = true, StrokeWidth = 1, Color = Color(node, "Stroke") ?? Color(node, "BorderColor") ?? SKColors.Gray };
        if (type == "BoxView")
        {
            background = Color(node, "Color") ?? background;
        }

        if (type == "Button")
        {
            fill.Color = background ?? new SKColor(0x51, 0x2B, 0xD4);
            canvas.DrawRoundRect(rect, 8, 8, fill);
        }
        else if (background is { } color)
        {
            fill.Color = color;
            canvas.DrawRect(rect, fill);
        }

        switch (type)
        {
            case "Border" or "Frame":
                canvas.DrawRect(rect, stroke);
                break;
            case "Entry" or "Editor" or "SearchBar":
                canvas.DrawLine(rect.Left, rect.Bottom, rect.Right, rect.Bottom, stroke);
                break;
            case "Image":
                fill.Color = SKColors.LightGray;
                canvas.DrawRect(rect, fill);
                canvas.DrawLine(rect.Left, rect.Top, rect.Right, rect.Bottom, stroke);
                canvas.DrawLine(rect.Right, rect.Top, rect.Left, rect.Bottom, stroke);
                break;
        }

        var text = Text(node, "Text");
        var textColor = Color(node, "TextColor") ?? (type == "Button" ? SKColors.White : SKColors.Black);
        if (text.Length == 0 && type is "Entry" or "Editor" or "SearchBar")
        {
            (text, textColor) = (Text(node, "Placeholder"), SKColors.Gray);
        }

        if (text.Length > 0)
        {
            var size = GetProperty(node, "FontSize") is JsonValue fontSize && fontSize.TryGetValue<double>(out var points) ? (float)points : 14f;
            using var font = new SKFont(SKTypeface.Default, size);
            using var textPaint = new SKPaint { Color = textColor, IsAntialias = true };
            canvas.Save();
            canvas.ClipRect(rect);
            var x = type == "Button" ? rect.MidX : rect.Left;
            canvas.DrawText(text, x, rect.Top + (type == "Button" ? (rect.Height + size) / 2 - 2 : size), type == "Button" ? SKTextAlign.Center : SKTextAlign.Left, font, textPaint);
            canvas.Restore();
        }

        if (Overlays.Contains(node["id"]!.GetValue<string>()))
        {
            overlayRects.Add(rect);
        }

        // A presented flyout is drawn over its detail page.
        foreach (var child in Children(node).OrderBy(child => type == "FlyoutPage" && ReferenceEquals(child, Children(node)[0]) ? 1 : 0))
        {
            Draw(canvas, child, rect.Left, rect.Top, overlayRects);
        }
    }

    private SKColor? Color(JsonObject node, string property)
    {
        var text = Text(node, property);
        if (text.Length == 0)
        {
            return null;
        }

        if (SKColor.TryParse(text, out var color))
        {
            return color;
        }

        return typeof(SKColors).GetField(text, BindingFlags.Public | BindingFlags.Static | BindingFlags.IgnoreCase)?.GetValue(null) as SKColor?;
    }
}
