/*
 * Turns local-session commands into calls on the session data source, mostly passing the session
 * id along with the data from the view model. Results come back as OperationResult or
 * SessionExtractionResult for the view to report. Bulk deletion and export are the only steps with
 * more logic: bulk deletion cancels any content load, deletes inside a deferred-refresh scope and
 * gathers failures, while export asks the picker service for a target and maps its outcomes to
 * results.
 */
using Melreto.Host;
using Melreto.Infrastructure;
using Melreto.Studio.Services;

namespace Melreto.Studio.ViewModels;

/// <summary>
/// Operations on local sessions, all through the session data source.
/// </summary>
internal sealed partial class DashboardViewModel
{
    /// <summary>
    /// This single delete runs synchronously on the calling thread; the bulk path below wraps the
    /// same call in Task.Run.
    /// </summary>
    public OperationResult DeleteSession(SessionViewModel session)
    {
        ArgumentNullException.ThrowIfNull(session);
        return sessionDataSource.DeleteSession(session.SessionId);
    }

    /// <summary>
    /// Deletes every selected session one after the other, reporting before each and after the
    /// last. The list refreshes once at the end. One failure does not stop the others.
    /// </summary>
    public async Task<OperationResult> DeleteSelectedSessionsAsync(IProgress<DashboardBulkDeleteProgress>? progress)
    {
        // Sessions come back in list order, so progress and deletion follow the order shown to the
        // user.
        var sessions = GetSelectedSessions();
        if (sessions.Count == 0)
        {
            return OperationResult.Failure("Select the sessions to delete.");
        }

        // A content load still running for a selected session must not bring it back after deletion.
        contentLoadCancellation?.Cancel();
        var failures = new List<string>();
        // The scope is disposed asynchronously after the loop and the final progress report. This
        // holds back the collection refresh until then.
        await using (sessionDataSource.BeginDeferredCollectionRefreshScope())
        {
            for (var index = 0; index < sessions.Count; index++)
            {
                var sessionId = sessions[index].SessionId;
                // Progress indexes are zero-based and report the session about to go. For 3
                // sessions the reports are (0,3,id1), (1,3,id2), (2,3,id3), then (3,3,null).
                progress?.Report(new DashboardBulkDeleteProgress(index, sessions.Count, sessionId));
                // Each synchronous delete runs on the thread pool so the caller's thread stays
                // responsive between deletes.
                var result = await Task.Run(() => sessionDataSource.DeleteSession(sessionId));
                if (!result.IsSuccess)
                {
                    failures.Add(result.Message);
                }
            }

            progress?.Report(new DashboardBulkDeleteProgress(sessions.Count, sessions.Count, null));
        }

        log.Info($"dashboard_bulk_delete_completed count={sessions.Count} failureCount={failures.Count}");
        // Only the first failure message is shown. For example, 5 selected with 2 failing gives
        // "Deleted 3 of 5 sessions." followed by that message.
        return failures.Count == 0
            ? OperationResult.Success($"Deleted {FormatCount(sessions.Count, "session")}.")
            : OperationResult.Failure($"Deleted {sessions.Count - failures.Count} of {FormatCount(sessions.Count, "session")}. {failures[0]}");
    }

    /// <summary>
    /// Saves the session's edited name, tags and notes.
    /// </summary>
    public OperationResult SaveSessionMetadata(SessionViewModel session)
    {
        ArgumentNullException.ThrowIfNull(session);
        // The pinned flag is saved together with the draft tags, notes and name.
        return sessionDataSource.UpdateSessionMetadata(
            session.SessionId,
            session.IsPinned,
            session.GetDraftTags(),
            session.GetDraftNotes(),
            session.GetDraftName());
    }

    public OperationResult UpsertSessionAnnotation(SessionViewModel session, SessionAnnotation annotation)
    {
        ArgumentNullException.ThrowIfNull(session);
        return sessionDataSource.UpsertSessionAnnotation(session.SessionId, annotation);
    }

    public OperationResult DeleteSessionAnnotation(SessionViewModel session, string annotationId)
        => sessionDataSource.DeleteSessionAnnotation(session.SessionId, annotationId);

    public SessionExtractionResult ExtractSessionAnnotationBounds(SessionViewModel session, string annotationId)
        => sessionDataSource.ExtractSessionAnnotationBounds(session.SessionId, annotationId);

    public SessionExtractionResult ExtractSessionTimelineRange(
        SessionViewModel session,
        DateTimeOffset startUtc,
        DateTimeOffset endUtc,
        string? name)
    {
        ArgumentNullException.ThrowIfNull(session);
        return sessionDataSource.ExtractSessionTimelineRange(session.SessionId, startUtc, endUtc, name);
    }

    public OperationResult TrimSessionTimeline(
        SessionViewModel session,
        DateTimeOffset startUtc,
        DateTimeOffset endUtc,
        SessionTimelineTrimMode mode)
    {
        ArgumentNullException.ThrowIfNull(session);
        return sessionDataSource.TrimSessionTimeline(session.SessionId, startUtc, endUtc, mode);
    }

    /// <summary>
    /// Asks where to save, then writes the session's zip archive there. A dismissed dialog is
    /// reported as a cancellation.
    /// </summary>
    public async Task<OperationResult> ExportSessionArchiveAsync(SessionViewModel session, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(session);
        try
        {
            // The picker calls the writer with the chosen path. The suggested name is the
            // sanitized display title with ".zip" appended.
            var archivePath = await pickerService.SaveFileAsync(
                "Export Session",
                FileNameUtil.Sanitize(session.DisplayTitle) + ".zip",
                new SaveFileTypeFilter<string>(".zip"),
                async (path, token) =>
                {
                    var result = await sessionDataSource.ExportSessionArchiveAsync(session.SessionId, path, token);
                    if (!result.IsSuccess)
                    {
                        // A failed export is thrown as an IOException so it leaves the picker call
                        // and is turned into a failure result by the IOException handler below.
                        throw new IOException(result.Message);
                    }
                },
                cancellationToken);
            // A null or blank path means the save dialog was dismissed.
            if (string.IsNullOrWhiteSpace(archivePath))
            {
                return OperationResult.Failure("Session export was cancelled.");
            }

            log.Event("session_export_completed", ("sessionId", session.SessionId), ("appId", session.AppId));
            return OperationResult.Success($"Exported session to {archivePath}.");
        }
        catch (OperationCanceledException)
        {
            return OperationResult.Failure("Session export was cancelled.");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return OperationResult.Failure($"Unable to export the session: {exception.Message}");
        }
    }
}
