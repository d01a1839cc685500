/// <summary>
/// One log line as the device sent it; <see cref="StreamId"/> names the stream it belongs to.
/// </summary>
public sealed record LogEntry
{
    public DateTimeOffset TimestampUtc { get; init; }

    public string StreamId { get; init; } = string.Empty;

    public string? Source { get; init; }

    public string? Tag { get; init; }

    public string Message { get; init; } = string.Empty;

    public string? EventId { get; init; }

    public int? ProcessId { get; init; }

    public int? ThreadId { get; init; }
}

/// <summary>
/// Log levels in the order of the Android log priorities.
/// </summary>
public enum LogPriority
{
    Unknown,
    Verbose,
    Debug,
    Info,
    Warn,
    Error,
    Fatal,
    Silent
}

/// <summary>
/// A log stream of a session (the SDK's own log, logcat, the unified log...) and its entries.
/// </summary>
public sealed record SessionLogStream
{
    public required string StreamId { get; init; }

    public string Kind { get; init; } = string.Empty;

    public string DisplayName { get; init; } = string.Empty;

    public string Status { get; init; } = string.Empty;

    public int TotalEntryCount { get; init; }

    public IReadOnlyList<LogEntry> Entries { get; init; } = [];
}

/// <summary>
/// Helpers that keep a session's log streams and its flat log list in step.
/// </summary>
public static class SessionLogStreams
{
    public const string DefaultStreamId = "sdk";

    /// <summary>
    /// Gives every stream its entries: a stream that carries none takes the flat logs with its id,
    /// and logs of an id no stream describes get a stream of their own. "sdk" sorts first.
    /// </summary>
    public static IReadOnlyList<SessionLogStream> Normalize(IReadOnlyList<SessionLogStream> streams, IReadOnlyList<LogEntry> logs)
    {
        var logsByStreamId = logs
            .Select(entry => string.IsNullOrWhiteSpace(entry.StreamId) ? WithStreamId(entry, DefaultStreamId) : entry)
            .GroupBy(entry => entry.StreamId, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => (IReadOnlyList<LogEntry>)group.ToArray(), StringComparer.Ordinal);
        var result = new Dictionary<string, SessionLogStream>(StringComparer.Ordinal);
        foreach (var stream in streams)
        {
            var entries = stream.Entries.Count > 0
                ? stream.Entries
                : logsByStreamId.GetValueOrDefault(stream.StreamId, []);
            result[stream.StreamId] = stream with
            {
                Entries = entries,
                TotalEntryCount = Math.Max(stream.TotalEntryCount, entries.Count)
            };
        }

        foreach (var (streamId, entries) in logsByStreamId)
        {
            if (!result.ContainsKey(streamId))
            {
                result[streamId] = new SessionLogStream
                {
                    StreamId = streamId,
                    Kind = streamId == DefaultStreamId ? "melreto.sdk" : "imported.log",
                    DisplayName = streamId == DefaultStreamId ? "Melreto SDK" : streamId,
                    Entries = entries,
                    TotalEntryCount = entries.Count
                };
            }
        }

        return result.Values
            .OrderBy(stream => stream.StreamId == DefaultStreamId ? 0 : 1)
            .ThenBy(stream => stream.DisplayName, StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>
    /// All entries of all streams, each stamped with its stream id, in time order.
    /// </summary>
    public static IEnumerable<LogEntry> Flatten(IEnumerable<SessionLogStream> streams) =>
        streams
            .SelectMany(stream => stream.Entries.Select(entry => WithStreamId(entry, stream.StreamId)))
            .OrderBy(entry => entry.TimestampUtc);

    public static LogEntry WithStreamId(LogEntry entry, string streamId) =>
        string.Equals(entry.StreamId, streamId, StringComparison.Ordinal) ? entry : entry with { StreamId = streamId };
}

/// <summary>
/// Log entries that arrived for one stream of a live session. The counts are the stream's and the
/// session's entry totals after this batch.
/// </summary>
public sealed class SessionLogBatchEventArgs(
    string sessionId,
    string appId,
    string streamId,
    IReadOnlyList<LogEntry> entries,
    int streamEntryCount,
    int totalEntryCount) : EventArgs
{
    public string SessionId { get; } = sessionId;

    public string AppId { get; } = appId;

    public string StreamId { get; } = streamId;

    public IReadOnlyList<LogEntry> Entries { get; } = entries;

    public int StreamEntryCount { get; } = streamEntryCount;

    public int TotalEntryCount { get; } = totalEntryCount;
}
