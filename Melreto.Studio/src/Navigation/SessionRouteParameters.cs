/*
 * Gives each session sheet its own pair of build and read methods, all delegating to
 * SessionRouteArguments, so every sheet route carries a single trimmed session id under one shared
 * key.
 */
namespace Melreto.Studio.Navigation;

/// <summary>
/// Arguments of the session sheets (archive breakdown, export, properties): the session id only.
/// </summary>
internal static class SessionArchiveBreakdownRouteParameters
{
    public static IReadOnlyDictionary<string, string> BuildArguments(string sessionId) => SessionRouteArguments.Build(sessionId);

    public static string? GetSessionId(IReadOnlyDictionary<string, string>? arguments) => SessionRouteArguments.GetSessionId(arguments);
}

/// <summary>
/// Export and properties use the same format as the breakdown sheet, so arguments built for one
/// sheet can be read by the others.
/// </summary>
internal static class SessionExportRouteParameters
{
    public static IReadOnlyDictionary<string, string> BuildArguments(string sessionId) => SessionRouteArguments.Build(sessionId);

    public static string? GetSessionId(IReadOnlyDictionary<string, string>? arguments) => SessionRouteArguments.GetSessionId(arguments);
}

internal static class SessionPropertiesRouteParameters
{
    public static IReadOnlyDictionary<string, string> BuildArguments(string sessionId) => SessionRouteArguments.Build(sessionId);

    public static string? GetSessionId(IReadOnlyDictionary<string, string>? arguments) => SessionRouteArguments.GetSessionId(arguments);
}

internal static class SessionRouteArguments
{
    public const string SessionIdKey = "sessionId";

    public static IReadOnlyDictionary<string, string> Build(string sessionId)
    {
        // Building with a null or blank id throws here, while reading a missing or blank id
        // returns null; both sides trim, so " abc " arrives as "abc".
        ArgumentException.ThrowIfNullOrWhiteSpace(sessionId);
        return new Dictionary<string, string>(StringComparer.Ordinal) { [SessionIdKey] = sessionId.Trim() };
    }

    /// <summary>
    /// Returns the trimmed id, or null when it is missing or blank.
    /// </summary>
    public static string? GetSessionId(IReadOnlyDictionary<string, string>? arguments)
        => arguments is not null && arguments.TryGetValue(SessionIdKey, out var value) && !string.IsNullOrWhiteSpace(value)
            ? value.Trim()
            : null;
}
