/*
 * Builds the confirmation titles, confirmation messages and progress text for deleting annotations
 * and sessions on the dashboard. Each method depends only on its argument, so there is no shared
 * state and no required call order. Sessions flagged as cloud replays get wording saying that only
 * data on this device is removed.
 */
using Melreto.Studio.ViewModels;

namespace Melreto.Studio.Pages.WorkspacePanels;

internal static class DashboardDeletionTextBuilder
{
    public static string BuildSelectedAnnotationConfirmationMessage(IReadOnlyList<SessionAnnotation> annotations)
    {
        // A single annotation is named inline. Any other count, including zero, takes the list
        // form below, so an empty list yields "Delete 0 selected annotations" with no bullets.
        if (annotations.Count == 1)
        {
            return $"Delete annotation '{annotations[0].Label}' from the session timeline?";
        }

        // Lists at most four labels. For example, seven annotations give four bullets, and
        // remainingCount is 7 - 4 = 3, which adds a "• 3 more" line.
        var lines = annotations
            .Take(4)
            .Select(annotation => $"• {annotation.Label}")
            .ToArray();
        var remainingCount = annotations.Count - lines.Length;
        var remainder = remainingCount > 0
            ? $"{Environment.NewLine}• {remainingCount} more"
            : string.Empty;

        return $"Delete {annotations.Count} selected annotations from the session timeline?{Environment.NewLine}{Environment.NewLine}" +
            $"{string.Join(Environment.NewLine, lines)}{remainder}";
    }

    public static string BuildSessionConfirmationTitle(SessionViewModel session)
    {
        return session.IsCloudReplay ? "Delete Local Copy" : "Delete Session";
    }

    public static string BuildSessionConfirmationMessage(SessionViewModel session)
    {
        return session.IsCloudReplay
            ? $"Delete the local replay copy of cloud session '{session.SessionId}' for '{session.AppDisplayName}'? " +
              "The cloud session remains available to the team. Saved local logs, metrics, and analyses for this replay copy will be removed."
            : $"Delete session '{session.SessionId}' for '{session.AppDisplayName}'? Saved logs, metrics, and analyses for this session will be removed.";
    }

    public static string BuildSelectedSessionsConfirmationMessage(IReadOnlyList<SessionViewModel> sessions)
    {
        // A single cloud replay anywhere in the selection switches the whole message to the
        // device-only wording.
        return sessions.Count(session => session.IsCloudReplay) == 0
            ? $"Delete {sessions.Count} selected sessions? Saved logs, metrics, and analyses for those sessions will be removed."
            : $"Delete {sessions.Count} selected local sessions and replay copies? This only removes data from this device. " +
              "Cloud sessions remain available to the team. Saved local logs, metrics, and analyses for those sessions will be removed.";
    }

    public static string BuildProgressMessage(DashboardBulkDeleteProgress progress)
    {
        // A total of zero or less is treated as not yet counted, so no numbers are shown.
        if (progress.TotalCount <= 0)
        {
            return "Preparing the selected sessions for deletion.";
        }

        if (string.IsNullOrWhiteSpace(progress.CurrentSessionId))
        {
            return $"Deleting {progress.CompletedCount} of {progress.TotalCount} selected sessions.";
        }

        // When a session id is present, it goes on a second line under the counts.
        return $"Deleting {progress.CompletedCount} of {progress.TotalCount} selected sessions.\n" +
            $"Current session: {progress.CurrentSessionId}";
    }
}
