/*
 * Reads and shrinks visual tree payloads held as JSON. VisualTreePayloadContext takes a type-name
 * registry and flag bit masks from a payload, with fixed defaults, so that each node's integer
 * "flags" can be tested and the masks written back out. VisualTreeSnapshotCompactor builds a
 * smaller copy of a tree payload. It keeps only listed top-level, node and binding-context
 * properties, shortens long strings, and walks the tree depth-first until a node cap is hit,
 * marking where children were cut. The screenshot records pair an operation result with the
 * captured image's details.
 */
using System.Text.Json.Nodes;
using Melreto.Host;
using Melreto.Studio.Features.Tools;

namespace Melreto.Studio.ViewModels;

internal sealed class VisualTreePayloadContext
{
    public required IReadOnlyList<string> TypeRegistry { get; init; }

    public required int VisibleFlag { get; init; }

    public required int EnabledFlag { get; init; }

    public required int CurrentPageFlag { get; init; }

    public required int ActivePageFlag { get; init; }

    public required int BindableIsSetFlag { get; init; }

    public required int BindableHasBindingFlag { get; init; }

    public required bool TreatObjectBoundsAsAbsolute { get; init; }

    /// <summary>
    /// Each mask is read from its sub-object by name, with 1, 2, 4, 8 and 1, 2 passed as the
    /// fallbacks used when a name or its sub-object is absent.
    /// </summary>
    public static VisualTreePayloadContext FromPayload(JsonObject payload)
    {
        var flagBits = payload["flagBits"] as JsonObject;
        var bindableFlagBits = payload["bindablePropertyFlagBits"] as JsonObject;
        return new VisualTreePayloadContext
        {
            TypeRegistry = ReadTypeRegistry(payload["types"] as JsonArray),
            VisibleFlag = ReadFlag(flagBits, "visible", 1),
            EnabledFlag = ReadFlag(flagBits, "enabled", 2),
            CurrentPageFlag = ReadFlag(flagBits, "currentPage", 4),
            ActivePageFlag = ReadFlag(flagBits, "activePage", 8),
            BindableIsSetFlag = ReadFlag(bindableFlagBits, "isSet", 1),
            BindableHasBindingFlag = ReadFlag(bindableFlagBits, "hasBinding", 2),
            TreatObjectBoundsAsAbsolute = ShouldTreatObjectBoundsAsAbsolute(payload)
        };
    }

    public bool HasNodeFlag(JsonObject node, int flag)
    {
        // Every bit of the mask must be set, and a zero mask gives false rather than a trivial
        // true. For example, with flags 5 the visible mask 1 passes (5 & 1 = 1), while the enabled
        // mask 2 fails (5 & 2 = 0).
        return flag != 0 && (RemoteToolJson.ReadInt(node, "flags") & flag) == flag;
    }

    public string ResolveTypeName(int typeId)
    {
        // Type ids are positions in the registry, so negative or too-large ids give an empty
        // string instead of throwing.
        return typeId >= 0 && typeId < TypeRegistry.Count
            ? TypeRegistry[typeId]
            : string.Empty;
    }

    public bool HasBindablePropertyFlag(JsonObject property, int flag)
    {
        return flag != 0 && (RemoteToolJson.ReadInt(property, "flags") & flag) == flag;
    }

    /// <summary>
    /// Writes back the masks in effect, including any fallbacks, under the same names that
    /// FromPayload reads.
    /// </summary>
    public JsonObject CreateNodeFlagBitsJson()
    {
        return new JsonObject
        {
            ["visible"] = VisibleFlag,
            ["enabled"] = EnabledFlag,
            ["currentPage"] = CurrentPageFlag,
            ["activePage"] = ActivePageFlag
        };
    }

    public JsonObject CreateBindablePropertyFlagBitsJson()
    {
        return new JsonObject
        {
            ["isSet"] = BindableIsSetFlag,
            ["hasBinding"] = BindableHasBindingFlag
        };
    }

    private static IReadOnlyList<string> ReadTypeRegistry(JsonArray? types)
    {
        if (types is null)
        {
            return Array.Empty<string>();
        }

        // Entries that are not strings become empty strings rather than being dropped, so each
        // registry index still matches its type id.
        return types
            .Select(type => type is JsonValue value && value.TryGetValue<string>(out var text)
                ? text
                : string.Empty)
            .ToArray();
    }

    private static int ReadFlag(JsonObject? flagBits, string name, int fallback)
    {
        return RemoteToolJson.ReadInt(flagBits, name, fallback);
    }

    /// <summary>
    /// All tests ignore case: "react" anywhere in source or adapter, a treeKind of exactly "shadow"
    /// or "component", or "React" in the root node's type. Only the root's type is checked, not its
    /// descendants.
    /// </summary>
    internal static bool ShouldTreatObjectBoundsAsAbsolute(JsonObject payload)
    {
        var source = RemoteToolJson.ReadString(payload, "source");
        var adapter = RemoteToolJson.ReadString(payload, "adapter");
        var treeKind = RemoteToolJson.ReadString(payload, "treeKind");
        var firstRootType = RemoteToolJson.ReadString(payload["root"] as JsonObject, "type");
        return source.Contains("react", StringComparison.OrdinalIgnoreCase) ||
               adapter.Contains("react", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(treeKind, "shadow", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(treeKind, "component", StringComparison.OrdinalIgnoreCase) ||
               firstRootType.Contains("React", StringComparison.OrdinalIgnoreCase);
    }
}

internal readonly record struct VisualTreeScreenshotCaptureResult(OperationResult Result, VisualTreeScreenshotSnapshot? Screenshot)
{
    /// <summary>
    /// Success needs both a successful result and a screenshot, so a result built with a null
    /// snapshot never counts as a success.
    /// </summary>
    public bool IsSuccess => Result.IsSuccess && Screenshot is not null;

    public string Message => Result.Message;

    public static VisualTreeScreenshotCaptureResult Success(VisualTreeScreenshotSnapshot screenshot)
    {
        // The screenshot's status text becomes the result message.
        return new VisualTreeScreenshotCaptureResult(OperationResult.Success(screenshot.Status), screenshot);
    }

    public static VisualTreeScreenshotCaptureResult Failure(string message)
    {
        return new VisualTreeScreenshotCaptureResult(OperationResult.Failure(message), null);
    }
}

internal sealed record VisualTreeScreenshotSnapshot(
    string ImagePath,
    string Status,
    string? FrameId,
    DateTimeOffset? CapturedAtUtc,
    int Width,
    int Height,
    string Format);

internal static class VisualTreeSnapshotCompactor
{
    private static readonly IReadOnlyList<string> compactVisualTreeTopLevelProperties =
    [
        "format",
        "source",
        "adapter",
        "treeKind",
        "platform",
        "capturedAtUtc",
        "rootScope",
        "coordinateSpace",
        "windowCount",
        "includeInactivePages",
        "truncated",
        "boundsColumns",
        "flagBits",
        "bindablePropertyFlagBits",
        "types"
    ];

    private static readonly IReadOnlyList<string> compactVisualTreeNodeProperties =
    [
        "id",
        "type",
        "typeId",
        "kind",
        "label",
        "text",
        "title",
        "automationId",
        "styleId",
        "classId",
        "flags",
        "childCount",
        "bounds",
        "bindingContextTypeId"
    ];

    private static readonly IReadOnlyList<string> compactBindingContextProperties =
    [
        "kind",
        "type",
        "typeName",
        "runtimeType",
        "declaredType"
    ];

    /// <summary>
    /// Counts every copied node, the root included, so a compact tree never holds more than 250
    /// nodes.
    /// </summary>
    private const int PersistedVisualTreeSnapshotMaxNodes = 250;
    private const int CompactSnapshotStringMaxLength = 240;

    /// <summary>
    /// sourceNodeCount records the caller's count, clamped at zero, so readers can compare it with
    /// payloadNodeCount.
    /// </summary>
    public static JsonObject CreatePayload(JsonObject treePayload, int capturedNodeCount)
    {
        var payload = new JsonObject
        {
            ["payloadProfile"] = "compact",
            ["sourceNodeCount"] = Math.Max(0, capturedNodeCount),
            ["omittedDetailSections"] = new JsonArray(
                JsonValue.Create("properties"),
                JsonValue.Create("bindableProperties"),
                JsonValue.Create("bindingContextValues"))
        };

        // The listed properties include "truncated", which is copied here as-is and may be forced
        // to true further down.
        foreach (var property in compactVisualTreeTopLevelProperties)
        {
            CopyCompactProperty(treePayload, payload, property);
        }

        // These pages are copied as single-node summaries without children, and they do not count
        // toward the node cap.
        if (treePayload["currentPage"] is JsonObject currentPage)
        {
            payload["currentPage"] = CreateCompactVisualTreeNodeSummary(currentPage);
        }

        if (treePayload["activeNavigationPage"] is JsonObject activeNavigationPage)
        {
            payload["activeNavigationPage"] = CreateCompactVisualTreeNodeSummary(activeNavigationPage);
        }

        var payloadNodeCount = 0;
        var payloadTruncated = false;
        if (treePayload["root"] is JsonObject root)
        {
            payload["root"] = CreateCompactVisualTreeNode(root, ref payloadNodeCount, ref payloadTruncated);
        }

        payload["payloadNodeCount"] = payloadNodeCount;
        payload["payloadMaxNodes"] = PersistedVisualTreeSnapshotMaxNodes;
        payload["payloadTruncated"] = payloadTruncated;
        // Truncation from the cap or in the source sets true. Otherwise a copied false, or no key
        // at all, is left unchanged.
        if (payloadTruncated ||
            RemoteToolJson.ReadBoolean(treePayload, "truncated"))
        {
            payload["truncated"] = true;
        }

        return payload;
    }

    private static JsonObject CreateCompactVisualTreeNode(
        JsonObject node,
        ref int includedNodeCount,
        ref bool payloadTruncated)
    {
        // The count rises before any children are looked at, so the parent is counted before the
        // cap check on its first child.
        includedNodeCount += 1;

        var current = CreateCompactVisualTreeNodeSummary(node);

        if (node["children"] is not JsonArray children || children.Count == 0)
        {
            return current;
        }

        var compactChildren = new JsonArray();
        foreach (var childNode in children)
        {
            // Entries that are not objects are skipped before the cap check, so they never count
            // as nodes or trigger truncation.
            if (childNode is not JsonObject child)
            {
                continue;
            }

            // Reaching the cap stops this node's remaining siblings too. When the recursion
            // unwinds, each ancestor that still has children left also hits this check and gets
            // its own childrenTruncated mark.
            if (includedNodeCount >= PersistedVisualTreeSnapshotMaxNodes)
            {
                payloadTruncated = true;
                current["childrenTruncated"] = true;
                break;
            }

            compactChildren.Add(CreateCompactVisualTreeNode(
                child,
                ref includedNodeCount,
                ref payloadTruncated));
        }

        // An empty list is not written, so a node cut off before its first child has
        // childrenTruncated but no "children" key.
        if (compactChildren.Count > 0)
        {
            current["children"] = compactChildren;
        }

        return current;
    }

    private static JsonObject CreateCompactVisualTreeNodeSummary(JsonObject node)
    {
        var current = new JsonObject();

        foreach (var property in compactVisualTreeNodeProperties)
        {
            CopyCompactProperty(node, current, property);
        }

        if (node["bindingContext"] is JsonObject bindingContext)
        {
            var compactBindingContext = new JsonObject();
            foreach (var property in compactBindingContextProperties)
            {
                CopyCompactProperty(bindingContext, compactBindingContext, property);
            }

            // The binding context is added only if at least one listed property was found, so no
            // empty object is written.
            if (compactBindingContext.Count > 0)
            {
                current["bindingContext"] = compactBindingContext;
            }
        }

        return current;
    }

    private static void CopyCompactProperty(JsonObject source, JsonObject target, string propertyName)
    {
        // The indexer yields null both for a missing key and for a JSON null, so neither is
        // copied.
        if (source[propertyName] is not { } value)
        {
            return;
        }

        target[propertyName] = CreateCompactJsonValue(value);
    }

    private static JsonNode CreateCompactJsonValue(JsonNode value)
    {
        // Only top-level string values are shortened. Arrays and objects, such as the "types"
        // list, are cloned with their strings untouched.
        if (value is JsonValue jsonValue && jsonValue.TryGetValue<string>(out var text))
        {
            return JsonValue.Create(TrimCompactSnapshotString(text));
        }

        // The clone is needed because a System.Text.Json node can belong to only one parent, so
        // adding the source node here would throw.
        return value.DeepClone();
    }

    private static string TrimCompactSnapshotString(string text)
    {
        // A 241-character string keeps its first 240 characters and gains "...", making 243 in
        // all, so the result can be slightly longer than the limit.
        return text.Length <= CompactSnapshotStringMaxLength
            ? text
            : text[..CompactSnapshotStringMaxLength] + "...";
    }
}
