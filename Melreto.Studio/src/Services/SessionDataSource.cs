/*
 * Mirrors the host runtime's sessions as an in-memory collection of session view models keyed by
 * session id, and raises Changed and AppSummariesChanged when the collection or its app grouping
 * moves. Update and log events from the runtime are queued under one lock and applied later by two
 * schedulers, every 333 ms for snapshots and every 100 ms for log batches. Edits, extraction and
 * import apply the runtime's resulting snapshot through the UI dispatcher, and every change passes
 * through UpsertSession. Full content is kept for at most ten completed sessions, ordered by when
 * they were last upserted, and older content is evicted. Initialize must be called once to
 * subscribe to events and seed summaries. Deferred scopes hold back notifications and deletions
 * until the outermost scope ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Melreto.Host;
using Melreto.Studio.Preferences;
using Melreto.Studio.Theming;
using Melreto.Studio.ViewModels;

namespace Melreto.Studio.Services;

internal sealed class SessionDataSource : ISessionDataSource, IDisposable
{
    /// <summary>
    /// Limit on completed sessions whose full content stays loaded; when an eleventh is tracked,
    /// the one upserted longest ago has its content evicted.
    /// </summary>
    private const int MaximumLoadedSessionContentCount = 10;

    private readonly HostRuntime hostRuntime;
    private readonly IKnownAppsDataSource knownAppsDataSource;
    private readonly IMutableThemingService themingService;
    private readonly IUserPreferences userPreferences;
    /// <summary>
    /// Each scheduler is built with an interval and one of the flush methods as its callback, and
    /// Schedule is called after work is queued under refreshGate.
    /// </summary>
    private readonly Utilities.UiRefreshScheduler sessionRefreshScheduler;
    private readonly Utilities.UiRefreshScheduler logBatchRefreshScheduler;
    private static readonly TimeSpan UiRefreshInterval = TimeSpan.FromMilliseconds(333);
    private static readonly TimeSpan LogUiRefreshInterval = TimeSpan.FromMilliseconds(100);
    private bool initialized;
    private bool disposed;
    /// <summary>
    /// Count of open deferred scopes, changed only under refreshGate; while it is above zero,
    /// notifications and deletions are recorded instead of applied.
    /// </summary>
    private int deferredCollectionRefreshDepth;
    /// <summary>
    /// Set when Changed or a deletion was held back by a deferred scope, and consumed by
    /// FlushDeferredCollectionRefreshes.
    /// </summary>
    private bool isCollectionRefreshPending;
    private bool isAppSummaryRefreshPending;
    /// <summary>
    /// Guards the pending queues, the loading set, the deferral depth and its flags; sessionById
    /// and the loaded-content list are changed without this lock.
    /// </summary>
    private readonly object refreshGate = new();
    private readonly Dictionary<string, SessionViewModel> sessionById = new(StringComparer.Ordinal);
    /// <summary>
    /// Linked list and dictionary together form the retention order: the list head is the oldest
    /// tracked id, and the dictionary gives the node for a constant-time move or removal, so both
    /// must be changed together.
    /// </summary>
    private readonly LinkedList<string> loadedSessionContentIds = [];
    private readonly Dictionary<string, LinkedListNode<string>> loadedSessionContentNodeById = new(StringComparer.Ordinal);
    /// <summary>
    /// Ids with a queued refresh, plus the newest snapshot for each; a later update for the same id
    /// overwrites the earlier snapshot, so only the newest is applied.
    /// </summary>
    private readonly HashSet<string> pendingSessionRefreshIds = new(StringComparer.Ordinal);
    private readonly Dictionary<string, AppSessionSnapshot> pendingSessionRefreshSnapshots = new(StringComparer.Ordinal);
    private readonly HashSet<string> loadingSessionIds = new(StringComparer.Ordinal);
    /// <summary>
    /// Log batches that arrive while LoadSessionAsync runs for their session; they are reconciled
    /// against the loaded snapshot instead of being applied blindly.
    /// </summary>
    private readonly Dictionary<string, List<PendingSessionLogBatch>> pendingLogBatchesDuringLoad = new(StringComparer.Ordinal);
    private readonly Dictionary<string, List<PendingSessionLogBatch>> pendingLogBatches = new(StringComparer.Ordinal);
    /// <summary>
    /// Deletions received inside a deferred scope, applied when the outermost scope ends.
    /// </summary>
    private readonly HashSet<string> pendingDeletedSessionIds = new(StringComparer.Ordinal);

    public event EventHandler? Changed;

    public event EventHandler? AppSummariesChanged;

    public SessionDataSource(
        HostRuntime hostRuntime,
        IKnownAppsDataSource knownAppsDataSource,
        IMutableThemingService themingService,
        IUserPreferences userPreferences)
    {
        this.hostRuntime = hostRuntime;
        this.knownAppsDataSource = knownAppsDataSource;
        this.themingService = themingService;
        this.userPreferences = userPreferences;
        sessionRefreshScheduler = new Utilities.UiRefreshScheduler(UiRefreshInterval, FlushPendingSessionRefreshes);
        logBatchRefreshScheduler = new Utilities.UiRefreshScheduler(LogUiRefreshInterval, FlushPendingLogBatches);
    }

    /// <summary>
    /// Orders live sessions first and then by most recent update, so a live session updated an hour
    /// ago still comes before a completed one updated a minute ago; the result is a new array, so
    /// later changes to the collection do not alter it.
    /// </summary>
    public IReadOnlyList<SessionViewModel> GetSnapshot()
    {
        return sessionById.Values
            .OrderByDescending(static session => session.IsLive)
            .ThenByDescending(static session => session.LastUpdatedUtc)
            .ToArray();
    }

    /// <summary>
    /// Handlers are attached before the summaries are read, so an update raised during seeding is
    /// queued rather than missed. A second call returns at once.
    /// </summary>
    public void Initialize()
    {
        if (initialized)
        {
            return;
        }

        initialized = true;
        hostRuntime.SessionUpdated += RuntimeStateOnSessionUpdated;
        hostRuntime.SessionLogsAdded += RuntimeStateOnSessionLogsAdded;
        hostRuntime.SessionDeleted += RuntimeStateOnSessionDeleted;
        knownAppsDataSource.Changed += KnownAppsDataSourceOnChanged;
        themingService.ThemeApplied += ThemingServiceOnThemeApplied;
        userPreferences.Changed += UserPreferencesOnChanged;

        foreach (var session in hostRuntime.GetSessionSummaries())
        {
            // Seeding loads summaries only; content and logs come later through TryGetSession or
            // LoadSessionAsync.
            UpsertSession(session, isContentLoaded: false, applyLogs: false);
        }

        NotifyChanged();
    }

    /// <summary>
    /// Sessions for which the runtime reports no cache size keep their previous value, and no
    /// notification is raised.
    /// </summary>
    public void RefreshSessionCacheSizes()
    {
        foreach (var session in sessionById.Values)
        {
            if (hostRuntime.TryGetSessionCacheSizeBytes(session.SessionId, out var cacheSizeBytes))
            {
                session.ApplyCacheSizeBytes(cacheSizeBytes);
            }
        }
    }

    public bool TryGetSession(string sessionId, out SessionViewModel? session)
    {
        return TryGetSession(sessionId, ensureLoaded: false, out session);
    }

    /// <summary>
    /// With ensureLoaded, only a live session without loaded content is filled, synchronously, from
    /// the runtime snapshot; completed sessions are returned as they stand and must go through
    /// LoadSessionAsync. The id is not trimmed here, so the ordinal lookup needs the exact key.
    /// </summary>
    public bool TryGetSession(string sessionId, bool ensureLoaded, out SessionViewModel? session)
    {
        if (string.IsNullOrWhiteSpace(sessionId))
        {
            session = null;
            return false;
        }

        var found = sessionById.TryGetValue(sessionId, out session);
        if (!ensureLoaded
            || session is null
            || session.IsSessionContentLoaded
            || !session.IsLive)
        {
            return found;
        }

        if (!hostRuntime.TryGetSessionSnapshot(sessionId, out var snapshot)
            || snapshot is null)
        {
            return found;
        }

        // Content and logs are applied directly, without raising Changed or AppSummariesChanged.
        UpsertSession(snapshot, isContentLoaded: true, applyLogs: true);

        // Looked up again so the out value is whatever instance sessionById now holds after the
        // upsert.
        return sessionById.TryGetValue(sessionId, out session);
    }

    /// <summary>
    /// The id is marked as loading before the await, so log batches raised during the fetch are
    /// captured apart and reconciled on the UI dispatcher with the fetched snapshot. A null
    /// snapshot returns null, and cancellation throws instead of returning.
    /// </summary>
    public async Task<SessionViewModel?> LoadSessionAsync(
        string sessionId,
        IProgress<SessionLoadProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(sessionId))
        {
            return null;
        }

        var trimmedSessionId = sessionId.Trim();
        lock (refreshGate)
        {
            loadingSessionIds.Add(trimmedSessionId);
            // Batches already queued for this session are dropped; those arriving from here on go
            // to pendingLogBatchesDuringLoad and are checked against the snapshot.
            pendingLogBatchesDuringLoad.Remove(trimmedSessionId);
            pendingLogBatches.Remove(trimmedSessionId);
        }

        try
        {
            var snapshot = await hostRuntime.LoadSessionSnapshotAsync(trimmedSessionId, progress, cancellationToken);
            if (snapshot is null)
            {
                return null;
            }

            // Cancellation that arrives after the fetch throws OperationCanceledException rather
            // than returning null.
            cancellationToken.ThrowIfCancellationRequested();
            SessionViewModel? loadedSession = null;
            await Utilities.UiDispatcher.RunAsync(() =>
            {
                // The token may be cancelled while waiting for the dispatcher; in that case
                // nothing is upserted and the check after the dispatch throws.
                if (cancellationToken.IsCancellationRequested)
                {
                    return;
                }

                var upsertImpact = UpsertSession(snapshot);
                sessionById.TryGetValue(trimmedSessionId, out loadedSession);
                // Must follow the upsert in the same dispatcher turn, so the captured batches are
                // reconciled against the entry counts of the snapshot just applied.
                ApplyLogBatchesCapturedDuringLoad(snapshot, loadedSession);
                NotifySessionUpsertImpact(upsertImpact);
            });
            cancellationToken.ThrowIfCancellationRequested();
            return loadedSession;
        }
        finally
        {
            // Runs on success, null, cancellation or failure. ApplyLogBatchesCapturedDuringLoad
            // may already have removed both entries, and removing them again has no effect.
            lock (refreshGate)
            {
                loadingSessionIds.Remove(trimmedSessionId);
                pendingLogBatchesDuringLoad.Remove(trimmedSessionId);
            }
        }
    }

    /// <summary>
    /// Scopes nest: each call adds one to the depth, and the returned scope takes one off on its
    /// first DisposeAsync; only the outermost end flushes held notifications.
    /// </summary>
    public IAsyncDisposable BeginDeferredCollectionRefreshScope()
    {
        lock (refreshGate)
        {
            deferredCollectionRefreshDepth++;
        }

        return new DeferredCollectionRefreshScope(this);
    }

    /// <summary>
    /// Only the runtime is asked to delete; the entry leaves sessionById only through
    /// RuntimeStateOnSessionDeleted.
    /// </summary>
    public OperationResult DeleteSession(string sessionId)
    {
        if (string.IsNullOrWhiteSpace(sessionId))
        {
            return OperationResult.Failure("Select a session to delete.");
        }

        return hostRuntime.DeleteSession(sessionId.Trim());
    }

        public OperationResult ForceDisconnectSession(string sessionId)
        {
            if (string.IsNullOrWhiteSpace(sessionId))
            {
                return OperationResult.Failure("Select a connected session to disconnect.");
            }

            return hostRuntime.ForceDisconnectSession(sessionId.Trim());
        }

    /// <summary>
    /// After a successful update, the runtime's snapshot is applied with a forced Changed, because
    /// notes, tags or name can change without touching any field that UpsertSession compares.
    /// </summary>
    public OperationResult UpdateSessionMetadata(string sessionId, bool isPinned, IReadOnlyList<string> tags, string notes, string name)
    {
        if (string.IsNullOrWhiteSpace(sessionId))
            return OperationResult.Failure("Select a session to update.");

        var trimmedSessionId = sessionId.Trim();
        var result = hostRuntime.UpdateSessionMetadata(trimmedSessionId, isPinned, tags, notes, name);
        if (!result.IsSuccess)
            return result;

        ApplyUpdatedSessionSnapshot(trimmedSessionId, notifyChanged: true);
        return result;
    }

    /// <summary>
    /// Resends the persisted tags and saved notes with a null name, so only the pin changes.
    /// Changed is not forced and is raised only when the pin or another compared field differs.
    /// </summary>
    public OperationResult UpdateSessionPinnedState(string sessionId, bool isPinned)
    {
        if (string.IsNullOrWhiteSpace(sessionId))
            return OperationResult.Failure("Select a session to update.");

        var trimmedSessionId = sessionId.Trim();
        if (!sessionById.TryGetValue(trimmedSessionId, out var session))
            return OperationResult.Failure($"Session '{trimmedSessionId}' was not found.");

        var result = hostRuntime.UpdateSessionMetadata(trimmedSessionId, isPinned, session.GetPersistedTags(), session.SavedNotesText, null);
        if (!result.IsSuccess)
            return result;

        ApplyUpdatedSessionSnapshot(trimmedSessionId, notifyChanged: false);
        return result;
    }

    /// <summary>
    /// If the runtime has no snapshot for the id, nothing is applied and no notification is raised.
    /// </summary>
    private void ApplyUpdatedSessionSnapshot(string trimmedSessionId, bool notifyChanged)
    {
        if (!hostRuntime.TryGetSessionSnapshot(trimmedSessionId, out var snapshot) || snapshot is null)
            return;

        Utilities.UiDispatcher.Run(() =>
        {
            var upsertImpact = UpsertSession(snapshot);
            if (notifyChanged)
            {
                NotifySessionUpsertImpact(upsertImpact, forceSessionChanged: true);
                return;
            }

            NotifySessionUpsertImpact(upsertImpact);
        });
    }

    public OperationResult UpsertSessionAnnotation(string sessionId, SessionAnnotation annotation)
    {
        if (string.IsNullOrWhiteSpace(sessionId))
            return OperationResult.Failure("Select a session to update.");

        // Checked after the id, so a blank id returns a failure result before a null annotation
        // would throw.
        ArgumentNullException.ThrowIfNull(annotation);

        var trimmedSessionId = sessionId.Trim();
        var result = hostRuntime.UpsertSessionAnnotation(trimmedSessionId, annotation);
        if (!result.IsSuccess)
            return result;

        if (!hostRuntime.TryGetSessionSnapshot(trimmedSessionId, out var snapshot) || snapshot is null)
            return result;

        Utilities.UiDispatcher.Run(() =>
        {
            var upsertImpact = UpsertSession(snapshot);
            NotifySessionUpsertImpact(upsertImpact, forceSessionChanged: true);
        });

        return result;
    }

    public OperationResult DeleteSessionAnnotation(string sessionId, string annotationId)
    {
        if (string.IsNullOrWhiteSpace(sessionId) || string.IsNullOrWhiteSpace(annotationId))
            return OperationResult.Failure("Select an annotation to delete.");

        var trimmedSessionId = sessionId.Trim();
        var trimmedAnnotationId = annotationId.Trim();
        var result = hostRuntime.DeleteSessionAnnotation(trimmedSessionId, trimmedAnnotationId);
        if (!result.IsSuccess)
            return result;

        if (!hostRuntime.TryGetSessionSnapshot(trimmedSessionId, out var snapshot) || snapshot is null)
            return result;

        Utilities.UiDispatcher.Run(() =>
        {
            var upsertImpact = UpsertSession(snapshot);
            NotifySessionUpsertImpact(upsertImpact, forceSessionChanged: true);
        });

        return result;
    }

    /// <summary>
    /// No snapshot is applied here, so the change in analysis count reaches this collection only
    /// with a later update for the session.
    /// </summary>
    public OperationResult DeleteSessionAnalysis(string sessionId, string analysisId)
    {
        if (string.IsNullOrWhiteSpace(sessionId) || string.IsNullOrWhiteSpace(analysisId))
            return OperationResult.Failure("Select a session analysis to delete.");

        return hostRuntime.DeleteSessionAnalysis(sessionId.Trim(), analysisId.Trim());
    }

    public OperationResult TrimSessionTimeline(
        string sessionId,
        DateTimeOffset startUtc,
        DateTimeOffset endUtc,
        SessionTimelineTrimMode mode)
    {
        if (string.IsNullOrWhiteSpace(sessionId))
            return OperationResult.Failure("Select a session to trim.");

        var trimmedSessionId = sessionId.Trim();
        var result = hostRuntime.TrimSessionTimeline(trimmedSessionId, startUtc, endUtc, mode);
        if (!result.IsSuccess)
            return result;

        if (!hostRuntime.TryGetSessionSnapshot(trimmedSessionId, out var snapshot) || snapshot is null)
            return result;

        Utilities.UiDispatcher.Run(() =>
        {
            var upsertImpact = UpsertSession(snapshot);
            NotifySessionUpsertImpact(upsertImpact, forceSessionChanged: true);
        });

        return result;
    }

    /// <summary>
    /// A successful extraction returns a new session snapshot, which is upserted with content
    /// loaded; being new, it raises both Changed and AppSummariesChanged.
    /// </summary>
    public SessionExtractionResult ExtractSessionTimelineRange(
        string sessionId,
        DateTimeOffset startUtc,
        DateTimeOffset endUtc,
        string? name = null)
    {
        if (string.IsNullOrWhiteSpace(sessionId))
            return SessionExtractionResult.Failure("Select a session to extract.");

        var result = hostRuntime.ExtractSessionTimelineRange(sessionId.Trim(), startUtc, endUtc, name);
        if (result.IsSuccess && result.ExtractedSession is not null)
        {
            Utilities.UiDispatcher.Run(() =>
            {
                var upsertImpact = UpsertSession(result.ExtractedSession!);
                NotifySessionUpsertImpact(upsertImpact, forceSessionChanged: true);
            });
        }

        return result;
    }

    public SessionExtractionResult ExtractSessionAnnotationBounds(
        string sessionId,
        string annotationId,
        string? name = null)
    {
        if (string.IsNullOrWhiteSpace(sessionId) || string.IsNullOrWhiteSpace(annotationId))
            return SessionExtractionResult.Failure("Select an annotation to extract.");

        var result = hostRuntime.ExtractSessionAnnotationBounds(sessionId.Trim(), annotationId.Trim(), name);
        if (result.IsSuccess && result.ExtractedSession is not null)
        {
            Utilities.UiDispatcher.Run(() =>
            {
                var upsertImpact = UpsertSession(result.ExtractedSession!);
                NotifySessionUpsertImpact(upsertImpact, forceSessionChanged: true);
            });
        }

        return result;
    }

    public async Task<OperationResult> ExportSessionArchiveAsync(
        string sessionId,
        string archiveFilePath,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(sessionId))
        {
            return OperationResult.Failure("Select a session to export.");
        }

        if (string.IsNullOrWhiteSpace(archiveFilePath))
        {
            return OperationResult.Failure("Choose a valid archive name.");
        }

        return await hostRuntime.ExportSessionArchiveAsync(
            sessionId.Trim(),
            archiveFilePath.Trim(),
            cancellationToken);
    }

    /// <summary>
    /// The imported snapshot is added with content and logs loaded and a forced Changed.
    /// </summary>
    public async Task<SessionImportResult> ImportSessionArchiveAsync(
        string archiveFilePath,
        CancellationToken cancellationToken = default,
        SessionReplaySource? replaySource = null)
    {
        if (string.IsNullOrWhiteSpace(archiveFilePath))
        {
            return SessionImportResult.Failure("Choose a valid session archive.");
        }

        var result = await hostRuntime.ImportSessionArchiveAsync(archiveFilePath.Trim(), cancellationToken, replaySource);
        if (result.IsSuccess && result.ImportedSession is not null)
        {
            Utilities.UiDispatcher.Run(() =>
            {
                var upsertImpact = UpsertSession(result.ImportedSession!);
                NotifySessionUpsertImpact(upsertImpact, forceSessionChanged: true);
            });
        }

        return result;
    }

    /// <summary>
    /// Runtime updates are only queued here and applied on the next session refresh flush.
    /// </summary>
    private void RuntimeStateOnSessionUpdated(object? sender, AppSessionSnapshot snapshot)
    {
        QueueSessionRefresh(snapshot);
    }

    /// <summary>
    /// Batches are merged per session under the lock. During a load they wait in the side buffer
    /// and are not scheduled, because LoadSessionAsync applies them itself. Batches arriving after
    /// Dispose are dropped.
    /// </summary>
    private void RuntimeStateOnSessionLogsAdded(object? sender, SessionLogBatchEventArgs batch)
    {
        lock (refreshGate)
        {
            if (disposed)
            {
                return;
            }

            if (loadingSessionIds.Contains(batch.SessionId))
            {
                EnqueueLogBatch(pendingLogBatchesDuringLoad, batch);
                return;
            }

            EnqueueLogBatch(pendingLogBatches, batch);
        }

        logBatchRefreshScheduler.Schedule();
    }

    /// <summary>
    /// The queue is copied and cleared under the lock, then applied without it. Batches for
    /// sessions that are missing or hold only a summary are discarded, since such sessions carry no
    /// log content. GroupBy keeps arrival order within each session.
    /// </summary>
    private void FlushPendingLogBatches()
    {
        SessionLogBatchEventArgs[] batches;
        lock (refreshGate)
        {
            if (disposed)
            {
                return;
            }

            batches = pendingLogBatches.Values
                .SelectMany(static sessionBatches => sessionBatches)
                .Select(static pendingBatch => pendingBatch.ToEventArgs())
                .ToArray();
            pendingLogBatches.Clear();
        }

        foreach (var sessionBatches in batches.GroupBy(
            static batch => batch.SessionId,
            StringComparer.Ordinal))
        {
            if (sessionById.TryGetValue(sessionBatches.Key, out var loadedSession)
                && loadedSession.IsSessionContentLoaded)
            {
                loadedSession.ApplyLogBatches(sessionBatches.ToArray());
            }
        }
    }

    /// <summary>
    /// Skips entries the loaded snapshot already holds. Example: stream S has 120 entries loaded; a
    /// batch with StreamEntryCount 125 and 10 entries starts at offset 115, so clamp(120 − 115, 0,
    /// 10) = 5 entries are skipped and 5 applied, and loaded count becomes 125. A following batch
    /// with StreamEntryCount 130 and 5 entries starts at 125 and applies all 5.
    /// </summary>
    private void ApplyLogBatchesCapturedDuringLoad(AppSessionSnapshot snapshot, SessionViewModel? session)
    {
        List<PendingSessionLogBatch>? capturedBatches;
        lock (refreshGate)
        {
            // Clearing the loading mark here, inside the dispatcher turn, sends batches raised
            // after this point to the normal queue, so none land in a buffer that has already been
            // taken.
            loadingSessionIds.Remove(snapshot.SessionId);
            pendingLogBatchesDuringLoad.Remove(snapshot.SessionId, out capturedBatches);
        }

        if (session is null || capturedBatches is null || capturedBatches.Count <= 0)
        {
            return;
        }

        var loadedCountsByStreamId = new Dictionary<string, int>(StringComparer.Ordinal);
        var remainingBatches = new List<SessionLogBatchEventArgs>(capturedBatches.Count);
        foreach (var stream in snapshot.LogStreams)
        {
            // The larger of the reported total and the entries actually present counts as loaded;
            // a repeated stream id keeps its highest value.
            loadedCountsByStreamId[stream.StreamId] = Math.Max(
                loadedCountsByStreamId.GetValueOrDefault(stream.StreamId),
                Math.Max(stream.TotalEntryCount, stream.Entries.Count));
        }

        foreach (var pendingBatch in capturedBatches)
        {
            var batch = pendingBatch.ToEventArgs();
            loadedCountsByStreamId.TryGetValue(batch.StreamId, out var loadedCount);
            // StreamEntryCount is the stream length after the batch, so subtracting the batch size
            // gives the offset of its first entry; the Max keeps it from going below zero.
            var batchFirstOffset = Math.Max(0, batch.StreamEntryCount - batch.Entries.Count);
            var alreadyLoadedEntryCount = Math.Clamp(loadedCount - batchFirstOffset, 0, batch.Entries.Count);
            if (alreadyLoadedEntryCount < batch.Entries.Count)
            {
                remainingBatches.Add(new SessionLogBatchEventArgs(
                    batch.SessionId,
                    batch.AppId,
                    batch.StreamId,
                    batch.Entries.Skip(alreadyLoadedEntryCount).ToArray(),
                    batch.StreamEntryCount,
                    batch.TotalEntryCount));
            }

            // Advancing the count lets later batches of the same stream be checked against this
            // one as well as the snapshot.
            loadedCountsByStreamId[batch.StreamId] = Math.Max(loadedCount, batch.StreamEntryCount);
        }

        // Called even when every entry was a duplicate, in which case the list is empty.
        session.ApplyLogBatches(remainingBatches);
    }

    private void RuntimeStateOnSessionDeleted(object? sender, string sessionId)
    {
        if (string.IsNullOrWhiteSpace(sessionId))
        {
            return;
        }

        lock (refreshGate)
        {
            // Log batches and any refresh still queued for a deleted session are discarded right
            // away, whether or not removal is deferred, so a later flush does not re-add it.
            pendingLogBatches.Remove(sessionId);
            pendingLogBatchesDuringLoad.Remove(sessionId);
            pendingSessionRefreshIds.Remove(sessionId);
            pendingSessionRefreshSnapshots.Remove(sessionId);

            // Inside a deferred scope the deletion is held back.
            if (deferredCollectionRefreshDepth > 0)
            {
                pendingDeletedSessionIds.Add(sessionId);
                isCollectionRefreshPending = true;
                return;
            }
        }

        // Outside a deferred scope the entry is removed on the dispatcher, and notifications go
        // out only if an entry was actually removed.
        Utilities.UiDispatcher.Run(() =>
        {
            if (sessionById.Remove(sessionId))
            {
                UntrackLoadedSessionContent(sessionId);
                NotifyChanged();
                NotifyAppSummariesChanged();
            }
        });
    }

    /// <summary>
    /// A null snapshot throws and a blank id is ignored. Queued refreshes for one id collapse into
    /// its newest snapshot.
    /// </summary>
    private void QueueSessionRefresh(AppSessionSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        var sessionId = snapshot.SessionId;
        if (string.IsNullOrWhiteSpace(sessionId))
        {
            return;
        }

        lock (refreshGate)
        {
            pendingSessionRefreshIds.Add(sessionId);
            pendingSessionRefreshSnapshots[sessionId] = snapshot;
        }
        sessionRefreshScheduler.Schedule();
    }

    /// <summary>
    /// Ids and snapshots are copied and cleared under the lock and then upserted without it.
    /// Changed and AppSummariesChanged are raised at most once each per flush, however many
    /// sessions changed.
    /// </summary>
    private void FlushPendingSessionRefreshes()
    {
        string[] sessionIds;
        Dictionary<string, AppSessionSnapshot> snapshots;
        lock (refreshGate)
        {
            if (pendingSessionRefreshIds.Count == 0)
            {
                return;
            }

            sessionIds = pendingSessionRefreshIds.ToArray();
            snapshots = new Dictionary<string, AppSessionSnapshot>(pendingSessionRefreshSnapshots, StringComparer.Ordinal);
            pendingSessionRefreshIds.Clear();
            pendingSessionRefreshSnapshots.Clear();
        }

        var sessionsChanged = false;
        var appSummariesChanged = false;
        foreach (var sessionId in sessionIds)
        {
            if (!snapshots.TryGetValue(sessionId, out var snapshot) || snapshot is null)
            {
                continue;
            }

            // True when the session has loaded, settled content and either it or the incoming
            // summary is live; only then is richer live content fetched.
            var refreshesLoadedLiveContent = sessionById.TryGetValue(sessionId, out var existingSession)
                && ShouldRefreshLoadedLiveContent(existingSession, snapshot);
            // Captured before the upsert, because the upsert may switch IsLive off.
            var replacesLoadedLiveContent = refreshesLoadedLiveContent && existingSession!.IsLive;
            var liveSnapshot = snapshot;
            var isContentLoaded = false;
            var includeSummaryLogs = true;
            // When the runtime supplies live content, it is applied with content loaded and
            // applyLogs false, which routes to ApplyLiveContentSnapshot; otherwise the summary
            // snapshot is applied as a summary only.
            if (refreshesLoadedLiveContent
                && hostRuntime.TryGetSessionLiveContentSnapshot(sessionId, out var loadedLiveSnapshot)
                && loadedLiveSnapshot is not null)
            {
                liveSnapshot = loadedLiveSnapshot;
                isContentLoaded = true;
                includeSummaryLogs = false;
            }

            var upsertImpact = UpsertSession(liveSnapshot, isContentLoaded, applyLogs: includeSummaryLogs);
            sessionsChanged |= upsertImpact.SessionsChanged;
            appSummariesChanged |= upsertImpact.AppSummariesChanged;

            // A session that had loaded live content and is no longer live after this upsert is
            // reloaded in full in the background. For example, a viewed session whose status
            // becomes complete gets its finished content fetched through LoadSessionAsync.
            if (replacesLoadedLiveContent
                && sessionById.TryGetValue(sessionId, out var upsertedSession)
                && !upsertedSession.IsLive)
            {
                _ = ReloadCompletedSessionContentAsync(sessionId);
            }
        }

        if (sessionsChanged)
        {
            NotifyChanged();
        }

        if (appSummariesChanged)
        {
            NotifyAppSummariesChanged();
        }
    }

    /// <summary>
    /// Sessions still loading are left alone, so a flush does not overwrite content that
    /// LoadSessionAsync is about to apply.
    /// </summary>
    private static bool ShouldRefreshLoadedLiveContent(SessionViewModel session, AppSessionSnapshot summarySnapshot)
    {
        if (!session.IsSessionContentLoaded || session.IsSessionContentLoading)
        {
            return false;
        }

        return session.IsLive || IsSnapshotLive(summarySnapshot);
    }

    /// <summary>
    /// A historical snapshot is never live. Otherwise the status is live unless it contains
    /// complete, error or closed in any case, so "Closed by client" is not live, and a null status
    /// counts as empty and is live.
    /// </summary>
    private static bool IsSnapshotLive(AppSessionSnapshot snapshot)
    {
        if (snapshot.IsHistorical)
        {
            return false;
        }

        var status = snapshot.Status ?? string.Empty;
        return !status.Contains("complete", StringComparison.OrdinalIgnoreCase)
            && !status.Contains("error", StringComparison.OrdinalIgnoreCase)
            && !status.Contains("closed", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Failures are swallowed, and the session keeps its summary. ConfigureAwait(false) is possible
    /// because LoadSessionAsync moves its upsert onto the UI dispatcher itself.
    /// </summary>
    private async Task ReloadCompletedSessionContentAsync(string sessionId)
    {
        try
        {
            await LoadSessionAsync(sessionId).ConfigureAwait(false);
        }
        catch
        {
            // Keep the summary-backed session visible if the lazy content reload cannot complete.
        }
    }

    /// <summary>
    /// Presentation is reapplied to every session, and Changed is raised without comparing values.
    /// </summary>
    private void KnownAppsDataSourceOnChanged(object? sender, EventArgs e)
    {
        Utilities.UiDispatcher.Run(() =>
        {
            foreach (var session in sessionById.Values)
            {
                ApplyAppPresentation(session);
            }

            NotifyChanged();
        });
    }

    /// <summary>
    /// The flag is set first, so log handlers and flushes that check it under the lock drop their
    /// work. The schedulers are stopped before the queues are cleared and the handlers detached. A
    /// second call returns at once.
    /// </summary>
    public void Dispose()
    {
        if (disposed)
        {
            return;
        }

        disposed = true;
        sessionRefreshScheduler.Dispose();
        logBatchRefreshScheduler.Dispose();
        lock (refreshGate)
        {
            pendingLogBatches.Clear();
            pendingLogBatchesDuringLoad.Clear();
        }
        hostRuntime.SessionUpdated -= RuntimeStateOnSessionUpdated;
        hostRuntime.SessionLogsAdded -= RuntimeStateOnSessionLogsAdded;
        hostRuntime.SessionDeleted -= RuntimeStateOnSessionDeleted;
        knownAppsDataSource.Changed -= KnownAppsDataSourceOnChanged;
        themingService.ThemeApplied -= ThemingServiceOnThemeApplied;
        userPreferences.Changed -= UserPreferencesOnChanged;
    }

    /// <summary>
    /// Only the view models' theme is refreshed; no collection notification is raised.
    /// </summary>
    private void ThemingServiceOnThemeApplied(object? sender, ThemeAppliedEventArgs e)
    {
        Utilities.UiDispatcher.Run(() =>
        {
            foreach (var sessionViewModel in sessionById.Values)
            {
                sessionViewModel.RefreshTheme();
            }
        });
    }

    /// <summary>
    /// Only the two memory spike preference keys invalidate memory telemetry analysis; other
    /// preference changes are ignored.
    /// </summary>
    private void UserPreferencesOnChanged(object? sender, UserPreferenceChangedEventArgs e)
    {
        if (e.Key is "melreto.studio.preferences.memory_spike_minimum_increase_percent"
            or "melreto.studio.preferences.memory_spike_minimum_increase_megabytes")
        {
            Utilities.UiDispatcher.Run(() =>
            {
                foreach (var session in sessionById.Values)
                {
                    session.InvalidateMemoryTelemetryAnalysis();
                }
            });
        }
    }

    /// <summary>
    /// Central write path. It creates the view model if absent, records the fields that drive
    /// sorting, filtering and grouping, applies the snapshot, then updates connection, presentation
    /// and retention tracking. It returns which notifications the change calls for. Summary mode
    /// calls ApplySummarySnapshot; content mode calls ApplySnapshot when logs apply and
    /// ApplyLiveContentSnapshot when they do not. applyLogs has no effect in summary mode.
    /// </summary>
    private SessionUpsertImpact UpsertSession(
        AppSessionSnapshot snapshot,
        bool isContentLoaded = true,
        bool applyLogs = true)
    {
        var isNew = false;
        var previousAnalysisCount = 0;
        // For a new session these defaults come from the snapshot, which does not matter because
        // isNew already forces both flags.
        var previousAppId = snapshot.AppId;
        var previousIsConnected = false;
        var previousIsLive = false;
        var previousIsPinned = false;
        var previousCreatedUtc = snapshot.CreatedUtc;
        var previousLastUpdatedUtc = snapshot.LastUpdatedUtc;
        var previousOperatingSystemFilterValue = string.Empty;
        var previousSessionTagsDisplay = string.Empty;
        if (!sessionById.TryGetValue(snapshot.SessionId, out var sessionViewModel))
        {
            sessionViewModel = new SessionViewModel(
                themingService,
                SessionImageArtifactPath.ResolveSessionCapturesRootPath(hostRuntime.ApplicationPaths),
                userPreferences)
            {
                SessionId = snapshot.SessionId,
                AppId = snapshot.AppId,
                ClientName = snapshot.ClientName,
                RemoteAddress = snapshot.RemoteAddress
            };
            sessionById[snapshot.SessionId] = sessionViewModel;
            isNew = true;
        }
        else
        {
            previousAnalysisCount = sessionViewModel.Analyses.Count;
            previousAppId = sessionViewModel.AppId;
            previousIsConnected = sessionViewModel.IsConnected;
            previousIsLive = sessionViewModel.IsLive;
            previousIsPinned = sessionViewModel.IsPinned;
            previousCreatedUtc = sessionViewModel.CreatedUtc;
            previousLastUpdatedUtc = sessionViewModel.LastUpdatedUtc;
            previousOperatingSystemFilterValue = sessionViewModel.OperatingSystemFilterValue;
            previousSessionTagsDisplay = sessionViewModel.SessionTagsDisplay;
        }

        if (isContentLoaded)
        {
            if (applyLogs)
            {
                sessionViewModel.ApplySnapshot(snapshot, isContentLoaded);
            }
            else
            {
                sessionViewModel.ApplyLiveContentSnapshot(snapshot);
            }
        }
        else
        {
            sessionViewModel.ApplySummarySnapshot(snapshot);
        }
        // Connection state is asked of the runtime on each upsert rather than taken from the
        // snapshot.
        sessionViewModel.ApplyConnectionState(hostRuntime.IsSessionConnected(snapshot.SessionId));
        ApplyAppPresentation(sessionViewModel);
        // Runs after the snapshot is applied, so the retention check sees the updated loaded and
        // live flags.
        TrackLoadedSessionContent(sessionViewModel);
        // App grouping changes when the session is new, moves to another app id, or its analysis
        // count differs. Example: an existing session whose only change is LastUpdatedUtc yields
        // SessionsChanged true and AppSummariesChanged false.
        var appSummariesChanged = isNew
            || !string.Equals(previousAppId, snapshot.AppId, StringComparison.Ordinal)
            || previousAnalysisCount != snapshot.Analyses.Count;
        return new SessionUpsertImpact(
            SessionsChanged: appSummariesChanged
                || previousIsConnected != sessionViewModel.IsConnected
                || previousIsLive != sessionViewModel.IsLive
                || previousIsPinned != sessionViewModel.IsPinned
                || previousCreatedUtc != sessionViewModel.CreatedUtc
                || previousLastUpdatedUtc != sessionViewModel.LastUpdatedUtc
                || !string.Equals(previousOperatingSystemFilterValue, sessionViewModel.OperatingSystemFilterValue, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(previousSessionTagsDisplay, sessionViewModel.SessionTagsDisplay, StringComparison.Ordinal),
            AppSummariesChanged: appSummariesChanged);
    }

    /// <summary>
    /// Sessions that are not candidates leave the order; candidates move to the tail as the most
    /// recent, and the oldest beyond the limit are evicted.
    /// </summary>
    private void TrackLoadedSessionContent(SessionViewModel session)
    {
        if (!IsLoadedSessionContentRetentionCandidate(session))
        {
            UntrackLoadedSessionContent(session.SessionId);
            return;
        }

        if (loadedSessionContentNodeById.TryGetValue(session.SessionId, out var existingNode))
        {
            loadedSessionContentIds.Remove(existingNode);
        }

        loadedSessionContentNodeById[session.SessionId] = loadedSessionContentIds.AddLast(session.SessionId);
        EnforceLoadedSessionContentLimit();
    }

    /// <summary>
    /// Evicts from the head until at most ten remain. If the list is empty while the dictionary
    /// still exceeds the limit, the dictionary is cleared so the loop ends.
    /// </summary>
    private void EnforceLoadedSessionContentLimit()
    {
        while (loadedSessionContentNodeById.Count > MaximumLoadedSessionContentCount)
        {
            var oldestNode = loadedSessionContentIds.First;
            if (oldestNode is null)
            {
                loadedSessionContentNodeById.Clear();
                return;
            }

            var sessionId = oldestNode.Value;
            UntrackLoadedSessionContent(sessionId);
            // Rechecked before eviction, so a session that has turned live or started loading
            // keeps its content.
            if (sessionById.TryGetValue(sessionId, out var session)
                && IsLoadedSessionContentRetentionCandidate(session))
            {
                session.EvictSessionContent();
            }
        }
    }

    private void UntrackLoadedSessionContent(string sessionId)
    {
        if (!loadedSessionContentNodeById.Remove(sessionId, out var node))
        {
            return;
        }

        loadedSessionContentIds.Remove(node);
    }

    /// <summary>
    /// Only completed sessions with fully loaded content count; live sessions and those mid-load
    /// are never tracked or evicted.
    /// </summary>
    private static bool IsLoadedSessionContentRetentionCandidate(SessionViewModel session)
    {
        return session.IsSessionContentLoaded
            && !session.IsSessionContentLoading
            && !session.IsLive;
    }

    /// <summary>
    /// Known app details win, keeping the recorded icon when the known app has none. Otherwise the
    /// name falls back to the device profile's app name, then to the client name, with a fixed
    /// glyph and no codebase path.
    /// </summary>
    private void ApplyAppPresentation(SessionViewModel sessionViewModel)
    {
        var existingIconImagePath = sessionViewModel.RecordedAppIconImagePath;

        if (knownAppsDataSource.TryGet(sessionViewModel.AppId, out var knownApp) && knownApp is not null)
        {
            sessionViewModel.SetAppPresentation(
                knownApp.Name,
                knownApp.IconGlyph,
                knownApp.CodebasePath,
                knownApp.IconImagePath ?? existingIconImagePath);
            return;
        }

        sessionViewModel.SetAppPresentation(
            sessionViewModel.DeviceProfile?.App?.AppName ?? sessionViewModel.ClientName,
            "\uE1E0",
            codebasePath: null,
            appIconImagePath: existingIconImagePath);
    }

    /// <summary>
    /// The deferral check is made under the lock, but the event is raised after the lock is
    /// released, so handlers that call back into this class do not run while it is held.
    /// </summary>
    private void NotifyChanged()
    {
        lock (refreshGate)
        {
            if (deferredCollectionRefreshDepth > 0)
            {
                isCollectionRefreshPending = true;
                return;
            }
        }

        Changed?.Invoke(this, EventArgs.Empty);
    }

    private void NotifyAppSummariesChanged()
    {
        lock (refreshGate)
        {
            if (deferredCollectionRefreshDepth > 0)
            {
                isAppSummaryRefreshPending = true;
                return;
            }
        }

        AppSummariesChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// forceSessionChanged raises Changed for edits that leave every compared field unchanged.
    /// </summary>
    private void NotifySessionUpsertImpact(SessionUpsertImpact impact, bool forceSessionChanged = false)
    {
        if (forceSessionChanged || impact.SessionsChanged)
            NotifyChanged();

        if (impact.AppSummariesChanged)
            NotifyAppSummariesChanged();
    }

    /// <summary>
    /// Calls made after the depth is already zero are ignored. A flush is queued on the dispatcher
    /// only when the outermost scope ends with a held Changed or deletion, and the returned task
    /// lets the caller await those notifications.
    /// </summary>
    private Task EndDeferredCollectionRefreshScopeAsync()
    {
        var shouldFlush = false;
        lock (refreshGate)
        {
            if (deferredCollectionRefreshDepth == 0)
            {
                return Task.CompletedTask;
            }

            deferredCollectionRefreshDepth--;
            shouldFlush = deferredCollectionRefreshDepth == 0
                && (isCollectionRefreshPending || pendingDeletedSessionIds.Count > 0);
        }

        return shouldFlush
            ? Utilities.UiDispatcher.RunAsync(FlushDeferredCollectionRefreshes)
            : Task.CompletedTask;
    }

    /// <summary>
    /// Rechecks the depth, since a new scope may open before the dispatcher runs. Queued refreshes
    /// for deleted ids are dropped so a later flush cannot add them back, and events are raised
    /// directly because the deferral has ended.
    /// </summary>
    private void FlushDeferredCollectionRefreshes()
    {
        string[] deletedSessionIds;
        bool sessionsChanged;
        bool appSummariesChanged;
        lock (refreshGate)
        {
            if (deferredCollectionRefreshDepth > 0)
            {
                return;
            }

            deletedSessionIds = pendingDeletedSessionIds.ToArray();
            pendingDeletedSessionIds.Clear();
            foreach (var sessionId in deletedSessionIds)
            {
                pendingSessionRefreshIds.Remove(sessionId);
                pendingSessionRefreshSnapshots.Remove(sessionId);
            }

            sessionsChanged = isCollectionRefreshPending;
            isCollectionRefreshPending = false;
            appSummariesChanged = isAppSummaryRefreshPending;
            isAppSummaryRefreshPending = false;
        }

        var deletedSessions = false;
        foreach (var sessionId in deletedSessionIds)
        {
            if (!sessionById.Remove(sessionId))
            {
                continue;
            }

            UntrackLoadedSessionContent(sessionId);
            deletedSessions = true;
        }

        if (deletedSessions || sessionsChanged)
        {
            Changed?.Invoke(this, EventArgs.Empty);
        }

        if (deletedSessions || appSummariesChanged)
        {
            AppSummariesChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Result of UpsertSession; AppSummariesChanged true always implies SessionsChanged true,
    /// because the first is part of the second's expression.
    /// </summary>
    private readonly record struct SessionUpsertImpact(bool SessionsChanged, bool AppSummariesChanged);

    /// <summary>
    /// Merges consecutive batches from one stream into one. Entries are concatenated, and counts
    /// keep the maximum, so batches with StreamEntryCount 40 and 45 merge into one batch with count
    /// 45.
    /// </summary>
    private sealed class PendingSessionLogBatch
    {
        private readonly string sessionId;
        private readonly string appId;
        private readonly string streamId;
        private readonly List<LogEntry> entries = [];
        private int streamEntryCount;
        private int totalEntryCount;

        public PendingSessionLogBatch(SessionLogBatchEventArgs batch)
        {
            sessionId = batch.SessionId;
            appId = batch.AppId;
            streamId = batch.StreamId;
            entries.AddRange(batch.Entries);
            streamEntryCount = batch.StreamEntryCount;
            totalEntryCount = batch.TotalEntryCount;
        }

        /// <summary>
        /// Merging needs session, app and stream ids to match ordinally.
        /// </summary>
        public bool CanAppend(SessionLogBatchEventArgs batch)
        {
            return string.Equals(sessionId, batch.SessionId, StringComparison.Ordinal)
                && string.Equals(appId, batch.AppId, StringComparison.Ordinal)
                && string.Equals(streamId, batch.StreamId, StringComparison.Ordinal);
        }

        public void Append(SessionLogBatchEventArgs batch)
        {
            entries.AddRange(batch.Entries);
            streamEntryCount = Math.Max(streamEntryCount, batch.StreamEntryCount);
            totalEntryCount = Math.Max(totalEntryCount, batch.TotalEntryCount);
        }

        /// <summary>
        /// Entries are copied into a new array, so later appends do not change the event args
        /// already produced.
        /// </summary>
        public SessionLogBatchEventArgs ToEventArgs()
        {
            return new SessionLogBatchEventArgs(
                sessionId,
                appId,
                streamId,
                entries.ToArray(),
                streamEntryCount,
                totalEntryCount);
        }
    }

    /// <summary>
    /// Only the last batch of the session is merged into, so interleaved streams A, B, A stay as
    /// three batches and keep their order across streams.
    /// </summary>
    private static void EnqueueLogBatch(
        Dictionary<string, List<PendingSessionLogBatch>> batchesBySessionId,
        SessionLogBatchEventArgs batch)
    {
        if (!batchesBySessionId.TryGetValue(batch.SessionId, out var sessionBatches))
        {
            sessionBatches = [];
            batchesBySessionId[batch.SessionId] = sessionBatches;
        }

        var lastBatch = sessionBatches.Count == 0 ? null : sessionBatches[^1];
        if (lastBatch?.CanAppend(batch) == true)
        {
            lastBatch.Append(batch);
            return;
        }

        sessionBatches.Add(new PendingSessionLogBatch(batch));
    }

    /// <summary>
    /// Ends its scope once: the first DisposeAsync takes one off the owner's depth, and later calls
    /// return a completed task.
    /// </summary>
    private sealed class DeferredCollectionRefreshScope(SessionDataSource owner) : IAsyncDisposable
    {
        private bool disposed;

        public ValueTask DisposeAsync()
        {
            if (disposed)
            {
                return ValueTask.CompletedTask;
            }

            disposed = true;
            return new ValueTask(owner.EndDeferredCollectionRefreshScopeAsync());
        }
    }
}
