/*
 * Converts between annotation requests and the string dictionaries used as route arguments,
 * starting from the session id dictionary of SessionRouteArguments and adding keys for times,
 * annotation id and focus. Times are written as UTC round-trip text, so TryParseRequest reads back
 * the same instant. TryParseRequest loads the session, prefers an existing annotation found by id,
 * and otherwise builds a new annotation object from the start and end times.
 */
using System.Globalization;
using Melreto.Studio.Services;

namespace Melreto.Studio.Navigation;

/// <summary>
/// Arguments of the annotation editor route (a new annotation by time range, or an existing one by
/// id) and of the session route that selects an annotation afterwards.
/// </summary>
internal static class SessionAnnotationRouteParameters
{
    private const string AnnotationIdKey = "annotationId";
    private const string StartUtcKey = "startUtc";
    private const string EndUtcKey = "endUtc";
    private const string FocusAnnotationKey = "focusAnnotation";

    public static IReadOnlyDictionary<string, string> BuildCreateArguments(
        string sessionId,
        DateTimeOffset startUtc,
        DateTimeOffset? endUtc,
        bool focusAnnotationOnClose)
    {
        // The copy uses ordinal keys so lookups match exactly; Build throws on a blank session id
        // before any other key is added.
        var arguments = new Dictionary<string, string>(SessionRouteArguments.Build(sessionId), StringComparer.Ordinal)
        {
            [StartUtcKey] = startUtc.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture),
            [FocusAnnotationKey] = focusAnnotationOnClose ? "true" : "false"
        };
        // With no end the key is left out rather than written empty, so TryGetUtc later fails and
        // the annotation gets no end.
        if (endUtc is { } end)
        {
            arguments[EndUtcKey] = end.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);
        }

        return arguments;
    }

    public static IReadOnlyDictionary<string, string> BuildSelectionArguments(string sessionId, string? annotationId, bool focusAnnotation)
    {
        var arguments = new Dictionary<string, string>(SessionRouteArguments.Build(sessionId), StringComparer.Ordinal)
        {
            [FocusAnnotationKey] = focusAnnotation ? "true" : "false"
        };
        if (!string.IsNullOrWhiteSpace(annotationId))
        {
            arguments[AnnotationIdKey] = annotationId.Trim();
        }

        return arguments;
    }

    public static string? GetAnnotationId(IReadOnlyDictionary<string, string>? arguments)
        => arguments is not null && arguments.TryGetValue(AnnotationIdKey, out var value) && !string.IsNullOrWhiteSpace(value)
            ? value.Trim()
            : null;

    public static bool GetFocusAnnotation(IReadOnlyDictionary<string, string>? arguments)
        => arguments is not null
            && arguments.TryGetValue(FocusAnnotationKey, out var value)
            && bool.TryParse(value, out var focus)
            && focus;

    /// <summary>
    /// The session must exist. An annotation id names an annotation to edit; a start time (with an
    /// optional later end) describes a new one. Returns false when neither resolves.
    /// </summary>
    public static bool TryParseRequest(
        IReadOnlyDictionary<string, string>? arguments,
        ISessionDataSource sessionDataSource,
        out string sessionId,
        out SessionAnnotation? annotation,
        out bool focusAnnotationOnClose)
    {
        sessionId = SessionRouteArguments.GetSessionId(arguments) ?? string.Empty;
        annotation = null;
        // The focus flag is read before the session is checked, so it is set even when the method
        // returns false.
        focusAnnotationOnClose = GetFocusAnnotation(arguments);
        if (sessionId.Length == 0
            || !sessionDataSource.TryGetSession(sessionId, ensureLoaded: true, out var session)
            || session is null)
        {
            return false;
        }

        var annotationId = GetAnnotationId(arguments);
        // A null id matches only a tab whose id is also null; when no tab matches, the arguments
        // are treated as a request for a new annotation.
        annotation = session.AnnotationTabs.FirstOrDefault(tab => tab.AnnotationId == annotationId)?.Annotation;
        if (annotation is not null)
        {
            return true;
        }

        if (!TryGetUtc(arguments, StartUtcKey, out var startUtc))
        {
            return false;
        }

        // An end at or before the start is dropped, so start 10:00 with end 09:30 gives an
        // annotation with no end; an id that matched no tab is kept on the new annotation.
        annotation = new SessionAnnotation
        {
            AnnotationId = annotationId ?? string.Empty,
            StartUtc = startUtc,
            EndUtc = TryGetUtc(arguments, EndUtcKey, out var endUtc) && endUtc > startUtc ? endUtc : null
        };
        return true;
    }

    private static bool TryGetUtc(IReadOnlyDictionary<string, string>? arguments, string key, out DateTimeOffset value)
    {
        value = default;
        return arguments is not null
            && arguments.TryGetValue(key, out var text)
            && DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out value);
    }
}
