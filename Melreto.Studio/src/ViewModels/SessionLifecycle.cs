/*
 * Extracts app foreground and background transitions from session logs: Build runs TryParse over
 * each entry, keeps the matches and returns them sorted by timestamp.
 */
namespace Melreto.Studio.ViewModels;

internal readonly record struct SessionLifecycleTransition(
    DateTimeOffset TimestampUtc,
    AppLifecycleState State);

internal static class SessionLifecycleTransitionParser
{
    public static IReadOnlyList<SessionLifecycleTransition> Build(IReadOnlyList<global::LogEntry> logs)
    {
        if (logs.Count == 0)
        {
            return Array.Empty<SessionLifecycleTransition>();
        }

        // OrderBy is a stable sort, so transitions with equal timestamps keep their log order.
        return logs
            .Select(TryParse)
            .Where(transition => transition.HasValue)
            .Select(transition => transition!.Value)
            .OrderBy(transition => transition.TimestampUtc)
            .ToArray();
    }

    public static SessionLifecycleTransition? TryParse(global::LogEntry log)
    {
        // Only entries tagged LIFECYCLE, compared case-insensitively, are considered.
        if (!string.Equals(log.Tag, "LIFECYCLE", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // The state comes from a substring match on the message, with foreground checked first, so
        // a message containing both phrases counts as Foreground.
        if (log.Message.Contains("App moved to foreground", StringComparison.OrdinalIgnoreCase))
        {
            return new SessionLifecycleTransition(log.TimestampUtc, AppLifecycleState.Foreground);
        }

        if (log.Message.Contains("App moved to background", StringComparison.OrdinalIgnoreCase))
        {
            return new SessionLifecycleTransition(log.TimestampUtc, AppLifecycleState.Background);
        }

        return null;
    }
}
