/*
 * Stores sessions on disk and serves them to the runtime. EnsureSessionsLoaded scans the captures
 * root once, on the first lookup or listing, and registers a StoredSession for each folder that
 * holds a session file. Every read or change of that state happens under sessionGate. Edits go
 * through UpdateStoredSession, whose callback rewrites summary or content files; it then refreshes
 * the folder size and raises SessionUpdated outside the lock. GetContent and CacheContent keep the
 * loaded content in a most-recently-used list. Compose merges summary and content into the
 * snapshot callers see, and Summarize strips the content out again. Trimming, extraction, import
 * and export rewrite, copy or archive whole session folders.
 */
using System.IO.Compression;
using System.Text.Json;

namespace Melreto.Host;

// The session store: one folder per app and session under the captures root (see SessionFolder).
// Summaries of all sessions stay in memory; the content of the most recently used ones is cached.
public sealed partial class HostRuntime
{
    /// <summary>
    /// Caching an eleventh session's content frees the Content of the least recently used one; its
    /// summary stays.
    /// </summary>
    private const int MaximumCachedContentCount = 10;

    /// <summary>
    /// This lock guards sessionsById, cachedContents, sessionsLoaded and the mutable fields of each
    /// StoredSession.
    /// </summary>
    private readonly object sessionGate = new();
    /// <summary>
    /// Keys compare ordinally, and TryFind trims the id before looking it up.
    /// </summary>
    private readonly Dictionary<string, StoredSession> sessionsById = new(StringComparer.Ordinal);
    /// <summary>
    /// The first node is the least recently used and the last the most recent. Each StoredSession
    /// keeps its own node, so it can be unlinked without a search.
    /// </summary>
    private readonly LinkedList<StoredSession> cachedContents = [];
    /// <summary>
    /// This is set to true once the scan starts and is never reset, so later sessions enter only
    /// through Register.
    /// </summary>
    private bool sessionsLoaded;

    public event EventHandler<AppSessionSnapshot>? SessionUpdated;

    /// <summary>
    /// Log entries that arrived for a live session.
    /// </summary>
    public event EventHandler<SessionLogBatchEventArgs>? SessionLogsAdded;

    public event EventHandler<string>? SessionDeleted;

    private string SessionCapturesRootPath => SessionImageArtifactPath.ResolveSessionCapturesRootPath(ApplicationPaths);

    /// <summary>
    /// Every session without its content, most recently updated first.
    /// </summary>
    public IReadOnlyList<AppSessionSnapshot> GetSessionSummaries()
    {
        lock (sessionGate)
        {
            EnsureSessionsLoaded();
            // The summaries are sorted newest first by LastUpdatedUtc.
            return sessionsById.Values
                .Select(stored => stored.Summary)
                .OrderByDescending(summary => summary.LastUpdatedUtc)
                .ToArray();
        }
    }

    /// <summary>
    /// The session with its content, read from disk unless cached; false when it is unknown or its
    /// files cannot be read.
    /// </summary>
    public bool TryGetSessionSnapshot(string sessionId, out AppSessionSnapshot? snapshot)
    {
        snapshot = null;
        lock (sessionGate)
        {
            if (!TryFind(sessionId, out var stored))
            {
                return false;
            }

            try
            {
                // GetContent may read from disk and marks the content most recently used. A
                // storage failure makes this return false instead of throwing.
                snapshot = Compose(stored, GetContent(stored));
            }
            catch (Exception exception) when (IsStorageFailure(exception))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// The session with the content the runtime already holds in memory; false when none is held.
    /// </summary>
    public bool TryGetSessionLiveContentSnapshot(string sessionId, out AppSessionSnapshot? snapshot)
    {
        lock (sessionGate)
        {
            // This never reads from disk; only content already cached for the session is used.
            snapshot = TryFind(sessionId, out var stored) && stored.Content is { } content ? Compose(stored, content) : null;
        }

        return snapshot is not null;
    }

    public async Task<AppSessionSnapshot?> LoadSessionSnapshotAsync(
        string sessionId,
        IProgress<SessionLoadProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        StoredSession? stored;
        AppSessionSnapshot? content;
        lock (sessionGate)
        {
            // The lock is released before the slow disk read, so other store calls are not blocked
            // while content loads.
            if (!TryFind(sessionId, out stored))
            {
                return null;
            }

            // When content is already cached, the read below is skipped.
            content = stored.Content;
        }

        var summary = stored.Summary;
        // Progress is index/count. For example, stage "Logs" at 2 of 4 reports 0.5 with "Loading
        // logs...", and index equal to count reports 1.0 with "Session content loaded."
        content ??= await Task.Run(
            () => SessionFolder.ReadContent(
                summary,
                stored.DirectoryPath,
                (stage, index, count) => progress?.Report(new SessionLoadProgress(
                    stage,
                    index == count ? "Session content loaded." : $"Loading {stage.ToLowerInvariant()}...",
                    (double)index / count,
                    index == count ? 1 : 0)),
                cancellationToken),
            cancellationToken);
        lock (sessionGate)
        {
            // A session deleted during the load returns null and caches nothing. If another call
            // cached content meanwhile, CacheContent keeps that content.
            return sessionsById.ContainsKey(stored.Summary.SessionId) ? Compose(stored, CacheContent(stored, content)) : null;
        }
    }

    public bool TryGetSessionCacheSizeBytes(string sessionId, out long cacheSizeBytes)
    {
        cacheSizeBytes = 0;
        lock (sessionGate)
        {
            if (!TryFind(sessionId, out var stored))
            {
                return false;
            }

            // The size is recomputed from the folder on each call.
            RefreshCacheSize(stored);
            cacheSizeBytes = stored.Summary.CacheSizeBytes;
            return true;
        }
    }

    /// <summary>
    /// Removes the session's folder; a connected session is not deleted.
    /// </summary>
    public OperationResult DeleteSession(string sessionId)
    {
        // This is checked before taking the lock.
        if (IsSessionConnected(sessionId))
        {
            return OperationResult.Failure("Disconnect the session before deleting it.");
        }

        string deletedSessionId;
        lock (sessionGate)
        {
            if (!TryFind(sessionId, out var stored))
            {
                return NotFound(sessionId);
            }

            try
            {
                if (Directory.Exists(stored.DirectoryPath))
                {
                    // The folder is deleted first. Only after that succeeds is the entry removed,
                    // so a failed delete leaves the session listed.
                    Directory.Delete(stored.DirectoryPath, recursive: true);
                }
            }
            catch (Exception exception) when (IsStorageFailure(exception))
            {
                return OperationResult.Failure($"Unable to delete the session: {exception.Message}");
            }

            deletedSessionId = stored.Summary.SessionId;
            sessionsById.Remove(deletedSessionId);
            Uncache(stored);
        }

        // The event is raised outside the lock, after the entry and its cache node are gone.
        SessionDeleted?.Invoke(this, deletedSessionId);
        return OperationResult.Success("Deleted session.");
    }

    /// <summary>
    /// Saves pinned state, tags and notes; a null <paramref name="name"/> keeps the current name and
    /// a blank one clears it.
    /// </summary>
    public OperationResult UpdateSessionMetadata(string sessionId, bool isPinned, IReadOnlyList<string> tags, string notes, string? name)
    {
        return UpdateStoredSession(sessionId, "Saved session details.", stored =>
        {
            // Blank tags are dropped, the rest trimmed and deduplicated case-insensitively,
            // keeping the first spelling. For example, [" UI", "ui", ""] becomes ["UI"].
            stored.Summary = stored.Summary with
            {
                IsPinned = isPinned,
                Tags = (tags ?? [])
                    .Where(tag => !string.IsNullOrWhiteSpace(tag))
                    .Select(tag => tag.Trim())
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray(),
                Notes = string.IsNullOrWhiteSpace(notes) ? null : notes.Trim(),
                Name = name is null ? stored.Summary.Name : string.IsNullOrWhiteSpace(name) ? null : name.Trim()
            };
            // Only the summary file is rewritten; content files are untouched.
            SessionFolder.WriteSummary(stored.DirectoryPath, stored.Summary);
            return null;
        });
    }

    /// <summary>
    /// Replaces the annotation with the same id, or adds it; a blank id gets a new one.
    /// </summary>
    public OperationResult UpsertSessionAnnotation(string sessionId, SessionAnnotation annotation)
    {
        ArgumentNullException.ThrowIfNull(annotation);
        // The id is trimmed, so " a1" and "a1" replace each other.
        var saved = string.IsNullOrWhiteSpace(annotation.AnnotationId)
            ? annotation with { AnnotationId = Guid.NewGuid().ToString("N") }
            : annotation with { AnnotationId = annotation.AnnotationId.Trim() };
        return UpdateStoredSession(sessionId, "Saved annotation.", stored =>
        {
            // A replaced annotation moves to the end of the list.
            stored.Summary = stored.Summary with
            {
                Annotations = stored.Summary.Annotations
                    .Where(existing => !string.Equals(existing.AnnotationId, saved.AnnotationId, StringComparison.Ordinal))
                    .Append(saved)
                    .ToArray()
            };
            SessionFolder.WriteSummary(stored.DirectoryPath, stored.Summary);
            return null;
        });
    }

    public OperationResult DeleteSessionAnnotation(string sessionId, string annotationId)
    {
        return UpdateStoredSession(sessionId, "Deleted annotation.", stored =>
        {
            var remaining = stored.Summary.Annotations
                .Where(annotation => !string.Equals(annotation.AnnotationId, annotationId?.Trim(), StringComparison.Ordinal))
                .ToArray();
            // Equal counts mean nothing matched. A null or unknown id returns the not-found
            // message and writes nothing.
            if (remaining.Length == stored.Summary.Annotations.Count)
            {
                return "The annotation was not found.";
            }

            stored.Summary = stored.Summary with { Annotations = remaining };
            SessionFolder.WriteSummary(stored.DirectoryPath, stored.Summary);
            return null;
        });
    }

    public OperationResult DeleteSessionAnalysis(string sessionId, string analysisId)
    {
        return UpdateStoredSession(sessionId, "Deleted analysis.", stored =>
        {
            var remaining = stored.Summary.Analyses
                .Where(analysis => !string.Equals(analysis.AnalysisId, analysisId?.Trim(), StringComparison.Ordinal))
                .ToArray();
            // Equal counts mean no analysis matched, so nothing is written.
            if (remaining.Length == stored.Summary.Analyses.Count)
            {
                return "The analysis was not found.";
            }

            stored.Summary = stored.Summary with { Analyses = remaining };
            SessionFolder.WriteSummary(stored.DirectoryPath, stored.Summary);
            return null;
        });
    }

    /// <summary>
    /// Removes what was captured in the range (both ends included), or everything outside it:
    /// logs, samples, screenshots, touches, visual trees, artifacts and the annotations starting
    /// there. The session's start and end move in to what is left.
    /// </summary>
    public OperationResult TrimSessionTimeline(string sessionId, DateTimeOffset startUtc, DateTimeOffset endUtc, SessionTimelineTrimMode mode)
    {
        // An empty or reversed range is rejected before any file is touched.
        if (endUtc <= startUtc)
        {
            return OperationResult.Failure("Select a time range to trim.");
        }

        if (IsSessionConnected(sessionId))
        {
            return OperationResult.Failure("Stop the live session before trimming it.");
        }

        var keepSelected = mode == SessionTimelineTrimMode.KeepSelected;
        return UpdateStoredSession(sessionId, keepSelected ? "Kept only the selected range." : "Removed the selected range.", stored =>
        {
            var full = Compose(stored, GetContent(stored));
            // Removal keeps timestamps whose in-range test differs from keepSelected. For example,
            // with range 10..20 in remove mode, 15 is in range, true differs from false, and it is
            // dropped; 25 is kept.
            var trimmed = FilterTimeline(full, timestamp => keepSelected == IsInRange(timestamp, startUtc, endUtc));
            if (keepSelected)
            {
                // Keeping a range clamps the session bounds to the overlap of the range and the
                // session.
                trimmed = trimmed with { CreatedUtc = Max(full.CreatedUtc, startUtc), LastUpdatedUtc = Min(full.LastUpdatedUtc, endUtc) };
            }
            else if (startUtc <= full.CreatedUtc && endUtc < full.LastUpdatedUtc)
            {
                // A removed range covering the start but not the end moves the start to endUtc.
                // For example, removing 0..30 from a 0..100 session starts it at 30.
                trimmed = trimmed with { CreatedUtc = endUtc };
            }
            else if (endUtc >= full.LastUpdatedUtc && startUtc > full.CreatedUtc)
            {
                // A removed range covering the end moves the end back to startUtc. Removing a
                // middle range, such as 40..60, leaves both bounds unchanged.
                trimmed = trimmed with { LastUpdatedUtc = startUtc };
            }

            // The new summary and content are written before the dropped images, visual-tree
            // payloads and artifact folders are deleted.
            SessionFolder.WriteSummary(stored.DirectoryPath, trimmed);
            SessionFolder.WriteContent(stored.DirectoryPath, trimmed);
            DeleteRemovedFiles(stored.DirectoryPath, full, trimmed);
            stored.Summary = Summarize(trimmed);
            // Content is cleared so that CacheContent's ??= takes the trimmed content instead of
            // keeping the old one.
            stored.Content = null;
            CacheContent(stored, trimmed);
            return null;
        });
    }

    /// <summary>
    /// A new session of the same app holding only what was captured in the range.
    /// </summary>
    public SessionExtractionResult ExtractSessionTimelineRange(string sessionId, DateTimeOffset startUtc, DateTimeOffset endUtc, string? name = null)
    {
        if (endUtc <= startUtc)
        {
            return SessionExtractionResult.Failure("Select a time range to extract.");
        }

        AppSessionSnapshot extracted;
        lock (sessionGate)
        {
            if (!TryFind(sessionId, out var source))
            {
                return SessionExtractionResult.Failure(NotFound(sessionId).Message);
            }

            string? directoryPath = null;
            try
            {
                var full = Compose(source, GetContent(source));
                // The extract gets a new id, is marked historical and unpinned, and drops its
                // analyses; its bounds are clamped like the keep mode of a trim.
                var content = FilterTimeline(full, timestamp => IsInRange(timestamp, startUtc, endUtc)) with
                {
                    SessionId = NewSessionId(),
                    Name = string.IsNullOrWhiteSpace(name) ? $"{full.Name ?? full.ClientName} (extract)".Trim() : name.Trim(),
                    IsPinned = false,
                    IsHistorical = true,
                    CreatedUtc = Max(full.CreatedUtc, startUtc),
                    LastUpdatedUtc = Min(full.LastUpdatedUtc, endUtc),
                    Analyses = []
                };
                // The new folder path comes from the app id and the new session id.
                directoryPath = SessionImageArtifactPath.ResolveSessionDirectoryPath(SessionCapturesRootPath, content.AppId, content.SessionId)!;
                SessionFolder.WriteSummary(directoryPath, content);
                SessionFolder.WriteContent(directoryPath, content);
                // Only files the filtered content refers to are copied: image files, the app icon
                // and artifact folders.
                CopyCapturedFiles(source.DirectoryPath, directoryPath, content);
                var stored = Register(directoryPath, Summarize(content));
                RefreshCacheSize(stored);
                extracted = Compose(stored, CacheContent(stored, content));
            }
            catch (Exception exception) when (IsStorageFailure(exception))
            {
                // A partly written new folder is removed. When the failure came before the path
                // was set, directoryPath is null and nothing is deleted.
                TryDeleteDirectory(directoryPath);
                return SessionExtractionResult.Failure($"Unable to extract the session: {exception.Message}");
            }
        }

        SessionUpdated?.Invoke(this, Summarize(extracted));
        return SessionExtractionResult.Success(extracted, "Extracted the selected range into a new session.");
    }

    /// <summary>
    /// Extracts the time range an annotation covers; named after the annotation unless a name is
    /// given.
    /// </summary>
    public SessionExtractionResult ExtractSessionAnnotationBounds(string sessionId, string annotationId, string? name = null)
    {
        SessionAnnotation? annotation;
        lock (sessionGate)
        {
            // The annotation is looked up under the lock, which is released before
            // ExtractSessionTimelineRange takes it again.
            annotation = TryFind(sessionId, out var stored)
                ? stored.Summary.Annotations.FirstOrDefault(candidate => string.Equals(candidate.AnnotationId, annotationId?.Trim(), StringComparison.Ordinal))
                : null;
        }

        if (annotation is null)
        {
            return SessionExtractionResult.Failure("The annotation was not found.");
        }

        // A missing EndUtc, or one not after StartUtc, is rejected.
        if (annotation.EndUtc is not { } endUtc || endUtc <= annotation.StartUtc)
        {
            return SessionExtractionResult.Failure("The annotation marks a single moment; only an annotation with a time range can be extracted.");
        }

        // A blank name falls back to the annotation's label.
        return ExtractSessionTimelineRange(sessionId, annotation.StartUtc, endUtc, string.IsNullOrWhiteSpace(name) ? annotation.Label : name);
    }

    /// <summary>
    /// Writes the session folder as a zip archive, replacing a file of that name.
    /// </summary>
    public async Task<OperationResult> ExportSessionArchiveAsync(string sessionId, string archiveFilePath, CancellationToken cancellationToken = default)
    {
        string directoryPath;
        lock (sessionGate)
        {
            if (!TryFind(sessionId, out var stored))
            {
                return NotFound(sessionId);
            }

            directoryPath = stored.DirectoryPath;
        }

        try
        {
            var archivePath = Path.GetFullPath(archiveFilePath);
            await Task.Run(
                () =>
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(archivePath)!);
                    // File.Delete does nothing when no file exists, so a first export works too.
                    File.Delete(archivePath);
                    lock (sessionGate)
                    {
                        // The store lock is held while zipping, so no store edit changes the
                        // folder mid-archive; other store calls wait until the zip is written.
                        ZipFile.CreateFromDirectory(directoryPath, archivePath, CompressionLevel.Optimal, includeBaseDirectory: false);
                    }
                },
                cancellationToken);
            return OperationResult.Success($"Exported the session to {archivePath}.");
        }
        catch (Exception exception) when (IsStorageFailure(exception))
        {
            return OperationResult.Failure($"Unable to export the session: {exception.Message}");
        }
    }

    /// <summary>
    /// Adds the session in a zip archive as a new, historical session with a new id, replaying
    /// <paramref name="replaySource"/> when one is given.
    /// </summary>
    public async Task<SessionImportResult> ImportSessionArchiveAsync(
        string archiveFilePath,
        CancellationToken cancellationToken = default,
        SessionReplaySource? replaySource = null)
    {
        // The staging folder sits directly under the captures root and starts with a dot, and
        // EnsureSessionsLoaded skips such folders, so a half-extracted import is never loaded as a
        // session.
        var stagingPath = Path.Combine(SessionCapturesRootPath, ".import-" + Guid.NewGuid().ToString("N"));
        try
        {
            var archived = await Task.Run(
                () =>
                {
                    ZipFile.ExtractToDirectory(archiveFilePath, stagingPath);
                    // An archive without a session file raises InvalidDataException, which the
                    // catch below turns into a failure result.
                    return File.Exists(Path.Combine(stagingPath, SessionFolder.SessionFileName))
                        ? SessionFolder.ReadSummary(stagingPath)
                        : throw new InvalidDataException("The archive holds no session.");
                },
                cancellationToken);
            AppSessionSnapshot imported;
            lock (sessionGate)
            {
                EnsureSessionsLoaded();
                // A new id is always given, so importing the same archive twice yields two
                // separate sessions.
                var summary = archived with
                {
                    SessionId = NewSessionId(),
                    IsHistorical = true,
                    ReplaySource = replaySource ?? archived.ReplaySource
                };
                var directoryPath = SessionImageArtifactPath.ResolveSessionDirectoryPath(SessionCapturesRootPath, summary.AppId, summary.SessionId)!;
                Directory.CreateDirectory(Path.GetDirectoryName(directoryPath)!);
                // The staging folder is moved into place. Afterwards the finally block finds no
                // staging folder to delete; if the move fails, it removes the leftovers.
                Directory.Move(stagingPath, directoryPath);
                // The summary is rewritten because the id and historical flag differ from the
                // archived file.
                SessionFolder.WriteSummary(directoryPath, summary);
                var stored = Register(directoryPath, summary);
                // GetContent reads the imported content at once and caches it.
                imported = Compose(stored, GetContent(stored));
            }

            SessionUpdated?.Invoke(this, Summarize(imported));
            return SessionImportResult.Success(imported, "Imported the session archive.");
        }
        catch (Exception exception) when (IsStorageFailure(exception) || exception is InvalidDataException)
        {
            return SessionImportResult.Failure($"Unable to import the session archive: {exception.Message}");
        }
        finally
        {
            // This runs on success and failure alike.
            TryDeleteDirectory(stagingPath);
        }
    }

    public OperationResult AddSessionVisualTreeSnapshot(string sessionId, SessionVisualTreeSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        var saved = string.IsNullOrWhiteSpace(snapshot.SnapshotId) ? snapshot with { SnapshotId = Guid.NewGuid().ToString("N") } : snapshot;
        return UpdateStoredSession(sessionId, "Saved visual tree snapshot.", stored =>
        {
            // The visual-tree file and the cached content are updated; the summary file is not
            // rewritten.
            var content = GetContent(stored);
            var visualTrees = content.VisualTreeSnapshots
                .Where(existing => !string.Equals(existing.SnapshotId, saved.SnapshotId, StringComparison.Ordinal))
                .Append(saved)
                .ToArray();
            SessionFolder.WriteVisualTrees(stored.DirectoryPath, visualTrees);
            stored.Content = content with { VisualTreeSnapshots = visualTrees };
            return null;
        });
    }

    /// <summary>
    /// Copies the snapshot's files from <paramref name="sourceDirectoryPath"/> into the session.
    /// </summary>
    public OperationResult AddSessionArtifactSnapshot(string sessionId, SessionArtifactSnapshot snapshot, string sourceDirectoryPath)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        if (!Directory.Exists(sourceDirectoryPath))
        {
            return OperationResult.Failure("The artifact snapshot folder was not found.");
        }

        // A blank artifact folder name defaults to the snapshot id.
        var snapshotId = string.IsNullOrWhiteSpace(snapshot.SnapshotId) ? Guid.NewGuid().ToString("N") : snapshot.SnapshotId;
        var saved = snapshot with
        {
            SnapshotId = snapshotId,
            ArtifactDirectoryName = string.IsNullOrWhiteSpace(snapshot.ArtifactDirectoryName) ? snapshotId : snapshot.ArtifactDirectoryName
        };
        return UpdateStoredSession(sessionId, "Saved artifact snapshot.", stored =>
        {
            var content = GetContent(stored);
            // The files are copied before the index is written, so the index never lists an
            // artifact whose copy failed.
            SessionFolder.CopyDirectory(sourceDirectoryPath, SessionFolder.ArtifactDirectoryPath(stored.DirectoryPath, saved));
            var artifacts = content.ArtifactSnapshots
                .Where(existing => !string.Equals(existing.SnapshotId, saved.SnapshotId, StringComparison.Ordinal))
                .Append(saved)
                .ToArray();
            SessionFolder.WriteArtifactIndex(stored.DirectoryPath, artifacts);
            stored.Content = content with { ArtifactSnapshots = artifacts };
            return null;
        });
    }

    /// <summary>
    /// Runs <paramref name="update"/> on the session under the store's lock, then raises
    /// <see cref="SessionUpdated"/>. The update returns an error message, or null when it succeeded.
    /// </summary>
    private OperationResult UpdateStoredSession(string sessionId, string successMessage, Func<StoredSession, string?> update)
    {
        AppSessionSnapshot summary;
        lock (sessionGate)
        {
            if (!TryFind(sessionId, out var stored))
            {
                return NotFound(sessionId);
            }

            try
            {
                // The callback reports expected failures by returning a message, and storage
                // failures by throwing; both stop before the size refresh.
                if (update(stored) is { } error)
                {
                    return OperationResult.Failure(error);
                }

                // The size is refreshed only after a successful update, so the raised summary
                // carries the folder's current byte count.
                RefreshCacheSize(stored);
            }
            catch (Exception exception) when (IsStorageFailure(exception))
            {
                return OperationResult.Failure($"Unable to update the session: {exception.Message}");
            }

            summary = stored.Summary;
        }

        SessionUpdated?.Invoke(this, summary);
        return OperationResult.Success(successMessage);
    }

    private void EnsureSessionsLoaded()
    {
        lock (sessionGate)
        {
            if (sessionsLoaded)
            {
                return;
            }

            // The flag is set before scanning, so a missing root or unreadable folders are not
            // rescanned. The lock is reentrant, so callers already holding sessionGate can call
            // this.
            sessionsLoaded = true;
            if (!Directory.Exists(SessionCapturesRootPath))
            {
                return;
            }

            // The scan covers two levels, app folders and then session folders; app-level folders
            // whose names begin with a dot are skipped.
            var sessionDirectories = Directory.EnumerateDirectories(SessionCapturesRootPath)
                .Where(appDirectory => !Path.GetFileName(appDirectory).StartsWith('.'))
                .SelectMany(Directory.EnumerateDirectories)
                .Where(directory => File.Exists(Path.Combine(directory, SessionFolder.SessionFileName)));
            foreach (var directoryPath in sessionDirectories)
            {
                try
                {
                    var summary = SessionFolder.ReadSummary(directoryPath);
                    // When two folders share a session id, the first one enumerated wins.
                    if (!sessionsById.ContainsKey(summary.SessionId))
                    {
                        // A session that an earlier run left connected (it ended without closing it) is closed now.
                        Register(directoryPath, summary.Status == "Connected"
                            ? summary with { Status = "Closed", LogStreams = summary.LogStreams.Select(stream => stream with { Status = "Ended" }).ToArray() }
                            : summary);
                    }
                }
                catch (Exception exception) when (IsStorageFailure(exception))
                {
                    // A folder whose session.json cannot be read is no session; it stays on disk.
                }
            }
        }
    }

    /// <summary>
    /// Each lookup makes sure the store is loaded; blank ids never match.
    /// </summary>
    private bool TryFind(string sessionId, out StoredSession stored)
    {
        EnsureSessionsLoaded();
        stored = null!;
        return !string.IsNullOrWhiteSpace(sessionId) && sessionsById.TryGetValue(sessionId.Trim(), out stored!);
    }

    private StoredSession Register(string directoryPath, AppSessionSnapshot summary)
    {
        var stored = new StoredSession(directoryPath, summary);
        // Registering an existing id replaces its entry.
        sessionsById[summary.SessionId] = stored;
        return stored;
    }

    /// <summary>
    /// Cached content is reused, otherwise it is read from disk; either way it becomes most
    /// recently used.
    /// </summary>
    private AppSessionSnapshot GetContent(StoredSession stored) =>
        CacheContent(stored, stored.Content ?? SessionFolder.ReadContent(stored.Summary, stored.DirectoryPath));

    /// <summary>
    /// Keeps the content already cached for the session, else caches <paramref name="content"/>;
    /// marks it most recently used and drops the least recently used beyond the limit.
    /// </summary>
    private AppSessionSnapshot CacheContent(StoredSession stored, AppSessionSnapshot content)
    {
        // Content already cached wins over the argument.
        stored.Content ??= content;
        Uncache(stored);
        stored.CacheNode = cachedContents.AddLast(stored);
        // For example, with ten cached sessions, adding an eleventh unlinks the first node and
        // frees its content.
        while (cachedContents.Count > MaximumCachedContentCount)
        {
            var oldest = cachedContents.First!.Value;
            Uncache(oldest);
            oldest.Content = null;
        }

        return stored.Content;
    }

    private void Uncache(StoredSession stored)
    {
        if (stored.CacheNode is not null)
        {
            cachedContents.Remove(stored.CacheNode);
            stored.CacheNode = null;
        }
    }

    private static void RefreshCacheSize(StoredSession stored) =>
        stored.Summary = stored.Summary with { CacheSizeBytes = SessionFolder.GetDirectorySizeBytes(stored.DirectoryPath) };

    /// <summary>
    /// The summary supplies metadata and annotations, and the content supplies every captured list.
    /// </summary>
    private static AppSessionSnapshot Compose(StoredSession stored, AppSessionSnapshot content) =>
        stored.Summary with
        {
            LogStreams = content.LogStreams,
            Logs = content.Logs,
            MetricChannels = content.MetricChannels,
            Metrics = content.Metrics,
            Images = content.Images,
            Touches = content.Touches,
            VisualTreeSnapshots = content.VisualTreeSnapshots,
            ArtifactSnapshots = content.ArtifactSnapshots
        };

    /// <summary>
    /// Each stream keeps its entry count after losing its entries. For example, a stream with 120
    /// entries gets Entries empty and TotalEntryCount 120.
    /// </summary>
    private static AppSessionSnapshot Summarize(AppSessionSnapshot full) =>
        full with
        {
            LogStreams = full.LogStreams.Select(stream => stream with { Entries = [], TotalEntryCount = stream.Entries.Count }).ToArray(),
            Logs = [],
            MetricChannels = [],
            Metrics = [],
            Images = [],
            Touches = [],
            VisualTreeSnapshots = [],
            ArtifactSnapshots = []
        };

    private static AppSessionSnapshot FilterTimeline(AppSessionSnapshot full, Func<DateTimeOffset, bool> keep)
    {
        var logs = full.Logs.Where(entry => keep(entry.TimestampUtc)).ToArray();
        // Annotations are filtered by StartUtc only. Log streams are emptied and rebuilt from the
        // kept logs through Normalize.
        return full with
        {
            Logs = logs,
            LogStreams = SessionLogStreams.Normalize(full.LogStreams.Select(stream => stream with { Entries = [], TotalEntryCount = 0 }).ToArray(), logs),
            Metrics = full.Metrics.Where(sample => keep(sample.CapturedAtUtc)).ToArray(),
            Images = full.Images.Where(frame => keep(frame.CapturedAtUtc)).ToArray(),
            Touches = full.Touches.Where(touch => keep(touch.CapturedAtUtc)).ToArray(),
            VisualTreeSnapshots = full.VisualTreeSnapshots.Where(tree => keep(tree.CapturedAtUtc)).ToArray(),
            ArtifactSnapshots = full.ArtifactSnapshots.Where(artifact => keep(artifact.CapturedAtUtc)).ToArray(),
            Annotations = full.Annotations.Where(annotation => keep(annotation.StartUtc)).ToArray()
        };
    }

    private static void DeleteRemovedFiles(string directoryPath, AppSessionSnapshot before, AppSessionSnapshot after)
    {
        // Except uses the elements' default equality, so items present in both snapshots keep
        // their files.
        foreach (var frame in before.Images.Except(after.Images))
        {
            File.Delete(Path.Combine(directoryPath, SessionImageArtifactPath.ResolveImageRelativePath(frame)));
        }

        foreach (var visualTree in before.VisualTreeSnapshots.Except(after.VisualTreeSnapshots))
        {
            File.Delete(Path.Combine(directoryPath, SessionFolder.VisualTreePayloadPath(visualTree)));
        }

        foreach (var artifact in before.ArtifactSnapshots.Except(after.ArtifactSnapshots))
        {
            TryDeleteDirectory(SessionFolder.ArtifactDirectoryPath(directoryPath, artifact));
        }
    }

    private static void CopyCapturedFiles(string sourceDirectoryPath, string targetDirectoryPath, AppSessionSnapshot content)
    {
        // The image paths are relative to the session folder, so the same path works for both
        // source and target.
        var files = content.Images.Select(SessionImageArtifactPath.ResolveImageRelativePath);
        if (content.AppIcon is { } appIcon)
        {
            files = files.Append(SessionAppIconArtifactPath.ResolveIconFileName(appIcon));
        }

        // Files missing from the source are skipped.
        foreach (var relativePath in files.Where(path => File.Exists(Path.Combine(sourceDirectoryPath, path))))
        {
            var targetPath = Path.Combine(targetDirectoryPath, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(targetPath)!);
            File.Copy(Path.Combine(sourceDirectoryPath, relativePath), targetPath, overwrite: true);
        }

        foreach (var artifact in content.ArtifactSnapshots)
        {
            var sourcePath = SessionFolder.ArtifactDirectoryPath(sourceDirectoryPath, artifact);
            if (Directory.Exists(sourcePath))
            {
                SessionFolder.CopyDirectory(sourcePath, SessionFolder.ArtifactDirectoryPath(targetDirectoryPath, artifact));
            }
        }
    }

    /// <summary>
    /// Both ends of the range are included.
    /// </summary>
    private static bool IsInRange(DateTimeOffset timestamp, DateTimeOffset startUtc, DateTimeOffset endUtc) =>
        timestamp >= startUtc && timestamp <= endUtc;

    private static DateTimeOffset Max(DateTimeOffset left, DateTimeOffset right) => left > right ? left : right;

    private static DateTimeOffset Min(DateTimeOffset left, DateTimeOffset right) => left < right ? left : right;

    private static string NewSessionId() => Guid.NewGuid().ToString("N");

    private static OperationResult NotFound(string sessionId) =>
        OperationResult.Failure($"Session '{sessionId?.Trim()}' was not found.");

    /// <summary>
    /// These exception types are the ones the store treats as disk or format failures and turns
    /// into failure results.
    /// </summary>
    private static bool IsStorageFailure(Exception exception) =>
        exception is IOException or UnauthorizedAccessException or JsonException or InvalidDataException;

    private static void TryDeleteDirectory(string? directoryPath)
    {
        try
        {
            if (directoryPath is not null && Directory.Exists(directoryPath))
            {
                Directory.Delete(directoryPath, recursive: true);
            }
        }
        catch (Exception exception) when (IsStorageFailure(exception))
        {
            // Left behind; an unreadable leftover folder is skipped when sessions are loaded.
        }
    }

    /// <summary>
    /// DirectoryPath is fixed, while Summary is replaced on each edit. Content is null when not
    /// cached, and CacheNode is set while the session is in cachedContents.
    /// </summary>
    private sealed class StoredSession(string directoryPath, AppSessionSnapshot summary)
    {
        public string DirectoryPath { get; } = directoryPath;

        public AppSessionSnapshot Summary { get; set; } = summary;

        public AppSessionSnapshot? Content { get; set; }

        public LinkedListNode<StoredSession>? CacheNode { get; set; }
    }
}
