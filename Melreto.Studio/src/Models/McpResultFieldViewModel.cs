namespace Melreto.Studio.Models;

/// <summary>
/// Represents one flattened field summary for a remote MCP tool result.
/// </summary>
internal sealed class McpResultFieldViewModel
{
    public required string Key { get; init; }

    public required string Value { get; init; }
}
