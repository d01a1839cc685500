using System.Text.Json;
using System.Text.Json.Nodes;
using Melreto.Infrastructure;
using Melreto.Pairing.Models;

namespace Melreto.Host;

// Live capture: what a connected agent sends is written into its session folder as it arrives.
public sealed partial class HostRuntime
{
    private const string TextCaptureStreamId = "text-capture";

    private async Task HandleAgentMessageAsync(AgentConnection connection, string type, JsonObject payload)
    {
        if (type == "session.register")
        {
            var sessionId = RegisterLiveSession(connection, payload);
            await connection.ReplyAsync("session.registered", payload, new JsonObject { ["sessionId"] = sessionId });
            return;
        }

        if (connection.SessionId.Length == 0)
        {
            return;
        }

        switch (type)
        {
            case "session.logs":
                AppendLiveLogs(connection, SessionLogStreams.DefaultStreamId, (payload["entries"] as JsonArray ?? []).OfType<JsonObject>().Select(ToLogEntry).ToArray());
                break;
            case "session.metrics":
                var samples = (payload["samples"] as JsonArray ?? []).OfType<JsonObject>()
                    .Select(sample => new SessionMetricSample(
                        sample["channelId"]!.GetValue<byte>(),
                        Time(sample, "capturedAtUtc"),
                        sample["value"]!.GetValue<long>()))
                    .ToArray();
                UpdateStoredSession(connection.SessionId, "Recorded metrics.", stored =>
                {
                    var content = GetContent(stored);
                    SessionFolder.AppendSamples(stored.DirectoryPath, samples);
                    stored.Content = content with { Metrics = [.. content.Metrics, .. samples] };
                    return TouchLiveSession(stored);
                });
                break;
            case "session.lifecycle":
                SetLiveAppState(connection, Enum.TryParse<AppLifecycleState>(Text(payload, "state"), true, out var state) ? state : AppLifecycleState.Unknown);
                break;
            case "session.screenshot":
                AddLiveImage(connection, payload);
                SessionCaptureEventOccurred?.Invoke(this, new HostRuntimeSessionCaptureEvent(HostRuntimeSessionCaptureEventKind.SessionSnapshotReceived, connection.SessionId, connection.AppId));
                break;
            case "session.text":
                var text = Text(payload, "text");
                AppendLiveLogs(connection, TextCaptureStreamId, [new LogEntry { TimestampUtc = Time(payload, "capturedAtUtc"), Tag = "TEXT", Message = text }]);
                SessionCaptureEventOccurred?.Invoke(this, new HostRuntimeSessionCaptureEvent(HostRuntimeSessionCaptureEventKind.TextCaptureReceived, connection.SessionId, connection.AppId));
                break;
            case "session.clipboard_image":
                AddLiveImage(connection, payload);
                SessionTransferEventOccurred?.Invoke(this, new HostRuntimeSessionTransferEvent(HostRuntimeSessionTransferKind.RemoteClipboardImageReceived, connection.SessionId, connection.AppId));
                break;
            case "session.artifact":
                AddLiveArtifact(connection, payload);
                break;
            case "session.discard":
                DiscardLiveSession(connection);
                break;
        }
    }

    /// <summary>Creates the session folder for a newly connected app and lists it as connected.</summary>
    private string RegisterLiveSession(AgentConnection connection, JsonObject payload)
    {
        if (connection.SessionId.Length > 0 && agentConnections.TryRemove(KeyValuePair.Create(connection.SessionId, connection)))
        {
            EndLiveSession(connection);
        }

        var now = DateTimeOffset.UtcNow;
        var profileJson = payload["profile"]?.ToJsonString();
        var session = new AppSessionSnapshot
        {
            SessionId = NewSessionId(),
            AppId = connection.AppId,
            ClientName = Text(payload, "clientName"),
            RemoteAddress = connection.RemoteAddress,
            ConfigId = connection.ConfigId,
            Status = "Connected",
            CreatedUtc = now,
            LastUpdatedUtc = now,
            DeviceProfileJson = profileJson,
            DeviceProfile = profileJson is null ? null : JsonSerializer.Deserialize<DeviceAppProfile>(profileJson, JsonUtil.Compact),
            LogStreams = [new SessionLogStream { StreamId = SessionLogStreams.DefaultStreamId, Kind = "melreto.sdk", DisplayName = "Melreto SDK", Status = "Live" }],
            MetricChannels = payload["metricChannels"]?.Deserialize<SessionMetricChannel[]>(JsonUtil.Compact) ?? []
        };
        lock (sessionGate)
        {
            var directoryPath = SessionImageArtifactPath.ResolveSessionDirectoryPath(SessionCapturesRootPath, session.AppId, session.SessionId)!;
            SessionFolder.WriteSummary(directoryPath, session);
            SessionFolder.WriteContent(directoryPath, session);
            CacheContent(Register(directoryPath, Summarize(session)), session);
        }

        connection.SessionId = session.SessionId;
        agentConnections[session.SessionId] = connection;
        SessionUpdated?.Invoke(this, Summarize(session));
        SessionCaptureEventOccurred?.Invoke(this, new HostRuntimeSessionCaptureEvent(HostRuntimeSessionCaptureEventKind.Registered, session.SessionId, session.AppId));
        AppConnectionsChanged?.Invoke(this, EventArgs.Empty);
        return session.SessionId;
    }

    private void AppendLiveLogs(AgentConnection connection, string streamId, IReadOnlyList<LogEntry> entries)
    {
        var stamped = entries.Select(entry => entry with { StreamId = streamId }).ToArray();
        var streamCount = 0;
        var totalCount = 0;
        var result = UpdateStoredSession(connection.SessionId, "Recorded logs.", stored =>
        {
            var content = GetContent(stored);
            var logs = content.Logs.Concat(stamped).ToArray();
            var streams = SessionLogStreams.Normalize(stored.Summary.LogStreams.Select(stream => stream with { Entries = [] }).ToArray(), logs);
            streamCount = streams.First(stream => stream.StreamId == streamId).Entries.Count;
            totalCount = logs.Length;
            SessionFolder.WriteLogs(stored.DirectoryPath, logs);
            stored.Content = content with { Logs = logs, LogStreams = streams };
            stored.Summary = stored.Summary with { LogStreams = streams.Select(stream => stream with { Entries = [], TotalEntryCount = stream.Entries.Count }).ToArray() };
            return TouchLiveSession(stored);
        });
        if (result.IsSuccess)
        {
            SessionLogsAdded?.Invoke(this, new SessionLogBatchEventArgs(connection.SessionId, connection.AppId, streamId, stamped, streamCount, totalCount));
        }
    }

    /// <summary>Records the state and the lifecycle log line the session timeline reads.</summary>
    private void SetLiveAppState(AgentConnection connection, AppLifecycleState state)
    {
        UpdateStoredSession(connection.SessionId, "Recorded the app state.", stored =>
        {
            stored.Summary = stored.Summary with { AppState = state, AppStateChangedUtc = DateTimeOffset.UtcNow };
            return null;
        });
        AppendLiveLogs(connection, SessionLogStreams.DefaultStreamId, [new LogEntry
        {
            TimestampUtc = DateTimeOffset.UtcNow,
            Tag = "LIFECYCLE",
            Message = $"App moved to {state.ToString().ToLowerInvariant()}"
        }]);
        ClientAppStateChanged?.Invoke(this, new HostRuntimeClientAppStateChangedEvent(connection.SessionId, state));
    }

    /// <summary>Stores a base64 image as a screenshot frame of the session.</summary>
    private void AddLiveImage(AgentConnection connection, JsonObject payload)
    {
        var frame = new SessionImageFrame
        {
            FrameId = Text(payload, "frameId") is { Length: > 0 } frameId ? frameId : Guid.NewGuid().ToString("N"),
            CapturedAtUtc = Time(payload, "capturedAtUtc"),
            Width = payload["width"]?.GetValue<int>() ?? 0,
            Height = payload["height"]?.GetValue<int>() ?? 0,
            Format = Text(payload, "format") is { Length: > 0 } format ? format : Text(payload, "mimeType").Replace("image/", string.Empty)
        };
        var bytes = Convert.FromBase64String(Text(payload, "base64"));
        UpdateStoredSession(connection.SessionId, "Recorded a screenshot.", stored =>
        {
            var path = Path.Combine(stored.DirectoryPath, SessionImageArtifactPath.ResolveImageRelativePath(frame));
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllBytes(path, bytes);
            var content = GetContent(stored);
            stored.Content = content with { Images = [.. content.Images, frame] };
            SessionFolder.WriteImages(stored.DirectoryPath, stored.Content.Images);
            return TouchLiveSession(stored);
        });
    }

    /// <summary>An artifact the app sent (artifacts.request) becomes an artifact snapshot of one file.</summary>
    private void AddLiveArtifact(AgentConnection connection, JsonObject payload)
    {
        var artifact = payload["artifact"] as JsonObject ?? new JsonObject();
        var fileName = SessionImageArtifactPath.ToPathSegment(Text(payload, "fileName"));
        var snapshotId = Text(payload, "downloadId") is { Length: > 0 } downloadId ? downloadId : Guid.NewGuid().ToString("N");
        var staging = Path.Combine(ApplicationPaths.ApplicationTempPath, "artifact-transfers", SessionImageArtifactPath.ToPathSegment(snapshotId));
        Directory.CreateDirectory(staging);
        try
        {
            var bytes = Convert.FromBase64String(Text(payload, "base64"));
            File.WriteAllBytes(Path.Combine(staging, fileName), bytes);
            AddSessionArtifactSnapshot(connection.SessionId, new SessionArtifactSnapshot
            {
                SnapshotId = snapshotId,
                CapturedAtUtc = Time(payload, "capturedAtUtc"),
                Source = "app.artifacts",
                RootAlias = Text(artifact, "providerId"),
                RelativePath = fileName,
                Name = Text(artifact, "name") is { Length: > 0 } name ? name : fileName,
                Kind = "file",
                FileCount = 1,
                ByteCount = bytes.Length,
                Entries =
                [
                    new SessionArtifactEntry
                    {
                        Name = fileName,
                        RootAlias = Text(artifact, "providerId"),
                        RelativePath = fileName,
                        SnapshotRelativePath = fileName,
                        Kind = "file",
                        SizeBytes = bytes.Length,
                        FileExtension = Path.GetExtension(fileName).TrimStart('.'),
                        MimeType = Text(artifact, "mimeType"),
                        LastModifiedUtc = Time(payload, "capturedAtUtc").ToString("O"),
                        ArchiveRelativePath = fileName
                    }
                ]
            }, staging);
        }
        finally
        {
            Directory.Delete(staging, recursive: true);
        }
    }

    /// <summary>The app threw its recording away: the session is removed, the link stays.</summary>
    private void DiscardLiveSession(AgentConnection connection)
    {
        var sessionId = connection.SessionId;
        if (!agentConnections.TryRemove(KeyValuePair.Create(sessionId, connection)))
        {
            return;
        }

        connection.SessionId = string.Empty;
        focusedControls.TryRemove(sessionId, out _);
        DeleteSession(sessionId);
        SessionCaptureEventOccurred?.Invoke(this, new HostRuntimeSessionCaptureEvent(HostRuntimeSessionCaptureEventKind.RecordingDiscarded, sessionId, connection.AppId));
        SessionTransferEventOccurred?.Invoke(this, new HostRuntimeSessionTransferEvent(HostRuntimeSessionTransferKind.Removed, sessionId, connection.AppId));
        AppConnectionsChanged?.Invoke(this, EventArgs.Empty);
    }

    private void EndLiveSession(AgentConnection connection)
        => UpdateStoredSession(connection.SessionId, "The app disconnected.", stored =>
        {
            stored.Summary = stored.Summary with
            {
                Status = "Closed",
                LogStreams = stored.Summary.LogStreams.Select(stream => stream with { Status = "Ended" }).ToArray()
            };
            return TouchLiveSession(stored);
        });

    private static string? TouchLiveSession(StoredSession stored)
    {
        stored.Summary = stored.Summary with { LastUpdatedUtc = DateTimeOffset.UtcNow };
        SessionFolder.WriteSummary(stored.DirectoryPath, stored.Summary);
        return null;
    }

    /// <summary>
    /// A log line as the Studio parses it: the message in the compact logcat form
    /// "L/tag(pid): text", whose level letter the log view reads.
    /// </summary>
    private static LogEntry ToLogEntry(JsonObject entry)
    {
        var tag = Text(entry, "tag") is { Length: > 0 } value ? value : "app";
        var level = Text(entry, "level").ToUpperInvariant() switch
        {
            "VERBOSE" => 'V',
            "DEBUG" => 'D',
            "WARN" or "WARNING" => 'W',
            "ERROR" => 'E',
            "FATAL" => 'F',
            _ => 'I'
        };
        var processId = entry["processId"]?.GetValue<int>();
        return new LogEntry
        {
            TimestampUtc = Time(entry, "timestampUtc"),
            Source = "app",
            Tag = tag,
            Message = $"{level}/{tag}({processId ?? 0}): {Text(entry, "message")}",
            ProcessId = processId,
            ThreadId = entry["threadId"]?.GetValue<int>()
        };
    }

    private static DateTimeOffset Time(JsonObject payload, string name)
        => DateTimeOffset.TryParse(Text(payload, name), out var time) ? time.ToUniversalTime() : DateTimeOffset.UtcNow;
}
