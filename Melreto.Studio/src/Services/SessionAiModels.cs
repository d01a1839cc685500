/*
 * Describes hosted AI analysis as the backend exchanges it: JSON-mapped capability and
 * extraction-run shapes, the request that creates a run, and result records that pair a success
 * flag with a message and payload. Kinds are compared and displayed through
 * SessionAiExtractionKind.Normalize. Providers are matched trimmed and case-insensitively. Failure
 * results pass a fallback text to SharedSessionResultMessages.Normalize.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Melreto.Studio.Services;

/// <summary>
/// What the organisation's hosted AI analysis allows, as the backend reports it.
/// </summary>
internal sealed class SessionAiCapabilities
{
    [JsonPropertyName("kinds")]
    public IReadOnlyList<string> Kinds { get; init; } = [];

    [JsonPropertyName("providers")]
    public IReadOnlyList<string> Providers { get; init; } = [];

    [JsonPropertyName("thorough_analysis_enabled")]
    public bool ThoroughAnalysisEnabled { get; init; }

    /// <summary>
    /// Zero when the backend omits the field.
    /// </summary>
    [JsonPropertyName("max_session_duration_seconds")]
    public int MaxSessionDurationSeconds { get; init; }

    /// <summary>
    /// Both sides are normalized. A listed "Mermaid " therefore enables "mermaid", and a blank
    /// entry enables both a blank kind and "analysis".
    /// </summary>
    public bool IsKindEnabled(string? kind) =>
        Kinds.Any(candidate => SessionAiExtractionKind.Normalize(candidate) == SessionAiExtractionKind.Normalize(kind));

    /// <summary>
    /// Matches trimmed and case-insensitively. A null provider also matches a null entry.
    /// </summary>
    public bool IsProviderConfigured(string? provider) =>
        Providers.Any(candidate => string.Equals(candidate?.Trim(), provider?.Trim(), StringComparison.OrdinalIgnoreCase));
}

internal static class SessionAiExtractionKind
{
    /// <summary>
    /// Trimmed and lower-cased; blank means "analysis".
    /// </summary>
    public static string Normalize(string? kind) =>
        string.IsNullOrWhiteSpace(kind) ? "analysis" : kind.Trim().ToLowerInvariant();

    /// <summary>
    /// Unknown kinds are title-cased after lower-casing, so "CUSTOM report" becomes "Custom
    /// Report".
    /// </summary>
    public static string ToDisplayName(string? kind) => Normalize(kind) switch
    {
        "analysis" => "Summary",
        "mermaid" => "Flow chart",
        "performance" => "Performance waterfall",
        var other => CultureInfo.InvariantCulture.TextInfo.ToTitleCase(other),
    };
}

internal static class SessionAiProvider
{
    /// <summary>
    /// Any provider other than "openai", including null, gets an empty default model.
    /// </summary>
    public static string DefaultModel(string? provider) =>
        string.Equals(provider?.Trim(), "openai", StringComparison.OrdinalIgnoreCase) ? "gpt-4.1" : string.Empty;

    /// <summary>
    /// A null provider gives an empty string. Other providers show their trimmed value unchanged.
    /// </summary>
    public static string ToDisplayName(string? provider) =>
        string.Equals(provider?.Trim(), "openai", StringComparison.OrdinalIgnoreCase) ? "OpenAI" : provider?.Trim() ?? string.Empty;
}

/// <summary>
/// A hosted AI extraction run and its result, as stored by the backend.
/// </summary>
internal sealed class SessionAiExtractionSummary
{
    [JsonPropertyName("id")]
    public Guid Id { get; init; }

    [JsonPropertyName("session_id")]
    public Guid SessionId { get; init; }

    /// <summary>
    /// Defaults to "analysis" when the payload lacks the field.
    /// </summary>
    [JsonPropertyName("kind")]
    public string Kind { get; init; } = "analysis";

    [JsonPropertyName("mode")]
    public string Mode { get; init; } = string.Empty;

    [JsonPropertyName("provider")]
    public string Provider { get; init; } = string.Empty;

    [JsonPropertyName("model")]
    public string Model { get; init; } = string.Empty;

    /// <summary>queued, completed or failed.</summary>
    [JsonPropertyName("status")]
    public string Status { get; init; } = string.Empty;

    [JsonPropertyName("source_parts")]
    public IReadOnlyList<string> SourceParts { get; init; } = [];

    [JsonPropertyName("prompt_instructions")]
    public string? PromptInstructions { get; init; }

    [JsonPropertyName("result_markdown")]
    public string? ResultMarkdown { get; init; }

    /// <summary>
    /// Kept as an untyped JSON tree instead of being mapped to a type.
    /// </summary>
    [JsonPropertyName("result")]
    public JsonNode? Result { get; init; }

    [JsonPropertyName("error_message")]
    public string? ErrorMessage { get; init; }

    [JsonPropertyName("created_at")]
    public DateTimeOffset CreatedAt { get; init; }

    [JsonPropertyName("completed_at")]
    public DateTimeOffset? CompletedAt { get; init; }

    [JsonPropertyName("archived_at")]
    public DateTimeOffset? ArchivedAt { get; init; }
}

/// <summary>
/// Its fields become the body of the run insert. The service normalizes Kind and adds the team id
/// taken from the stored session row.
/// </summary>
internal sealed record CreateSessionAiExtractionRequest(
    Guid SessionId,
    string Kind,
    string Mode,
    string Provider,
    string Model,
    IReadOnlyList<string> SourceParts,
    string? PromptInstructions = null);

internal readonly record struct SessionAiOperationResult(bool IsSuccess, string Message)
{
    /// <summary>
    /// A null message becomes empty.
    /// </summary>
    public static SessionAiOperationResult Success(string message) => new(true, message ?? string.Empty);

    public static SessionAiOperationResult Failure(string message)
        => new(false, SharedSessionResultMessages.Normalize(message, "The cloud operation failed."));
}

internal readonly record struct SessionAiReadStateLoadResult(
    bool IsSuccess,
    string Message,
    SessionAiCapabilities? Capabilities,
    IReadOnlyList<SessionAiExtractionSummary> Extractions)
{
    public static SessionAiReadStateLoadResult Success(SessionAiCapabilities capabilities, IReadOnlyList<SessionAiExtractionSummary> extractions)
        => new(true, string.Empty, capabilities, extractions);

    /// <summary>
    /// Failures carry an empty extraction list, not null.
    /// </summary>
    public static SessionAiReadStateLoadResult Failure(string message)
        => new(false, SharedSessionResultMessages.Normalize(message, "Unable to load hosted AI analysis."), null, []);
}

internal readonly record struct SessionAiExtractionCreateResult(
    bool IsSuccess,
    string Message,
    SessionAiExtractionSummary? Extraction)
{
    /// <summary>
    /// Holds the run row the insert returned.
    /// </summary>
    public static SessionAiExtractionCreateResult Success(SessionAiExtractionSummary extraction) => new(true, string.Empty, extraction);

    public static SessionAiExtractionCreateResult Failure(string message)
        => new(false, SharedSessionResultMessages.Normalize(message, "Unable to start hosted AI analysis."), null);
}
