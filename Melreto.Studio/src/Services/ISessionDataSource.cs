/*
 * Declares the session store. It gives a snapshot of SessionViewModel items, lookups and async
 * loading, and edits that return OperationResult, extraction or import results. It raises Changed
 * and AppSummariesChanged, and because it extends IDisposable its owner must dispose it.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Melreto.Host;
using Melreto.Studio.ViewModels;

namespace Melreto.Studio.Services;

internal interface ISessionDataSource : IDisposable
{
    event EventHandler Changed;
    event EventHandler AppSummariesChanged;

    IReadOnlyList<SessionViewModel> GetSnapshot();

    void Initialize();

    void RefreshSessionCacheSizes();

    bool TryGetSession(string sessionId, out SessionViewModel session);

    /// <summary>
    /// This overload adds the ensureLoaded flag; the two-argument overload takes no such choice.
    /// </summary>
    bool TryGetSession(string sessionId, bool ensureLoaded, out SessionViewModel session);

    /// <summary>
    /// Load progress is reported through an optional IProgress&lt;SessionLoadProgress&gt;, and the
    /// call can be cancelled.
    /// </summary>
    Task<SessionViewModel> LoadSessionAsync(
        string sessionId,
        IProgress<global::SessionLoadProgress> progress = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns an IAsyncDisposable scope. The scope ends when the caller disposes it, usually with
    /// await using.
    /// </summary>
    IAsyncDisposable BeginDeferredCollectionRefreshScope();

    OperationResult DeleteSession(string sessionId);

    OperationResult ForceDisconnectSession(string sessionId);

    OperationResult UpdateSessionMetadata(
        string sessionId,
        bool isPinned,
        IReadOnlyList<string> tags,
        string notes,
        string name);

    OperationResult UpdateSessionPinnedState(string sessionId, bool isPinned);

    OperationResult UpsertSessionAnnotation(string sessionId, global::SessionAnnotation annotation);

    OperationResult DeleteSessionAnnotation(string sessionId, string annotationId);

    OperationResult DeleteSessionAnalysis(string sessionId, string analysisId);

    /// <summary>
    /// The SessionTimelineTrimMode value selects how the range from startUtc to endUtc is applied.
    /// </summary>
    OperationResult TrimSessionTimeline(
        string sessionId,
        DateTimeOffset startUtc,
        DateTimeOffset endUtc,
        SessionTimelineTrimMode mode);

    /// <summary>
    /// Returns a SessionExtractionResult instead of an OperationResult. The name is optional and
    /// defaults to null.
    /// </summary>
    SessionExtractionResult ExtractSessionTimelineRange(
        string sessionId,
        DateTimeOffset startUtc,
        DateTimeOffset endUtc,
        string name = null);

    /// <summary>
    /// Takes its bounds from an annotation id rather than from explicit times, and returns the same
    /// result type as ExtractSessionTimelineRange.
    /// </summary>
    SessionExtractionResult ExtractSessionAnnotationBounds(
        string sessionId,
        string annotationId,
        string name = null);

    Task<OperationResult> ExportSessionArchiveAsync(
        string sessionId,
        string archiveFilePath,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Here the cancellation token comes before the optional replaySource, so passing a replay
    /// source needs a token argument or a named argument.
    /// </summary>
    Task<SessionImportResult> ImportSessionArchiveAsync(
        string archiveFilePath,
        CancellationToken cancellationToken = default,
        global::SessionReplaySource replaySource = null);
}
