/*
 * Builds the editor view models for a bindable property and turns what the user enters back into
 * JSON text. Create walks EditorDefinitions in order and lets the first matching predicate build
 * the editor; if none matches, it falls back to a raw text editor. Each editor is seeded from the
 * property's JSON value snapshot through CreateEditableRawValue or ReadDimensionValues. It also
 * carries a callback that later reads its fields and yields valueJson or an error message.
 * Property kinds are recognised from type-name strings and, for a few kinds, from the property
 * name. The only shared state is the set of static readonly option arrays.
 */
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Melreto.Studio.Features.Tools;

namespace Melreto.Studio.ViewModels;

/// <summary>
/// Every member is static and the shown code never writes to the arrays below, so calls need no
/// particular order.
/// </summary>
internal static class VisualTreePropertyEditorRegistry
{
    /// <summary>
    /// Choices for the alignment part of LayoutOptions, and also the prefixes
    /// ExtractLayoutOptionAlignment scans for. No entry is a prefix of another, so the scan order
    /// cannot change its answer: "Center, true" always yields "Center".
    /// </summary>
    private static readonly string[] LayoutAlignmentOptions = [ "Start", "Center", "End", "Fill" ];
    /// <summary>
    /// Each option array below is offered as a choice list, and the chosen entry is sent back
    /// verbatim as a JSON string.
    /// </summary>
    private static readonly string[] TextAlignmentOptions = [ "Start", "Center", "End" ];
    private static readonly string[] AspectOptions = [ "AspectFit", "AspectFill", "Fill", "Center" ];
    private static readonly string[] LineBreakModeOptions = [ "NoWrap", "WordWrap", "CharacterWrap", "HeadTruncation", "TailTruncation", "MiddleTruncation" ];
    private static readonly string[] FlowDirectionOptions = [ "MatchParent", "LeftToRight", "RightToLeft" ];
    private static readonly string[] StackOrientationOptions = [ "Vertical", "Horizontal" ];
    /// <summary>
    /// "Bold, Italic" is a single combined choice and is sent as that exact text.
    /// </summary>
    private static readonly string[] FontAttributesOptions = [ "None", "Bold", "Italic", "Bold, Italic" ];
    private static readonly string[] TextDecorationsOptions = [ "None", "Underline", "Strikethrough" ];
    private static readonly string[] ReturnTypeOptions = [ "Default", "Done", "Go", "Next", "Search", "Send" ];
    private static readonly string[] ClearButtonVisibilityOptions = [ "Never", "WhileEditing" ];
    private static readonly string[] ScrollBarVisibilityOptions = [ "Default", "Always", "Never" ];
    /// <summary>
    /// Not listed in ResolveKnownEnumOptions; only CreateKeyboardEditor uses it, and its first
    /// entry "Default" is both the seed and the commit fallback.
    /// </summary>
    private static readonly string[] KeyboardOptions = [ "Default", "Text", "Chat", "Email", "Numeric", "Telephone", "Url", "Password" ];
    /// <summary>
    /// Order matters because Create takes the first definition whose predicate matches. For
    /// example, a Double property named "CornerRadius" gets the corner radius editor rather than
    /// the number editor. A property named "TextColor" gets the color editor whatever its type,
    /// because the color check also looks at the name. Numbers come last because IsNumberTypeName
    /// matches on substrings.
    /// </summary>
    private static readonly IReadOnlyList<VisualTreePropertyEditorDefinition> EditorDefinitions =
    [
        new(IsBooleanProperty, CreateBooleanEditor),
        new(IsColorProperty, property => CreateColorEditor(property, "Color")),
        new(IsBrushProperty, property => CreateColorEditor(property, "Brush")),
        new(IsThicknessProperty, CreateThicknessEditor),
        new(IsCornerRadiusProperty, CreateCornerRadiusEditor),
        new(IsLayoutOptionsProperty, CreateLayoutOptionsEditor),
        new(HasKnownEnumOptions, CreateKnownEnumEditor),
        new(IsKeyboardProperty, CreateKeyboardEditor),
        new(IsImageSourceProperty, CreateImageSourceEditor),
        new(IsGridLengthProperty, CreateGridLengthEditor),
        new(IsPointProperty, CreatePointEditor),
        new(IsSizeProperty, CreateSizeEditor),
        new(IsRectProperty, CreateRectEditor),
        new(IsNumberProperty, CreateNumberEditor)
    ];

    /// <summary>
    /// A null type name is read as empty, and an empty name fails every type check below.
    /// </summary>
    private static bool IsBooleanProperty(VisualTreeBindablePropertyViewModel property)
    {
        return IsBooleanTypeName(property.ValueTypeName ?? string.Empty);
    }

    /// <summary>
    /// Also matches on the property name, so "TextColor" or "BackgroundColor" opens the color
    /// editor even when the reported type is string or unknown.
    /// </summary>
    private static bool IsColorProperty(VisualTreeBindablePropertyViewModel property)
    {
        return IsColorTypeName(property.ValueTypeName ?? string.Empty)
               || property.Name.Contains("Color", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Matches any simple type name that contains "Brush", such as "SolidColorBrush". Because the
    /// color definition comes first, a brush property whose name contains "Color" opens the color
    /// editor with the title "Color" instead.
    /// </summary>
    private static bool IsBrushProperty(VisualTreeBindablePropertyViewModel property)
    {
        return IsBrushTypeName(property.ValueTypeName ?? string.Empty);
    }

    /// <summary>
    /// Besides the type check, a property named exactly "Margin" or "Padding" (ignoring case) is
    /// treated as a Thickness whatever its reported type.
    /// </summary>
    private static bool IsThicknessProperty(VisualTreeBindablePropertyViewModel property)
    {
        return IsThicknessTypeName(property.ValueTypeName ?? string.Empty)
               || IsNamedProperty(property, "Margin", "Padding");
    }

    /// <summary>
    /// The name test is a substring test, so "CornerRadius" anywhere in the property name
    /// qualifies.
    /// </summary>
    private static bool IsCornerRadiusProperty(VisualTreeBindablePropertyViewModel property)
    {
        return IsCornerRadiusTypeName(property.ValueTypeName ?? string.Empty)
               || property.Name.Contains("CornerRadius", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The name test is exact, apart from case, for the two layout options properties.
    /// </summary>
    private static bool IsLayoutOptionsProperty(VisualTreeBindablePropertyViewModel property)
    {
        return IsLayoutOptionsTypeName(property.ValueTypeName ?? string.Empty)
               || IsNamedProperty(property, "HorizontalOptions", "VerticalOptions");
    }

    /// <summary>
    /// True only for the enum simple names that ResolveKnownEnumOptions lists.
    /// </summary>
    private static bool HasKnownEnumOptions(VisualTreeBindablePropertyViewModel property)
    {
        return ResolveKnownEnumOptions(property.ValueTypeName) is not null;
    }

    private static bool IsKeyboardProperty(VisualTreeBindablePropertyViewModel property)
    {
        return IsKeyboardTypeName(property.ValueTypeName ?? string.Empty);
    }

    private static bool IsImageSourceProperty(VisualTreeBindablePropertyViewModel property)
    {
        return IsImageSourceTypeName(property.ValueTypeName ?? string.Empty);
    }

    private static bool IsGridLengthProperty(VisualTreeBindablePropertyViewModel property)
    {
        return IsGridLengthTypeName(property.ValueTypeName ?? string.Empty);
    }

    private static bool IsPointProperty(VisualTreeBindablePropertyViewModel property)
    {
        return IsPointTypeName(property.ValueTypeName ?? string.Empty);
    }

    private static bool IsSizeProperty(VisualTreeBindablePropertyViewModel property)
    {
        return IsSizeTypeName(property.ValueTypeName ?? string.Empty);
    }

    private static bool IsRectProperty(VisualTreeBindablePropertyViewModel property)
    {
        return IsRectTypeName(property.ValueTypeName ?? string.Empty);
    }

    /// <summary>
    /// Checked last because the number test is a loose substring match that could otherwise take
    /// types handled by the more specific editors above.
    /// </summary>
    private static bool IsNumberProperty(VisualTreeBindablePropertyViewModel property)
    {
        return IsNumberTypeName(property.ValueTypeName ?? string.Empty);
    }

    /// <summary>
    /// Looks up by simple name with a case-sensitive switch, so "Microsoft.Maui.TextAlignment" maps
    /// to TextAlignmentOptions but "textalignment" maps to null. Returns the shared arrays
    /// themselves, not copies.
    /// </summary>
    private static IReadOnlyList<string>? ResolveKnownEnumOptions(string? typeName)
    {
        return GetSimpleTypeName(typeName) switch
        {
            "TextAlignment" => TextAlignmentOptions,
            "LayoutAlignment" => LayoutAlignmentOptions,
            "Aspect" => AspectOptions,
            "LineBreakMode" => LineBreakModeOptions,
            "FlowDirection" => FlowDirectionOptions,
            "StackOrientation" => StackOrientationOptions,
            "FontAttributes" => FontAttributesOptions,
            "TextDecorations" => TextDecorationsOptions,
            "ReturnType" => ReturnTypeOptions,
            "ClearButtonVisibility" => ClearButtonVisibilityOptions,
            "ScrollBarVisibility" => ScrollBarVisibilityOptions,
            _ => null
        };
    }

    /// <summary>
    /// Recovers an alignment from loose text such as "Center, true" or "FillAndExpand". Returns the
    /// option's own casing, e.g. "end" gives "End"; returns null for blank text or when no option
    /// is a prefix.
    /// </summary>
    private static string? ExtractLayoutOptionAlignment(string? rawValue)
    {
        if (string.IsNullOrWhiteSpace(rawValue))
        {
            return null;
        }

        var normalized = rawValue.Trim();
        // Prefix match, ignoring case, against the trimmed text; any trailing ", true" or
        // "AndExpand" is ignored.
        return LayoutAlignmentOptions.FirstOrDefault(option =>
            normalized.StartsWith(option, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Seed text for the fallback text editor when the snapshot gives no value. The checks mirror
    /// the editor predicates and return a neutral value per kind; any other type gets the empty
    /// string.
    /// </summary>
    private static string CreateDefaultRawValue(VisualTreeBindablePropertyViewModel property)
    {
        var typeName = property.ValueTypeName ?? string.Empty;
        if (IsBooleanTypeName(typeName))
        {
            return "false";
        }

        // Color and brush share the black hex seed.
        if (IsColorTypeName(typeName) || IsBrushTypeName(typeName)
                                      || property.Name.Contains("Color", StringComparison.OrdinalIgnoreCase))
        {
            return "#000000";
        }

        // Thickness and corner radius both seed four comma-separated zeros, the same shape
        // TryCreateDelimitedDimensionRawValue produces.
        if (IsThicknessTypeName(typeName) || IsNamedProperty(property, "Margin", "Padding"))
        {
            return "0,0,0,0";
        }

        if (IsCornerRadiusTypeName(typeName) || property.Name.Contains("CornerRadius", StringComparison.OrdinalIgnoreCase))
        {
            return "0,0,0,0";
        }

        if (IsLayoutOptionsTypeName(typeName) || IsNamedProperty(property, "HorizontalOptions", "VerticalOptions"))
        {
            return "Fill";
        }

        if (IsKeyboardTypeName(typeName))
        {
            return "Default";
        }

        // Numeric types seed "0"; anything else gets an empty field.
        return IsNumberTypeName(typeName) ? "0" : string.Empty;
    }

    /// <summary>
    /// Exact match on the whole property name, ignoring case; passing no names always yields false.
    /// </summary>
    private static bool IsNamedProperty(VisualTreeBindablePropertyViewModel property, params string[] names)
    {
        return names.Any(name => string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase));
    }

    private static bool IsColorTypeName(string typeName)
    {
        return TypeNameMatches(typeName, "Color", "Microsoft.Maui.Graphics.Color");
    }

    /// <summary>
    /// Unlike the exact-match helpers, this is a case-insensitive substring test on the simple
    /// name.
    /// </summary>
    private static bool IsBrushTypeName(string typeName)
    {
        var simpleName = GetSimpleTypeName(typeName);
        return simpleName.Contains("Brush", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsThicknessTypeName(string typeName)
    {
        return TypeNameMatches(typeName, "Thickness", "Microsoft.Maui.Thickness");
    }

    private static bool IsCornerRadiusTypeName(string typeName)
    {
        return TypeNameMatches(typeName, "CornerRadius", "Microsoft.Maui.CornerRadius");
    }

    private static bool IsLayoutOptionsTypeName(string typeName)
    {
        return TypeNameMatches(typeName, "LayoutOptions", "Microsoft.Maui.Controls.LayoutOptions");
    }

    private static bool IsKeyboardTypeName(string typeName)
    {
        return TypeNameMatches(typeName, "Keyboard", "Microsoft.Maui.Keyboard");
    }

    /// <summary>
    /// Suffix match, so "UriImageSource", "FileImageSource" and "ImageSource" all qualify.
    /// </summary>
    private static bool IsImageSourceTypeName(string typeName)
    {
        return GetSimpleTypeName(typeName).EndsWith("ImageSource", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsGridLengthTypeName(string typeName)
    {
        return TypeNameMatches(typeName, "GridLength", "Microsoft.Maui.GridLength");
    }

    private static bool IsPointTypeName(string typeName)
    {
        return TypeNameMatches(typeName, "Point", "Microsoft.Maui.Graphics.Point");
    }

    private static bool IsSizeTypeName(string typeName)
    {
        return TypeNameMatches(typeName, "Size", "Microsoft.Maui.Graphics.Size");
    }

    /// <summary>
    /// Accepts both the Rect and the Rectangle spellings, in full or short form.
    /// </summary>
    private static bool IsRectTypeName(string typeName)
    {
        return TypeNameMatches(
            typeName,
            "Rect",
            "Microsoft.Maui.Graphics.Rect",
            "Rectangle",
            "Microsoft.Maui.Graphics.Rectangle");
    }

    /// <summary>
    /// Substring test, so any type name containing "Boolean", such as "System.Boolean", counts, as
    /// does the C# keyword "bool".
    /// </summary>
    private static bool IsBooleanTypeName(string typeName)
    {
        return typeName.Contains("Boolean", StringComparison.OrdinalIgnoreCase)
               || typeName.Equals("bool", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Decides whether the fallback text editor sends its input as a JSON string or infers the JSON
    /// kind from the text.
    /// </summary>
    private static bool IsStringTypeName(string typeName)
    {
        return typeName.Contains("String", StringComparison.OrdinalIgnoreCase)
               || typeName.Equals("string", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// CLR names are matched as substrings (case-insensitive) and C# keywords as whole names. A
    /// longer name that spells out one of these CLR names also counts.
    /// </summary>
    private static bool IsNumberTypeName(string typeName)
    {
        return typeName.Contains("Double", StringComparison.OrdinalIgnoreCase)
               || typeName.Contains("Single", StringComparison.OrdinalIgnoreCase)
               || typeName.Contains("Decimal", StringComparison.OrdinalIgnoreCase)
               || typeName.Contains("Int16", StringComparison.OrdinalIgnoreCase)
               || typeName.Contains("Int32", StringComparison.OrdinalIgnoreCase)
               || typeName.Contains("Int64", StringComparison.OrdinalIgnoreCase)
               || typeName.Contains("UInt16", StringComparison.OrdinalIgnoreCase)
               || typeName.Contains("UInt32", StringComparison.OrdinalIgnoreCase)
               || typeName.Contains("UInt64", StringComparison.OrdinalIgnoreCase)
               || typeName.Equals("double", StringComparison.OrdinalIgnoreCase)
               || typeName.Equals("float", StringComparison.OrdinalIgnoreCase)
               || typeName.Equals("int", StringComparison.OrdinalIgnoreCase)
               || typeName.Equals("long", StringComparison.OrdinalIgnoreCase)
               || typeName.Equals("short", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Each candidate is compared ordinally, so case matters, against both the full type name and
    /// its simple name. "Microsoft.Maui.Thickness" matches the full entry, while
    /// "Other.Ns.Thickness" matches through its simple name "Thickness".
    /// </summary>
    private static bool TypeNameMatches(string typeName, params string[] matches)
    {
        return matches.Any(match =>
            string.Equals(typeName, match, StringComparison.Ordinal)
            || string.Equals(GetSimpleTypeName(typeName), match, StringComparison.Ordinal));
    }

    /// <summary>
    /// Reduces a type name to its bare name: "Microsoft.Maui.Graphics.Color" becomes "Color". Null
    /// or whitespace gives the empty string.
    /// </summary>
    private static string GetSimpleTypeName(string? typeName)
    {
        if (string.IsNullOrWhiteSpace(typeName))
        {
            return string.Empty;
        }

        // The generic arity and any type arguments are cut first, so that dots inside the
        // arguments cannot move the namespace split.
        // "System.Collections.Generic.List`1[[System.Int32]]" becomes "List".
        var genericIndex = typeName.IndexOf('`', StringComparison.Ordinal);
        if (genericIndex >= 0)
        {
            typeName = typeName[..genericIndex];
        }

        // Only '.' counts as a separator; a name without one is returned as it is.
        var namespaceIndex = typeName.LastIndexOf('.');
        return namespaceIndex < 0 ? typeName : typeName[(namespaceIndex + 1)..];
    }

    /// <summary>
    /// Reads and validates one numeric field for the commit callbacks. A missing field reads as
    /// empty text and fails. On failure the message starts with displayName, e.g. "Margin Left
    /// requires a numeric value."
    /// </summary>
    private static bool TryReadFieldNumber(
        VisualTreePropertyEditorViewModel editor,
        string key,
        string displayName,
        out double number,
        out string error)
    {
        var rawValue = editor.FindField(key)?.RawValue ?? string.Empty;
        if (TryReadRawNumber(rawValue, out number))
        {
            error = string.Empty;
            return true;
        }

        error = displayName + " requires a numeric value.";
        return false;
    }

    /// <summary>
    /// Turns a value snapshot into the text shown in an editor, or null when there is no snapshot.
    /// For an object it tries, in order: the known structured shapes, then the inner "value", then
    /// the "isNull" flag, then "stringValue". Any other node, or an object that has none of these,
    /// is rendered by CreateRawValue.
    /// </summary>
    public static string? CreateEditableRawValue(JsonNode? valueSnapshot, string? valueTypeName = "")
    {
        if (valueSnapshot is null)
        {
            return null;
        }

        if (valueSnapshot is JsonObject objectNode)
        {
            // Color, thickness, corner radius and layout options are flattened into their short
            // text forms first. A blank result counts as no result.
            var knownRawValue = CreateEditableKnownRawValue(objectNode, valueTypeName);
            if (!string.IsNullOrWhiteSpace(knownRawValue))
            {
                return knownRawValue;
            }

            // The JsonObject indexer returns null both for a missing key and for a JSON null, so
            // "value": null falls through to the isNull check.
            var innerValueNode = objectNode["value"];
            if (innerValueNode is not null)
            {
                return CreateRawValue(innerValueNode);
            }

            // Shown as the literal text "null", which EncodeLooseRawValueAsJson turns back into a
            // JSON null on commit.
            if (RemoteToolJson.ReadBoolean(objectNode, "isNull"))
            {
                return "null";
            }

            if (objectNode["stringValue"] is not null)
            {
                return RemoteToolJson.ReadString(objectNode, "stringValue");
            }
        }

        // A bare value, an array, or an object that matched none of the keys above ends up here;
        // an object is shown as its JSON text.
        return CreateRawValue(valueSnapshot);
    }

    /// <summary>
    /// Objects and arrays become their JSON text. For a scalar value, string is tried first, so
    /// "12.50" stays as typed instead of becoming "12.5"; the numeric branches follow.
    /// </summary>
    private static string CreateRawValue(JsonNode value)
    {
        if (value is not JsonValue jsonValue)
        {
            return value.ToJsonString();
        }

        if (jsonValue.TryGetValue(out string? stringValue))
        {
            return stringValue;
        }

        if (jsonValue.TryGetValue(out bool boolValue))
        {
            return boolValue ? "true" : "false";
        }

        // Numbers are shown with at most four decimals, so 0.123456 is shown as "0.1235".
        if (jsonValue.TryGetValue(out double doubleValue))
        {
            return FormatRawNumber(doubleValue);
        }

        if (jsonValue.TryGetValue(out long longValue))
        {
            return longValue.ToString(CultureInfo.InvariantCulture);
        }

        return jsonValue.TryGetValue(out decimal decimalValue)
            ? decimalValue.ToString(CultureInfo.InvariantCulture)
            : value.ToJsonString();
    }

    /// <summary>
    /// Chooses the shape from the snapshot's own runtime or declared type, or from the passed type
    /// name. If extracting that shape fails, the next shape is tried, and null is returned when
    /// none succeeds.
    /// </summary>
    private static string? CreateEditableKnownRawValue(JsonObject? valueSnapshot, string? valueTypeName)
    {
        // Brush type names reuse the color extraction, so a brush snapshot that holds a color can
        // be shown as a hex string.
        if (IsColorValueSnapshot(valueSnapshot) || IsColorTypeName(valueTypeName) || IsBrushTypeName(valueTypeName))
        {
            if (TryCreateColorRawValue(valueSnapshot, out var colorRawValue))
            {
                return colorRawValue;
            }
        }

        if (IsThicknessValueSnapshot(valueSnapshot) || IsThicknessTypeName(valueTypeName))
        {
            if (TryCreateDelimitedDimensionRawValue(
                valueSnapshot,
                ["Left", "Top", "Right", "Bottom"],
                ["left", "top", "right", "bottom"],
                out var thicknessRawValue))
            {
                return thicknessRawValue;
            }
        }

        if (IsCornerRadiusValueSnapshot(valueSnapshot) || IsCornerRadiusTypeName(valueTypeName))
        {
            if (TryCreateDelimitedDimensionRawValue(
                valueSnapshot,
                ["TopLeft", "TopRight", "BottomLeft", "BottomRight"],
                ["topLeft", "topRight", "bottomLeft", "bottomRight"],
                out var cornerRadiusRawValue))
            {
                return cornerRadiusRawValue;
            }
        }

        if (IsLayoutOptionsValueSnapshot(valueSnapshot) || IsLayoutOptionsTypeName(valueTypeName))
        {
            if (TryCreateLayoutOptionsRawValue(valueSnapshot, out var layoutRawValue))
            {
                return layoutRawValue;
            }
        }

        return null;
    }

    /// <summary>
    /// Prefers a plain string at value.value. Otherwise it needs Red, Green and Blue numbers under
    /// "properties", and alpha is optional (defaulting to 1). Worked example: red 1, green 0.5,
    /// blue 0 with no alpha gives "#FF8000".
    /// </summary>
    private static bool TryCreateColorRawValue(JsonObject? valueSnapshot, out string rawValue)
    {
        rawValue = string.Empty;
        // The lookup is nested: it reads snapshot["value"]["value"], and only when
        // snapshot["value"] is an object.
        if (ReadObjectValueProperty(valueSnapshot, "value") is JsonValue valueNode && valueNode.TryGetValue(out string? stringColorValue))
        {
            rawValue = stringColorValue;
            return true;
        }

        // Each channel is looked up under its PascalCase name and then its camelCase name; one
        // missing channel makes the whole conversion fail.
        if (!TryReadValueSnapshotPropertyDouble(valueSnapshot, "Red", "red", out var red)
            || !TryReadValueSnapshotPropertyDouble(valueSnapshot, "Green", "green", out var green)
            || !TryReadValueSnapshotPropertyDouble(valueSnapshot, "Blue", "blue", out var blue))
        {
            return false;
        }

        var alphaValue = TryReadValueSnapshotPropertyDouble(valueSnapshot, "Alpha", "alpha", out var alpha) ? alpha : 1d;
        var redHex = FormatColorChannel(red);
        var greenHex = FormatColorChannel(green);
        var blueHex = FormatColorChannel(blue);
        // Alpha at or above 0.999 is treated as opaque and omitted, which gives the six-digit
        // form.
        if (alphaValue >= 0.999)
        {
            rawValue = $"#{redHex}{greenHex}{blueHex}";
            return true;
        }

        // Alpha goes first, in #AARRGGBB order: alpha 0.5 rounds to 128, so the example above
        // becomes "#80FF8000".
        rawValue = $"#{FormatColorChannel(alphaValue)}{redHex}{greenHex}{blueHex}";
        return true;
    }

    /// <summary>
    /// Every component must be found, either at value.&lt;jsonName&gt; or under properties, or the
    /// whole conversion fails. Components are joined with commas in list order: left 10, top 5.5,
    /// right 10, bottom 0 gives "10,5.5,10,0".
    /// </summary>
    private static bool TryCreateDelimitedDimensionRawValue(
        JsonObject? valueSnapshot,
        IReadOnlyList<string> propertyNames,
        IReadOnlyList<string> jsonNames,
        out string rawValue)
    {
        var values = new double[propertyNames.Count];
        for (var index = 0; index < propertyNames.Count; index++)
        {
            // values[index] is written by the first attempt even when that attempt fails, but the
            // second attempt then overwrites it.
            if (!TryReadValueNodeDouble(ReadObjectValueProperty(valueSnapshot, jsonNames[index]), out values[index])
                && !TryReadValueSnapshotPropertyDouble(valueSnapshot, propertyNames[index], jsonNames[index], out values[index]))
            {
                rawValue = string.Empty;
                return false;
            }
        }

        rawValue = string.Join(",", values.Select(FormatRawNumber));
        return true;
    }

    /// <summary>
    /// Needs a non-blank alignment string; expands is optional and defaults to false.
    /// </summary>
    private static bool TryCreateLayoutOptionsRawValue(JsonObject? valueSnapshot, out string rawValue)
    {
        rawValue = string.Empty;
        var alignment = ReadObjectValueString(valueSnapshot, "alignment", "Alignment")
            ?? ReadSnapshotPropertyString(valueSnapshot, "Alignment", "alignment");
        if (string.IsNullOrWhiteSpace(alignment))
        {
            return false;
        }

        var expands = ReadObjectValueBoolean(valueSnapshot, "expands", "Expands")
            ?? ReadSnapshotPropertyBoolean(valueSnapshot, "Expands", "expands")
            ?? false;
        // Produces "Center" or "Center, true", the form that ExtractLayoutOptionAlignment can read
        // back.
        rawValue = expands ? alignment + ", true" : alignment;
        return true;
    }

    /// <summary>
    /// Looks at the type descriptors that the snapshot itself carries; the four Is…ValueSnapshot
    /// helpers differ only in which type test they apply.
    /// </summary>
    private static bool IsColorValueSnapshot(JsonObject? valueSnapshot)
    {
        var runtimeTypeName = ReadSnapshotTypeName(valueSnapshot?["runtimeType"] as JsonObject);
        var declaredTypeName = ReadSnapshotTypeName(valueSnapshot?["declaredType"] as JsonObject);
        return IsColorTypeName(runtimeTypeName) || IsColorTypeName(declaredTypeName);
    }

    private static bool IsThicknessValueSnapshot(JsonObject? valueSnapshot)
    {
        var runtimeTypeName = ReadSnapshotTypeName(valueSnapshot?["runtimeType"] as JsonObject);
        var declaredTypeName = ReadSnapshotTypeName(valueSnapshot?["declaredType"] as JsonObject);
        return IsThicknessTypeName(runtimeTypeName) || IsThicknessTypeName(declaredTypeName);
    }

    private static bool IsCornerRadiusValueSnapshot(JsonObject? valueSnapshot)
    {
        var runtimeTypeName = ReadSnapshotTypeName(valueSnapshot?["runtimeType"] as JsonObject);
        var declaredTypeName = ReadSnapshotTypeName(valueSnapshot?["declaredType"] as JsonObject);
        return IsCornerRadiusTypeName(runtimeTypeName) || IsCornerRadiusTypeName(declaredTypeName);
    }

    private static bool IsLayoutOptionsValueSnapshot(JsonObject? valueSnapshot)
    {
        var runtimeTypeName = ReadSnapshotTypeName(valueSnapshot?["runtimeType"] as JsonObject);
        var declaredTypeName = ReadSnapshotTypeName(valueSnapshot?["declaredType"] as JsonObject);
        return IsLayoutOptionsTypeName(runtimeTypeName) || IsLayoutOptionsTypeName(declaredTypeName);
    }

    /// <summary>
    /// Prefers the descriptor's "fullName" and passes "name" as the default when fullName is
    /// absent.
    /// </summary>
    private static string ReadSnapshotTypeName(JsonObject? typeSnapshot)
    {
        return RemoteToolJson.ReadString(typeSnapshot, "fullName", RemoteToolJson.ReadString(typeSnapshot, "name"));
    }

    /// <summary>
    /// Returns a member of snapshot["value"] only when that member is itself an object; otherwise
    /// it returns null.
    /// </summary>
    private static JsonNode? ReadObjectValueProperty(JsonObject? valueSnapshot, string propertyName)
    {
        return valueSnapshot?["value"] is JsonObject inner ? inner[propertyName] : null;
    }

    private static string? ReadObjectValueString(JsonObject? valueSnapshot, string propertyName, string alternatePropertyName)
    {
        if (valueSnapshot is null)
        {
            return null;
        }

        var node = ReadObjectValueProperty(valueSnapshot, propertyName)
                   ?? ReadObjectValueProperty(valueSnapshot, alternatePropertyName);
        // Only JSON strings qualify; a number or bool under the key yields null, not its text.
        return node is JsonValue value && value.TryGetValue(out string? stringValue)
            ? stringValue
            : null;
    }

    /// <summary>
    /// Accepts a real JSON bool, or a string that bool.TryParse reads ("True", "false", any case).
    /// Anything else gives null, so callers can chain fallbacks with ??.
    /// </summary>
    private static bool? ReadObjectValueBoolean(JsonObject? valueSnapshot, string propertyName, string alternatePropertyName)
    {
        var node = ReadObjectValueProperty(valueSnapshot, propertyName)
                   ?? ReadObjectValueProperty(valueSnapshot, alternatePropertyName);
        if (node is not JsonValue value)
        {
            return null;
        }

        if (value.TryGetValue(out bool boolValue))
        {
            return boolValue;
        }

        return value.TryGetValue(out string? stringValue) && bool.TryParse(stringValue, out boolValue)
            ? boolValue
            : null;
    }

    /// <summary>
    /// Entries under "properties" can be a bare value or a nested property snapshot; in the nested
    /// case the number is read from its "value".
    /// </summary>
    private static bool TryReadValueSnapshotPropertyDouble(JsonObject? valueSnapshot, string propertyName, string alternatePropertyName, out double value)
    {
        value = 0;
        if (valueSnapshot?["properties"] is not JsonObject properties)
        {
            return false;
        }

        // The first name wins; the alternate name is used only when the first is missing or JSON
        // null.
        var node = properties[propertyName] ?? properties[alternatePropertyName];
        if (node is JsonObject propertySnapshot)
        {
            node = propertySnapshot["value"];
        }

        return TryReadValueNodeDouble(node, out value);
    }

    /// <summary>
    /// A nested property snapshot is read from its string "value", or failing that from
    /// "stringValue". A nested snapshot with neither key yields null, because the final check needs
    /// a bare JSON value.
    /// </summary>
    private static string? ReadSnapshotPropertyString(JsonObject? valueSnapshot, string propertyName, string alternatePropertyName)
    {
        if (valueSnapshot?["properties"] is not JsonObject properties)
        {
            return null;
        }

        var node = properties[propertyName] ?? properties[alternatePropertyName];
        if (node is JsonObject propertySnapshot)
        {
            if (propertySnapshot["value"] is JsonValue snapshotValue && snapshotValue.TryGetValue(out string? propertyStringValue))
            {
                return propertyStringValue;
            }

            if (propertySnapshot["stringValue"] is not null)
            {
                return RemoteToolJson.ReadString(propertySnapshot, "stringValue");
            }
        }

        return node is JsonValue value && value.TryGetValue(out string? stringValue)
            ? stringValue
            : null;
    }

    /// <summary>
    /// Same lookup and unwrapping as TryReadValueSnapshotPropertyDouble, with the bool rules of
    /// ReadObjectValueBoolean.
    /// </summary>
    private static bool? ReadSnapshotPropertyBoolean(JsonObject? valueSnapshot, string propertyName, string alternatePropertyName)
    {
        if (valueSnapshot?["properties"] is not JsonObject properties)
        {
            return null;
        }

        var node = properties[propertyName] ?? properties[alternatePropertyName];
        if (node is JsonObject propertySnapshot)
        {
            node = propertySnapshot["value"];
        }

        if (node is not JsonValue value)
        {
            return null;
        }

        if (value.TryGetValue(out bool boolValue))
        {
            return boolValue;
        }

        return value.TryGetValue(out string? stringValue) && bool.TryParse(stringValue, out boolValue)
            ? boolValue
            : null;
    }

    /// <summary>
    /// Accepts numbers stored as double, long or decimal, and numeric strings parsed with the
    /// invariant culture, so "12.5" gives 12.5. Other nodes give false with value set to 0.
    /// </summary>
    private static bool TryReadValueNodeDouble(JsonNode? node, out double value)
    {
        value = 0;
        if (node is not JsonValue jsonValue)
        {
            return false;
        }

        if (jsonValue.TryGetValue(out value))
        {
            return true;
        }

        if (jsonValue.TryGetValue(out long longValue))
        {
            value = longValue;
            return true;
        }

        if (jsonValue.TryGetValue(out decimal decimalValue))
        {
            value = (double)decimalValue;
            return true;
        }

        return jsonValue.TryGetValue(out string? stringValue)
               && double.TryParse(stringValue, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    }

    /// <summary>
    /// Infers the JSON kind from free text: "null" in any case becomes null, " TRUE " becomes true,
    /// and "1e3" becomes 1000. Braced or bracketed text is parsed and re-serialized compactly;
    /// everything else becomes a JSON string.
    /// </summary>
    private static string EncodeLooseRawValueAsJson(string rawValue)
    {
        var trimmed = rawValue.Trim();
        if (string.Equals(trimmed, "null", StringComparison.OrdinalIgnoreCase))
        {
            return "null";
        }

        // Reached before the number check, so "true" and "false" are never read as anything else.
        if (bool.TryParse(trimmed, out var boolValue))
        {
            return boolValue ? "true" : "false";
        }

        if (TryReadRawNumber(trimmed, out var numericValue))
        {
            // Emitted with 17 significant digits, so "0.1" is written as 0.10000000000000001.
            return FormatJsonNumber(numericValue);
        }

        // Only text whose first and last characters are a matching bracket pair is tried as JSON;
        // "{oops}" fails to parse and falls back to a string.
        if ((trimmed.StartsWith('{') && trimmed.EndsWith('}'))
            || (trimmed.StartsWith('[') && trimmed.EndsWith(']')))
        {
            try
            {
                return JsonNode.Parse(trimmed)?.ToJsonString() ?? "null";
            }
            catch (JsonException)
            {
                // The fallback encodes the original untrimmed text, so surrounding whitespace the
                // user typed is kept inside the string.
                return EncodeJsonString(rawValue);
            }
        }

        return EncodeJsonString(rawValue);
    }

    /// <summary>
    /// JsonValue.Create handles quoting and escaping, e.g. a"b becomes "a\"b".
    /// </summary>
    private static string EncodeJsonString(string value)
    {
        return JsonValue.Create(value)?.ToJsonString() ?? "\"\"";
    }

    /// <summary>
    /// Invariant culture with NumberStyles.Float: a sign, a decimal point, an exponent and
    /// surrounding whitespace are allowed, but thousands separators are not, so "1,5" fails. NaN
    /// and infinities are rejected by the IsFinite check.
    /// </summary>
    private static bool TryReadRawNumber(string rawValue, out double value)
    {
        return double.TryParse(
            rawValue.Trim(),
            NumberStyles.Float,
            CultureInfo.InvariantCulture,
            out value) && double.IsFinite(value);
    }

    /// <summary>
    /// Display format with at most four decimals and no trailing zeros: 2.50 gives "2.5" and 3.0
    /// gives "3".
    /// </summary>
    private static string FormatRawNumber(double value)
    {
        return value.ToString("0.####", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// G17 keeps enough digits for the double to parse back to the same value.
    /// </summary>
    private static string FormatJsonNumber(double value)
    {
        return value.ToString("G17", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Converts a channel to two hex digits. Values up to 1 are read as fractions of full
    /// intensity, so a channel of exactly 1 becomes FF. Larger values are taken as 0–255, then
    /// clamped and rounded: 0.5 gives 80, 200 gives C8, and -3 gives 00.
    /// </summary>
    private static string FormatColorChannel(double value)
    {
        var normalized = value <= 1 ? value * 255d : value;
        var channel = (int)Math.Round(Math.Clamp(normalized, 0d, 255d));
        return channel.ToString("X2", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Used only as a validator: the parsed color is discarded, and any exception from the parse
    /// counts as invalid.
    /// </summary>
    private static bool TryCreateColorPreview(string rawValue)
    {
        try
        {
            _ = Microsoft.Maui.Graphics.Color.FromArgb(rawValue.Trim());
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The single entry point for building an editor for a property.
    /// </summary>
    public static VisualTreePropertyEditorViewModel Create(VisualTreeBindablePropertyViewModel? property)
    {
        // With no property, a generic text editor is returned that always sends its input as a
        // JSON string.
        if (property is null)
        {
            return CreateTextEditor("Value", string.Empty, isStringProperty: true);
        }

        // The first match wins, as the order of EditorDefinitions documents.
        foreach (var definition in EditorDefinitions)
        {
            if (definition.IsMatch(property))
            {
                return definition.Create(property);
            }
        }

        // Fallback for unrecognised types: the snapshot text is shown, or CreateDefaultRawValue's
        // seed when the snapshot yields null.
        var typeName = property.ValueTypeName ?? string.Empty;
        var editableValue = CreateEditableRawValue(property.ValueSnapshot, typeName) ?? CreateDefaultRawValue(property);
        // String-typed properties send what is typed as a JSON string; other types infer the JSON
        // kind. Typing 42 sends "42" for a String property but the number 42 for an Object
        // property.
        return CreateTextEditor("Value", editableValue, IsStringTypeName(typeName));
    }

    /// <summary>
    /// Builds a single multiline "value" field. Its commit callback never fails; it only chooses
    /// between strict string encoding and loose encoding.
    /// </summary>
    private static VisualTreePropertyEditorViewModel CreateTextEditor(
        string title,
        string rawValue,
        bool isStringProperty)
    {
        // The callback receives the editor, the property, and out parameters for the JSON text and
        // an error message, and returns whether the commit may proceed.
        return new VisualTreePropertyEditorViewModel(
            title,
            new[] { VisualTreeValueEditorFieldViewModel.Text("value", "Value", rawValue, "Raw value", isMultiline: true) },
            (editor, _, out valueJson, out error) =>
            {
                error = string.Empty;
                var rawValueText = editor.FindField("value")?.RawValue ?? string.Empty;
                valueJson = isStringProperty
                    ? EncodeJsonString(rawValueText)
                    : EncodeLooseRawValueAsJson(rawValueText);
                return true;
            });
    }

    /// <summary>
    /// The seed text is not checked here, so a non-numeric snapshot value is shown as it is and
    /// only rejected on commit.
    /// </summary>
    private static VisualTreePropertyEditorViewModel CreateNumberEditor(VisualTreeBindablePropertyViewModel property)
    {
        var rawValue = CreateEditableRawValue(property.ValueSnapshot, property.ValueTypeName) ?? "0";
        return new VisualTreePropertyEditorViewModel(
            "Value",
            new[] { VisualTreeValueEditorFieldViewModel.Number("value", "Value", rawValue, "0") },
            (editor, currentProperty, out valueJson, out error) =>
            {
                // The error message names the property, e.g. "Opacity requires a numeric value."
                if (!TryReadFieldNumber(editor, "value", currentProperty.Name, out var number, out error))
                {
                    valueJson = string.Empty;
                    return false;
                }

                valueJson = FormatJsonNumber(number);
                return true;
            });
    }

    /// <summary>
    /// The switch starts on only when the snapshot text, trimmed, is "true" in any case; anything
    /// else, including a missing value, starts off.
    /// </summary>
    private static VisualTreePropertyEditorViewModel CreateBooleanEditor(VisualTreeBindablePropertyViewModel property)
    {
        var value = string.Equals((CreateEditableRawValue(property.ValueSnapshot, property.ValueTypeName) ?? "false").Trim(), "true",
            StringComparison.OrdinalIgnoreCase);
        return new VisualTreePropertyEditorViewModel(
            "Value",
            new[] { VisualTreeValueEditorFieldViewModel.Boolean("value", "Value", value) },
            (editor, _, out valueJson, out error) =>
            {
                error = string.Empty;
                // A missing field commits false rather than failing.
                var boolValue = editor.FindField("value")?.BoolValue ?? false;
                valueJson = boolValue ? "true" : "false";
                return true;
            });
    }

    /// <summary>
    /// Shared by the color and brush definitions, which differ only in title. The commit always
    /// sends a JSON string of the hex text, never a color object.
    /// </summary>
    private static VisualTreePropertyEditorViewModel CreateColorEditor(
        VisualTreeBindablePropertyViewModel property,
        string title)
    {
        var rawValue = CreateEditableRawValue(property.ValueSnapshot, property.ValueTypeName) ?? "#000000";
        return new VisualTreePropertyEditorViewModel(
            title,
            new[] { VisualTreeValueEditorFieldViewModel.Color("value", "Color", rawValue) },
            (editor, currentProperty, out valueJson, out error) =>
            {
                var text = editor.FindField("value")?.RawValue.Trim() ?? string.Empty;
                // An empty field skips validation and commits "" as the value.
                if (!string.IsNullOrWhiteSpace(text))
                {
                    // Text is accepted only if Color.FromArgb can parse it, e.g. "#FA441F".
                    if (!TryCreateColorPreview(text))
                    {
                        valueJson = string.Empty;
                        error = currentProperty.Name + " requires a color such as #FA441F.";
                        return false;
                    }
                }

                error = string.Empty;
                valueJson = EncodeJsonString(text);
                return true;
            });
    }

    /// <summary>
    /// Each side is seeded individually from the snapshot and defaults to 0. The commit sends an
    /// object with camelCase keys, e.g. {"left":10,"top":0,"right":10,"bottom":0}.
    /// </summary>
    private static VisualTreePropertyEditorViewModel CreateThicknessEditor(VisualTreeBindablePropertyViewModel property)
    {
        var values = ReadDimensionValues(
            property.ValueSnapshot,
            ["left", "top", "right", "bottom"],
            ["Left", "Top", "Right", "Bottom"],
            [0, 0, 0, 0]);
        return CreateNumberObjectEditor(
            "Thickness",
            [
                new VisualTreeNumberFieldDefinition("left", "Left", values[0]),
                new VisualTreeNumberFieldDefinition("top", "Top", values[1]),
                new VisualTreeNumberFieldDefinition("right", "Right", values[2]),
                new VisualTreeNumberFieldDefinition("bottom", "Bottom", values[3])
            ]);
    }

    /// <summary>
    /// Same pattern as the thickness editor, with the four corners in topLeft, topRight,
    /// bottomLeft, bottomRight order.
    /// </summary>
    private static VisualTreePropertyEditorViewModel CreateCornerRadiusEditor(VisualTreeBindablePropertyViewModel property)
    {
        var values = ReadDimensionValues(
            property.ValueSnapshot,
            ["topLeft", "topRight", "bottomLeft", "bottomRight"],
            ["TopLeft", "TopRight", "BottomLeft", "BottomRight"],
            [0, 0, 0, 0]);
        return CreateNumberObjectEditor(
            "Corner radius",
            [
                new VisualTreeNumberFieldDefinition("topLeft", "Top left", values[0]),
                new VisualTreeNumberFieldDefinition("topRight", "Top right", values[1]),
                new VisualTreeNumberFieldDefinition("bottomLeft", "Bottom left", values[2]),
                new VisualTreeNumberFieldDefinition("bottomRight", "Bottom right", values[3])
            ]);
    }

    /// <summary>
    /// Alignment is taken from the structured snapshot when possible. Otherwise it is recovered
    /// from the flattened text ("Center, true" gives "Center"), and finally it defaults to "Fill".
    /// Expands follows the same chain and defaults to false.
    /// </summary>
    private static VisualTreePropertyEditorViewModel CreateLayoutOptionsEditor(VisualTreeBindablePropertyViewModel property)
    {
        var snapshot = property.ValueSnapshot as JsonObject;
        var selectedAlignment = ReadObjectValueString(snapshot, "alignment", "Alignment")
            ?? ReadSnapshotPropertyString(snapshot, "Alignment", "alignment")
            ?? ExtractLayoutOptionAlignment(CreateEditableRawValue(property.ValueSnapshot, property.ValueTypeName))
            ?? "Fill";
        var expands = ReadObjectValueBoolean(snapshot, "expands", "Expands")
            ?? ReadSnapshotPropertyBoolean(snapshot, "Expands", "expands")
            ?? false;
        return new VisualTreePropertyEditorViewModel(
            "Alignment",
            new[]
            {
                VisualTreeValueEditorFieldViewModel.Choice("alignment", "Alignment", LayoutAlignmentOptions, selectedAlignment),
                VisualTreeValueEditorFieldViewModel.Boolean("expands", "Expand", expands)
            },
            (editor, _, out valueJson, out error) =>
            {
                // The commit always succeeds and sends an object such as
                // {"alignment":"Center","expands":false}.
                var alignment = editor.FindField("alignment")?.SelectedOption ?? "Fill";
                var expandsValue = editor.FindField("expands")?.BoolValue ?? false;
                var node = new JsonObject
                {
                    ["alignment"] = alignment,
                    ["expands"] = expandsValue
                };

                error = string.Empty;
                valueJson = node.ToJsonString();
                return true;
            });
    }

    /// <summary>
    /// The options come from the same lookup that HasKnownEnumOptions used to select this editor.
    /// </summary>
    private static VisualTreePropertyEditorViewModel CreateKnownEnumEditor(VisualTreeBindablePropertyViewModel property)
    {
        var options = ResolveKnownEnumOptions(property.ValueTypeName) ?? [string.Empty];
        // The current value is preselected as its snapshot text, or the first option when there is
        // none.
        var selected = CreateEditableRawValue(property.ValueSnapshot, property.ValueTypeName) ?? options[0];
        return new VisualTreePropertyEditorViewModel(
            "Value",
            new[] { VisualTreeValueEditorFieldViewModel.Choice("value", "Value", options, selected) },
            (currentEditor, _, out valueJson, out error) =>
            {
                error = string.Empty;
                // The chosen option is sent as a JSON string, e.g. "TailTruncation".
                valueJson = EncodeJsonString(currentEditor.FindField("value")?.SelectedOption ?? options[0]);
                return true;
            });
    }

    /// <summary>
    /// Fixed keyboard list; the commit sends the chosen name as a JSON string and falls back to
    /// "Default".
    /// </summary>
    private static VisualTreePropertyEditorViewModel CreateKeyboardEditor(VisualTreeBindablePropertyViewModel property)
    {
        var value = CreateEditableRawValue(property.ValueSnapshot, property.ValueTypeName) ?? KeyboardOptions[0];
        return new VisualTreePropertyEditorViewModel(
            "Keyboard",
            new[] { VisualTreeValueEditorFieldViewModel.Choice("value", "Keyboard", KeyboardOptions, value) },
            (editor, _, out valueJson, out error) =>
            {
                error = string.Empty;
                valueJson = EncodeJsonString(editor.FindField("value")?.SelectedOption ?? KeyboardOptions[0]);
                return true;
            });
    }

    /// <summary>
    /// Free text with no validation; whatever is typed, even empty, is sent as a JSON string.
    /// </summary>
    private static VisualTreePropertyEditorViewModel CreateImageSourceEditor(VisualTreeBindablePropertyViewModel property)
    {
        var value = CreateEditableRawValue(property.ValueSnapshot, property.ValueTypeName) ?? string.Empty;
        return new VisualTreePropertyEditorViewModel(
            "Image source",
            new[] { VisualTreeValueEditorFieldViewModel.Text("value", "Source", value, "file.png or https://...") },
            (editor, _, out valueJson, out error) =>
            {
                error = string.Empty;
                valueJson = EncodeJsonString(editor.FindField("value")?.RawValue ?? string.Empty);
                return true;
            });
    }

    /// <summary>
    /// Seeds "*" when there is no value. Text such as "auto", "2*" or "48" is sent unvalidated as a
    /// JSON string.
    /// </summary>
    private static VisualTreePropertyEditorViewModel CreateGridLengthEditor(VisualTreeBindablePropertyViewModel property)
    {
        var value = CreateEditableRawValue(property.ValueSnapshot, property.ValueTypeName) ?? "*";
        return new VisualTreePropertyEditorViewModel(
            "Grid length",
            new[] { VisualTreeValueEditorFieldViewModel.Text("value", "Value", value, "auto, *, 2*, 48") },
            (editor, _, out valueJson, out error) =>
            {
                error = string.Empty;
                valueJson = EncodeJsonString(editor.FindField("value")?.RawValue ?? string.Empty);
                return true;
            });
    }

    /// <summary>
    /// Point, Size and Rect reuse the number-object editor, so each sends an object keyed by the
    /// lower-case field keys, e.g. {"x":3,"y":4}.
    /// </summary>
    private static VisualTreePropertyEditorViewModel CreatePointEditor(VisualTreeBindablePropertyViewModel property)
    {
        var values = ReadDimensionValues(
            property.ValueSnapshot,
            ["x", "y"],
            ["X", "Y"],
            [0, 0]);
        return CreateNumberObjectEditor(
            "Point",
            [
                new VisualTreeNumberFieldDefinition("x", "X", values[0]),
                new VisualTreeNumberFieldDefinition("y", "Y", values[1])
            ]);
    }

    private static VisualTreePropertyEditorViewModel CreateSizeEditor(VisualTreeBindablePropertyViewModel property)
    {
        var values = ReadDimensionValues(
            property.ValueSnapshot,
            ["width", "height"],
            ["Width", "Height"],
            [0, 0]);
        return CreateNumberObjectEditor(
            "Size",
            [
                new VisualTreeNumberFieldDefinition("width", "Width", values[0]),
                new VisualTreeNumberFieldDefinition("height", "Height", values[1])
            ]);
    }

    private static VisualTreePropertyEditorViewModel CreateRectEditor(VisualTreeBindablePropertyViewModel property)
    {
        var values = ReadDimensionValues(
            property.ValueSnapshot,
            ["x", "y", "width", "height"],
            ["X", "Y", "Width", "Height"],
            [0, 0, 0, 0]);
        return CreateNumberObjectEditor(
            "Rect",
            [
                new VisualTreeNumberFieldDefinition("x", "X", values[0]),
                new VisualTreeNumberFieldDefinition("y", "Y", values[1]),
                new VisualTreeNumberFieldDefinition("width", "Width", values[2]),
                new VisualTreeNumberFieldDefinition("height", "Height", values[3])
            ]);
    }

    /// <summary>
    /// Builds one number field per definition, seeded through FormatRawNumber and therefore shown
    /// with at most four decimals. Fields are committed in definition order, so the keys in the
    /// sent object follow that order.
    /// </summary>
    private static VisualTreePropertyEditorViewModel CreateNumberObjectEditor(
        string title,
        IReadOnlyList<VisualTreeNumberFieldDefinition> fieldDefinitions)
    {
        return new VisualTreePropertyEditorViewModel(
            title,
            fieldDefinitions.Select(field => VisualTreeValueEditorFieldViewModel.Number(field.Key, field.Label, FormatRawNumber(field.Value), "0")),
            (editor, currentProperty, out valueJson, out error) =>
            {
                var node = new JsonObject();
                foreach (var field in fieldDefinitions)
                {
                    // Stops at the first invalid field, with an error naming the property and the
                    // field label, e.g. "Margin Top requires a numeric value."; no partial object
                    // is sent.
                    if (!TryReadFieldNumber(editor, field.Key, currentProperty.Name + " " + field.Label, out var number, out error))
                    {
                        valueJson = string.Empty;
                        return false;
                    }

                    // Numbers are stored at full double precision, not in the four-decimal display
                    // form.
                    node[field.Key] = number;
                }

                error = string.Empty;
                valueJson = node.ToJsonString();
                return true;
            });
    }

    /// <summary>
    /// Unlike TryCreateDelimitedDimensionRawValue, a missing component keeps its own fallback
    /// instead of failing the whole read. jsonNames and propertyNames must be at least as long as
    /// fallbackValues, which sets the result length.
    /// </summary>
    private static double[] ReadDimensionValues(
        JsonNode? valueSnapshot,
        IReadOnlyList<string> jsonNames,
        IReadOnlyList<string> propertyNames,
        IReadOnlyList<double> fallbackValues)
    {
        // The fallback list is copied, so the caller's list is never changed.
        var values = fallbackValues.ToArray();
        // A snapshot that is not an object gives the fallbacks unchanged.
        if (valueSnapshot is not JsonObject valueObject)
        {
            return values;
        }

        for (var index = 0; index < values.Length; index++)
        {
            // The camelCase key under value is tried first, then the PascalCase and camelCase
            // names under properties.
            if (TryReadValueNodeDouble(ReadObjectValueProperty(valueObject, jsonNames[index]), out var objectValue)
                || TryReadValueSnapshotPropertyDouble(valueObject, propertyNames[index], jsonNames[index], out objectValue))
            {
                values[index] = objectValue;
            }
        }

        return values;
    }
}
