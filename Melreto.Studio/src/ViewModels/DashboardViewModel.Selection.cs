namespace Melreto.Studio.ViewModels;

/// <summary>
/// Local session selection: one primary session (SelectedSession, shown in the detail), a
/// multi-selection for bulk actions, and an anchor for Shift range selection.
/// </summary>
internal sealed partial class DashboardViewModel
{
    /// <summary>
    /// Selects a session by id. With showDetail, filters that hide the session are cleared so its
    /// detail and list row can be shown. An unknown id leaves the selection unchanged.
    /// </summary>
    public void SelectSession(string sessionId, bool showDetail)
    {
        if (!sessionDataSource.TryGetSession(sessionId?.Trim() ?? string.Empty, out var session) || session is null)
        {
            return;
        }

        if (showDetail && !FilteredSessions.Contains(session))
        {
            ClearFilters();
        }

        SelectSingleSession(session);
    }

    public void SelectSingleSession(SessionViewModel session)
    {
        ArgumentNullException.ThrowIfNull(session);
        ApplySelection(session.SessionId, [session.SessionId], session.SessionId);
    }

    /// <summary>
    /// Adds the session to the selection, or removes it. A session added becomes the primary and the
    /// anchor; removing the primary passes that role to the first remaining selected session.
    /// </summary>
    public void ToggleSessionSelection(SessionViewModel session)
    {
        ArgumentNullException.ThrowIfNull(session);
        var ids = selectedSessionIds.ToHashSet(StringComparer.Ordinal);
        if (ids.Add(session.SessionId))
        {
            ApplySelection(session.SessionId, ids, session.SessionId);
            return;
        }

        ids.Remove(session.SessionId);
        var primaryId = selectedSession?.SessionId == session.SessionId
            ? FilteredSessions.FirstOrDefault(candidate => ids.Contains(candidate.SessionId))?.SessionId
            : selectedSession?.SessionId;
        ApplySelection(primaryId, ids, selectionAnchorSessionId);
    }

    /// <summary>
    /// Selects the listed sessions between the anchor and this one, inclusive, in either direction.
    /// Without an anchor in the list this is a single selection.
    /// </summary>
    public void SelectSessionRange(SessionViewModel session)
    {
        ArgumentNullException.ThrowIfNull(session);
        var targetIndex = FilteredSessions.IndexOf(session);
        var anchorIndex = FilteredSessions
            .Select((candidate, index) => (candidate, index))
            .FirstOrDefault(pair => pair.candidate.SessionId == (selectionAnchorSessionId ?? selectedSession?.SessionId), (null!, -1))
            .index;
        if (targetIndex < 0 || anchorIndex < 0)
        {
            SelectSingleSession(session);
            return;
        }

        var start = Math.Min(anchorIndex, targetIndex);
        var rangeIds = FilteredSessions
            .Skip(start)
            .Take(Math.Abs(anchorIndex - targetIndex) + 1)
            .Select(candidate => candidate.SessionId)
            .ToArray();
        ApplySelection(session.SessionId, rangeIds, FilteredSessions[anchorIndex].SessionId);
    }

    /// <summary>
    /// Runs before a session's context menu opens: a session already selected keeps the whole
    /// selection so the menu acts on all of it; otherwise the selection becomes this session, or the
    /// range up to it when extendRange is set.
    /// </summary>
    public void PrepareContextSelection(SessionViewModel session, bool extendRange)
    {
        ArgumentNullException.ThrowIfNull(session);
        if (extendRange)
        {
            SelectSessionRange(session);
        }
        else if (!selectedSessionIds.Contains(session.SessionId))
        {
            SelectSingleSession(session);
        }
    }

    /// <summary>
    /// The selected sessions in list order.
    /// </summary>
    public IReadOnlyList<SessionViewModel> GetSelectedSessions()
        => allSessions.Where(session => selectedSessionIds.Contains(session.SessionId)).ToArray();

    private void ApplySelection(string? primarySessionId, IReadOnlyCollection<string> sessionIds, string? anchorSessionId)
    {
        var previousCount = selectedSessionIds.Count;
        selectedSessionIds.Clear();
        selectedSessionIds.UnionWith(sessionIds);
        if (primarySessionId is not null)
        {
            selectedSessionIds.Add(primarySessionId);
        }

        selectionAnchorSessionId = anchorSessionId is not null && selectedSessionIds.Contains(anchorSessionId)
            ? anchorSessionId
            : primarySessionId;
        foreach (var session in allSessions)
        {
            session.IsSelected = selectedSessionIds.Contains(session.SessionId);
        }

        var primary = primarySessionId is null
            ? null
            : allSessions.FirstOrDefault(session => session.SessionId == primarySessionId);
        if (!ReferenceEquals(selectedSession, primary))
        {
            selectedSession = primary;
            OnPropertyChanged(nameof(SelectedSession));
            OnPropertyChanged(nameof(CanShareSelectedSession));
            if (primary is not null)
            {
                _ = LoadSessionContentAsync(primary);
            }
        }

        if (previousCount != selectedSessionIds.Count)
        {
            OnPropertyChanged(nameof(SelectedSessionCount));
            OnPropertyChanged(nameof(HasMultipleSelectedSessions));
            OnPropertyChanged(nameof(SessionSidebarStatusText));
        }
    }

    /// <summary>
    /// Loads the full content of a newly selected session; selecting another session cancels a load
    /// still running.
    /// </summary>
    private async Task LoadSessionContentAsync(SessionViewModel session)
    {
        contentLoadCancellation?.Cancel();
        if (session.IsSessionContentLoaded || session.IsSessionContentLoading)
        {
            return;
        }

        using var cancellation = contentLoadCancellation = new CancellationTokenSource();
        session.BeginSessionContentLoading();
        try
        {
            var loaded = await sessionDataSource.LoadSessionAsync(
                session.SessionId,
                new Progress<SessionLoadProgress>(session.ApplySessionContentLoadProgress),
                cancellation.Token);
            if (loaded is null)
            {
                session.FailSessionContentLoading("The session could not be found on disk.");
                return;
            }

            session.CompleteSessionContentLoading();
        }
        catch (OperationCanceledException)
        {
            session.CancelSessionContentLoading();
        }
        catch (Exception exception)
        {
            log.Info($"dashboard_session_load_failed sessionId={session.SessionId} reason={exception.Message}");
            session.FailSessionContentLoading(exception.Message);
        }
        finally
        {
            if (ReferenceEquals(contentLoadCancellation, cancellation))
            {
                contentLoadCancellation = null;
            }
        }
    }
}
