/*
 * Turns a loosely shaped JSON tool result into a performance timeline view model, alongside small
 * records for pairing-duration options and QR pairing payload results. Parse first locates the
 * performance object, then reads spans and unresolved items through tolerant helpers that accept
 * camelCase or snake_case keys, skip malformed entries and fall back to defaults. Accepted spans
 * are sorted, scaled against the longest duration, and combined with a summary and a validation
 * line. The parser keeps no state between calls.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Melreto.Infrastructure;

namespace Melreto.Studio.ViewModels;

/// <summary>Option displayed for the pairing duration choice.</summary>
/// <param name="Label">User-facing option label.</param>
/// <param name="InputValue">Normalized picker value for the option.</param>
internal sealed record PairingDurationOptionViewModel(string Label, string InputValue);

/// <summary>Immutable QR payload source state computed from the current main-page form.</summary>
internal sealed record QrPairingPayload(
    string ConfigId,
    string JsonPayload,
    string CompactPayload,
    IReadOnlyList<string> HostAddresses,
    string HostName,
    string WifiName);

/// <summary>Result of attempting to create a QR pairing payload from user-entered text.</summary>
internal readonly record struct QrPayloadCreationResult(bool IsSuccess, string Message, QrPairingPayload? Payload)
{
    /// <summary>
    /// Success always carries a payload and Failure always carries null, so callers check IsSuccess
    /// before reading Payload.
    /// </summary>
    public static QrPayloadCreationResult Success(string message, QrPairingPayload payload) => new(true, message, payload);

    public static QrPayloadCreationResult Failure(string message) => new(false, message, null);
}

/// <summary>
/// Parses normalized performance extraction result JSON into UI-ready timeline views.
/// The parser is defensive because Host/extension payloads can evolve independently.
/// </summary>
internal static class PerformanceExtractionResultParser
{
    /// <summary>Creates a performance extraction view model from an arbitrary tool-result JSON node.</summary>
    public static PerformanceExtractionResultViewModel Parse(JsonNode resultJson)
    {
        // When no performance object can be located, the shared Empty model is returned instead of
        // throwing.
        JsonObject? root = ResolvePerformanceRoot(resultJson);
        if (root is null)
        {
            return PerformanceExtractionResultViewModel.Empty;
        }

        IReadOnlyList<JsonNode> spanNodes = ReadArray(root, "spans");
        // Entries that fail to read are dropped. Spans without a start time sort last because a
        // missing StartUtc maps to MaxValue; ties break by lane display, then label, in
        // current-culture order.
        PerformanceExtractionSpanViewModel[] spans = spanNodes
            .Select(ReadSpan)
            .Where(static span => span is not null)
            .Select(static span => span!)
            .OrderBy(static span => span.StartUtc ?? DateTimeOffset.MaxValue)
            .ThenBy(static span => span.LaneDisplay, StringComparer.CurrentCulture)
            .ThenBy(static span => span.Label, StringComparer.CurrentCulture)
            .ToArray();

        double maxDurationMs = spans.Length == 0 ? 0d : spans.Max(static span => span.DurationMs);
        // Bars are scaled against the longest span with a 0.06 floor so very short spans stay
        // visible; e.g. durations 5 ms and 200 ms give 0.025, clamped to 0.06, and 1.0. When there
        // are no spans or the longest duration is zero or negative, RelativeProgress keeps its
        // default.
        if (maxDurationMs > 0d)
        {
            spans = spans
                .Select(span => span with
                {
                    RelativeProgress = Math.Clamp(span.DurationMs / maxDurationMs, 0.06d, 1d),
                })
                .ToArray();
        }

        PerformanceExtractionUnresolvedViewModel[] unresolved = ReadArray(root, "unresolved")
            .Select(ReadUnresolved)
            .Where(static item => item is not null)
            .Select(static item => item!)
            .ToArray();

        // Either key spelling is accepted; a missing or blank summary becomes empty.
        string summary = ReadString(root, "summaryMarkdown", "summary_markdown") ?? string.Empty;
        // The count passed is of spans that survived filtering, not the length of the raw array.
        string validation = BuildValidationSummary(root, spans.Length);
        return new PerformanceExtractionResultViewModel(spans, unresolved, summary, validation);
    }

    private static JsonObject? ResolvePerformanceRoot(JsonNode resultJson)
    {
        if (resultJson is not JsonObject root)
        {
            return null;
        }

        // A root tagged with this exact schema string (ordinal match) is used directly; otherwise
        // a nested "performance" object is used, and anything else yields null.
        if (string.Equals(ReadString(root, "schema"), "melreto.performance-extraction.v1", StringComparison.Ordinal))
        {
            return root;
        }

        return root.TryGetPropertyValue("performance", out JsonNode? performance)
            && performance is JsonObject performanceObject
                ? performanceObject
                : null;
    }

    private static PerformanceExtractionSpanViewModel? ReadSpan(JsonNode node)
    {
        if (node is not JsonObject span)
        {
            return null;
        }

        // A span needs a non-blank label; the label also stands in as SpanId when none is given.
        string? label = ReadString(span, "label");
        if (string.IsNullOrWhiteSpace(label))
        {
            return null;
        }

        double durationMs = ReadDouble(span, "durationMs", "duration_ms") ?? 0d;
        // Missing fields fall back to defaults: category "custom", blank lane, derivation and
        // parent, duration 0, and confidence 0.5, with any confidence clamped into [0, 1]. Times
        // and offsets stay null when absent or unparseable.
        return new PerformanceExtractionSpanViewModel(
            SpanId: ReadString(span, "spanId", "span_id") ?? label,
            Label: label,
            Category: ReadString(span, "category") ?? "custom",
            Lane: ReadString(span, "lane") ?? string.Empty,
            StartUtc: ReadDateTimeOffset(span, "startUtc", "start_utc"),
            EndUtc: ReadDateTimeOffset(span, "endUtc", "end_utc"),
            StartOffsetMs: ReadDouble(span, "startOffsetMs", "start_offset_ms"),
            EndOffsetMs: ReadDouble(span, "endOffsetMs", "end_offset_ms"),
            DurationMs: durationMs,
            Confidence: Math.Clamp(ReadDouble(span, "confidence") ?? 0.5d, 0d, 1d),
            Derivation: ReadString(span, "derivation") ?? string.Empty,
            ParentSpanId: ReadString(span, "parentSpanId", "parent_span_id") ?? string.Empty,
            Evidence: ReadStringArray(span, "evidence"));
    }

    private static PerformanceExtractionUnresolvedViewModel? ReadUnresolved(JsonNode node)
    {
        if (node is not JsonObject item)
        {
            return null;
        }

        string? label = ReadString(item, "label");
        string? reason = ReadString(item, "reason");
        // An item is kept if either label or reason is present; the missing one gets generic
        // placeholder text.
        if (string.IsNullOrWhiteSpace(label) && string.IsNullOrWhiteSpace(reason))
        {
            return null;
        }

        return new PerformanceExtractionUnresolvedViewModel(
            Label: string.IsNullOrWhiteSpace(label) ? "Unresolved candidate" : label,
            Reason: string.IsNullOrWhiteSpace(reason) ? "Insufficient evidence to create a timed span." : reason,
            Evidence: ReadStringArray(item, "evidence"));
    }

    /// <summary>
    /// E.g. 3 accepted spans, rawSpanCount 5 and no evidence count give "3 span(s) / 5 proposed".
    /// N0 applies current-culture grouping and rounds fractional counts.
    /// </summary>
    private static string BuildValidationSummary(JsonObject root, int acceptedSpanCount)
    {
        double? rawSpanCount = ReadDouble(root, "rawSpanCount", "raw_span_count");
        double? evidenceCount = ReadDouble(root, "evidenceCount", "evidence_count");

        List<string> parts = [$"{acceptedSpanCount:N0} span(s)"];
        if (rawSpanCount is not null)
        {
            parts.Add($"{rawSpanCount.Value:N0} proposed");
        }

        if (evidenceCount is not null)
        {
            parts.Add($"{evidenceCount.Value:N0} evidence logs");
        }

        return string.Join(" / ", parts);
    }

    private static IReadOnlyList<JsonNode> ReadArray(JsonObject root, string propertyName)
    {
        // Copies the array's nodes into a list; a missing or non-array property yields an empty
        // list.
        return root.TryGetPropertyValue(propertyName, out JsonNode? node) && node is JsonArray array
            ? array.ToArray()
            : [];
    }

    /// <summary>
    /// Tries the keys in order and returns the first one holding a non-blank string, trimmed;
    /// otherwise null.
    /// </summary>
    private static string? ReadString(JsonObject root, params string[] propertyNames)
    {
        foreach (string propertyName in propertyNames)
        {
            if (root.TryGetPropertyValue(propertyName, out JsonNode? node)
                && node is JsonValue value
                && value.TryGetValue(out string? text)
                && !string.IsNullOrWhiteSpace(text))
            {
                return text.Trim();
            }
        }

        return null;
    }

    private static double? ReadDouble(JsonObject root, params string[] propertyNames)
    {
        foreach (string propertyName in propertyNames)
        {
            // Tries double first; a non-finite double falls through to the int and long attempts,
            // and a key with no usable numeric value moves on to the next key name.
            if (root.TryGetPropertyValue(propertyName, out JsonNode? node)
                && node is JsonValue value)
            {
                if (value.TryGetValue(out double d) && double.IsFinite(d))
                {
                    return d;
                }

                if (value.TryGetValue(out int i))
                {
                    return i;
                }

                if (value.TryGetValue(out long l))
                {
                    return l;
                }
            }
        }

        return null;
    }

    private static DateTimeOffset? ReadDateTimeOffset(JsonObject root, params string[] propertyNames)
    {
        // A null string from ReadString makes TryParse fail, which yields null. Text without a
        // zone is taken as UTC, and the result is converted to UTC.
        return DateTimeOffset.TryParse(
            ReadString(root, propertyNames),
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal,
            out DateTimeOffset value)
            ? value
            : null;
    }

    private static IReadOnlyList<string> ReadStringArray(JsonObject root, string propertyName)
    {
        if (!root.TryGetPropertyValue(propertyName, out JsonNode? node) || node is not JsonArray array)
        {
            return [];
        }

        // Non-string items become empty and are dropped along with blanks. Duplicates are compared
        // after trimming, using ordinal comparison, and the first occurrence is kept.
        return array
            .Select(static item => item is JsonValue value && value.TryGetValue(out string? text)
                ? text?.Trim() ?? string.Empty
                : string.Empty)
            .Where(static text => !string.IsNullOrWhiteSpace(text))
            .Distinct(StringComparer.Ordinal)
            .ToArray();
    }
}
