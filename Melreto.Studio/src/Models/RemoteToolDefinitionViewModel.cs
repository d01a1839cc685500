/*
 * Carries one cached tool definition as plain immutable data. Every value is required and
 * init-only, with no change notification, and RawDefinitionJson keeps the full definition text
 * beside the extracted fields.
 */
namespace Melreto.Studio.Models;

/// <summary>
/// Represents one remote MCP tool definition cached in the Studio session.
/// </summary>
internal sealed class RemoteToolDefinitionViewModel
{
    public required string ToolId { get; init; }

    public required string Name { get; init; }

    public required string Description { get; init; }

    public required string Category { get; init; }

    public required string Scope { get; init; }

    public required string Keywords { get; init; }

    public required string ArgumentsSchemaJson { get; init; }

    public required string ResultSchemaJson { get; init; }

    public required string RawDefinitionJson { get; init; }

    /// <summary>
    /// Computed on each read, like HasKeywords below, since neither value is stored.
    /// </summary>
    public string ScopeSummary => $"{Category} · {Scope}";

    public bool HasKeywords => !string.IsNullOrWhiteSpace(Keywords);
}
