/*
 * An outcome type for shared-session update operations, plus the helper that normalizes failure
 * messages for this and the other result records.
 */
namespace Melreto.Studio.Services;

internal readonly record struct SharedSessionOperationResult(
    bool IsSuccess,
    string Message,
    SharedSessionSummary? Summary)
{
    /// <summary>
    /// Success maps a null message to empty but does not trim it, unlike Failure.
    /// </summary>
    public static SharedSessionOperationResult Success(string message, SharedSessionSummary? summary = null)
        => new(true, message ?? string.Empty, summary);

    public static SharedSessionOperationResult Failure(string message)
        => new(false, SharedSessionResultMessages.Normalize(message, "Unable to update shared session."), null);
}

internal static class SharedSessionResultMessages
{
    public const string StreamingSessionShareBlocked = "Streaming sessions cannot be shared to the cloud. Wait for the session to finish streaming before sharing it.";

    /// <summary>
    /// Null, empty or whitespace-only input returns the fallback; any other input is trimmed.
    /// </summary>
    public static string Normalize(string? message, string fallback)
        => string.IsNullOrWhiteSpace(message) ? fallback : message.Trim();
}
