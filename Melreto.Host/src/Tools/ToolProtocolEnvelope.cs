using System.Text.Json.Nodes;

namespace Melreto.Tools;

/// <summary>
/// One message of the link between the host runtime and an app's agent: a type such as
/// "tool.call", "tool.result", "tool.error" or "tool.catalog", and a JSON payload. On the wire each
/// envelope is one line of JSON, <c>{"type": ..., "payload": {...}}</c>.
/// </summary>
public sealed record ToolProtocolEnvelope(string Type, JsonNode? Payload)
{
    public string ToJsonLine() => new JsonObject { ["type"] = Type, ["payload"] = Payload?.DeepClone() }.ToJsonString();

    /// <summary>Returns null for a line that is not an envelope with a type.</summary>
    public static ToolProtocolEnvelope? TryParse(string line)
    {
        try
        {
            return JsonNode.Parse(line) is JsonObject envelope
                && envelope["type"] is JsonValue type
                && type.TryGetValue<string>(out var typeName)
                    ? new ToolProtocolEnvelope(typeName, envelope["payload"]?.DeepClone())
                    : null;
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
    }
}
