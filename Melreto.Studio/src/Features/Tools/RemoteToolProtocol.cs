/*
 * Turns a tool-protocol envelope into a success or failure result, and supplies lenient readers
 * for individual JSON fields. FromEnvelope treats the envelope payload as a JSON object and reads
 * the tool id and message from it through RemoteToolJson.ReadString. It then picks either the
 * "result" node or the whole payload and deep-clones what it keeps. Each RemoteToolJson reader
 * returns the caller's fallback when the node is not an object, the property is absent, or the
 * value does not convert.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Melreto.Tools;

namespace Melreto.Studio.Features.Tools;

internal sealed class RemoteToolInvocationResult
{
    /// <summary>
    /// Private, so instances come only from FromFailure and FromEnvelope.
    /// </summary>
    private RemoteToolInvocationResult(
        bool isSuccess,
        string message,
        string toolId,
        JsonObject? payload,
        JsonNode? result)
    {
        IsSuccess = isSuccess;
        Message = message;
        ToolId = toolId;
        Payload = payload;
        Result = result;
    }

    public bool IsSuccess
    {
        get;
    }

    public string Message
    {
        get;
    }

    public string ToolId
    {
        get;
    }

    public JsonObject? Payload
    {
        get;
    }

    public JsonNode? Result
    {
        get;
    }

    /// <summary>
    /// A failure carries no payload or result, and its tool id defaults to an empty string.
    /// </summary>
    public static RemoteToolInvocationResult FromFailure(string message, string toolId = "")
        => new(false, message, toolId, null, null);

    public static RemoteToolInvocationResult FromEnvelope(ToolProtocolEnvelope envelope, string requestedToolId)
    {
        ArgumentNullException.ThrowIfNull(envelope);

        // A payload that is not a JSON object becomes null, so the tool id falls back to
        // requestedToolId and the message falls back to the default text.
        JsonObject? payload = envelope.Payload as JsonObject;
        string toolId = RemoteToolJson.ReadString(payload, "toolId", requestedToolId);
        // Only the exact, case-sensitive type "tool.error" marks a failure; every other type,
        // including unknown ones, is treated as success.
        bool isError = string.Equals(envelope.Type, "tool.error", StringComparison.Ordinal);
        // Errors keep the whole payload, while successes prefer payload["result"] and use the
        // whole payload when "result" is absent or JSON null; DeepClone gives copies with no
        // parent, which leaves the kept payload untouched.
        JsonNode? resultNode = isError
            ? payload?.DeepClone()
            : payload?["result"]?.DeepClone() ?? payload?.DeepClone();
        // For example, a success for tool "grep" with no message field yields "Executed grep.".
        string message = RemoteToolJson.ReadString(
            payload,
            "message",
            isError ? "Tool execution failed." : $"Executed {toolId}.");

        return new RemoteToolInvocationResult(!isError, message, toolId, payload, resultNode);
    }
}

internal static class RemoteToolJson
{
    private static readonly JsonSerializerOptions PrettyJson = new()
    {
        WriteIndented = true
    };

    public static string SerializePretty(JsonNode node)
    {
        if (node is null)
            return string.Empty;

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
    /// Non-string values such as numbers and whitespace-only strings count as missing; other
    /// strings are trimmed, so "  abc " becomes "abc".
    /// </summary>
    public static string ReadString(JsonNode node, string propertyName, string fallback = "")
    {
        if (node is not JsonObject jsonObject ||
            jsonObject[propertyName] is not JsonValue value ||
            !value.TryGetValue<string>(out string stringValue) ||
            string.IsNullOrWhiteSpace(stringValue))
        {
            return fallback;
        }

        return stringValue.Trim();
    }

    public static bool ReadBoolean(JsonNode node, string propertyName, bool fallback = false)
    {
        if (node is not JsonObject jsonObject || jsonObject[propertyName] is not JsonValue value)
            return fallback;

        if (value.TryGetValue(out bool boolValue))
            return boolValue;

        // Also accepts boolean text such as "True" or "false" stored as a JSON string, since
        // bool.TryParse ignores case.
        return bool.TryParse(value.ToString(), out boolValue) ? boolValue : fallback;
    }

    public static long ReadLong(JsonNode node, string propertyName, long fallback = 0)
    {
        if (node is not JsonObject jsonObject || jsonObject[propertyName] is not JsonValue value)
            return fallback;

        if (value.TryGetValue(out long longValue))
            return longValue;

        // A string value such as "42" parses, while "4.5" fails both attempts and returns the
        // fallback.
        return long.TryParse(value.ToString(), out longValue) ? longValue : fallback;
    }

    public static int ReadInt(JsonNode node, string propertyName, int fallback = 0)
    {
        // Out-of-range values are clamped rather than wrapped: 5000000000 becomes int.MaxValue.
        long value = ReadLong(node, propertyName, fallback);
        if (value > int.MaxValue)
            return int.MaxValue;

        return value < int.MinValue ? int.MinValue : (int)value;
    }

    /// <summary>
    /// Scalars show their own text and containers show only their size, so a three-element array
    /// becomes "3 item(s)".
    /// </summary>
    public static string SummarizeNode(JsonNode node)
        => node switch
        {
            null => "null",
            JsonValue value => value.ToString(),
            JsonArray array => $"{array.Count} item(s)",
            JsonObject obj => $"{obj.Count} field(s)",
            _ => node.ToJsonString()
        };

    public static string CreateKeyValueSummary(JsonObject row)
    {
        StringBuilder builder = new();
        foreach ((string key, JsonNode value) in row)
        {
            // The separator goes only between pairs, and a row with no properties yields "(empty
            // row)".
            if (builder.Length > 0)
                builder.Append("  |  ");

            builder.Append(key);
            builder.Append(": ");
            builder.Append(SummarizeNode(value));
        }

        return builder.Length == 0 ? "(empty row)" : builder.ToString();
    }
}
