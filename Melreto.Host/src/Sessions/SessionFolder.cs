using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Melreto.Pairing.Models;

namespace Melreto.Host;

/// <summary>
/// Reads and writes one session folder. <c>session.json</c> holds the metadata and the log stream
/// descriptors; annotations, analyses, the device profile, logs, metric channels, images, touches
/// and visual trees have a JSON file each; samples lie in <c>telemetry/samples.csv</c>
/// (ticks,channel,value), screenshots in <c>images/</c>, visual tree payloads in
/// <c>visual-trees/</c> and artifact snapshots in <c>artifacts/</c> with their index.
/// </summary>
internal static class SessionFolder
{
    public const string SessionFileName = "session.json";
    private const string LogsFileName = "logs.json";
    private const string DeviceProfileFileName = "device-profile.json";
    private const string AnalysesFileName = "analyses.json";
    private const string AnnotationsFileName = "annotations.json";
    private const string ImagesFileName = "images.json";
    private const string TouchesFileName = "touches.json";
    private const string MetricChannelsFileName = "metric-channels.json";
    private const string SamplesFilePath = "telemetry/samples.csv";
    private const string VisualTreesFileName = "visual-trees.json";
    private const string VisualTreesDirectoryName = "visual-trees";
    private const string ArtifactsDirectoryName = "artifacts";
    private const string ArtifactIndexFileName = "index.json";

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// The metadata, device profile, annotations and analyses, with empty content lists.
    /// </summary>
    public static AppSessionSnapshot ReadSummary(string directoryPath)
    {
        var document = ReadJson<SessionDocument>(directoryPath, SessionFileName)
            ?? throw new InvalidDataException($"{SessionFileName} is empty.");
        var deviceProfilePath = Path.Combine(directoryPath, DeviceProfileFileName);
        var deviceProfileJson = File.Exists(deviceProfilePath) ? File.ReadAllText(deviceProfilePath) : null;
        return new AppSessionSnapshot
        {
            SessionId = document.SessionId,
            AppId = document.AppId,
            ClientName = document.ClientName ?? string.Empty,
            RemoteAddress = document.RemoteAddress ?? string.Empty,
            ConfigId = document.ConfigId,
            ProcessSessionId = document.ProcessSessionId,
            Name = document.Name,
            Notes = document.Notes,
            Tags = document.Tags ?? [],
            IsPinned = document.IsPinned,
            Status = document.Status,
            IsHistorical = document.IsHistorical,
            CreatedUtc = document.CreatedUtc,
            LastUpdatedUtc = document.LastUpdatedUtc,
            AppState = document.AppState,
            AppStateChangedUtc = document.AppStateChangedUtc,
            Author = document.Author ?? SessionCaptureAuthorMetadata.Empty,
            ReplaySource = document.ReplaySource,
            CustomProperties = document.CustomProperties,
            AppIcon = document.AppIcon,
            LogStreams = document.LogStreams ?? [],
            DeviceProfileJson = deviceProfileJson,
            DeviceProfile = ParseDeviceProfile(deviceProfileJson),
            Annotations = ReadJson<SessionAnnotation[]>(directoryPath, AnnotationsFileName) ?? [],
            Analyses = ReadJson<SessionAnalysisRecord[]>(directoryPath, AnalysesFileName) ?? [],
            CacheSizeBytes = GetDirectorySizeBytes(directoryPath)
        };
    }

    /// <summary>
    /// The summary with its captured content read from the folder, stage by stage.
    /// </summary>
    public static AppSessionSnapshot ReadContent(
        AppSessionSnapshot summary,
        string directoryPath,
        Action<string, int, int>? reportStage = null,
        CancellationToken cancellationToken = default)
    {
        const int stageCount = 5;
        reportStage?.Invoke("Logs", 0, stageCount);
        var logs = ReadJson<LogEntry[]>(directoryPath, LogsFileName) ?? [];
        cancellationToken.ThrowIfCancellationRequested();
        reportStage?.Invoke("Telemetry", 1, stageCount);
        var channels = ReadJson<SessionMetricChannel[]>(directoryPath, MetricChannelsFileName) ?? [];
        var samples = ReadSamples(Path.Combine(directoryPath, SamplesFilePath));
        cancellationToken.ThrowIfCancellationRequested();
        reportStage?.Invoke("Screenshots and touches", 2, stageCount);
        var images = ReadJson<SessionImageFrame[]>(directoryPath, ImagesFileName) ?? [];
        var touches = ReadJson<SessionTouchInputRecord[]>(directoryPath, TouchesFileName) ?? [];
        cancellationToken.ThrowIfCancellationRequested();
        reportStage?.Invoke("Visual trees", 3, stageCount);
        var visualTrees = (ReadJson<SessionVisualTreeSnapshot[]>(directoryPath, VisualTreesFileName) ?? [])
            .Select(snapshot => snapshot with { Payload = ReadJson<JsonObject>(directoryPath, VisualTreePayloadPath(snapshot)) })
            .ToArray();
        cancellationToken.ThrowIfCancellationRequested();
        reportStage?.Invoke("Artifacts", 4, stageCount);
        var artifacts = ReadJson<SessionArtifactSnapshot[]>(directoryPath, Path.Combine(ArtifactsDirectoryName, ArtifactIndexFileName)) ?? [];
        reportStage?.Invoke("Complete", stageCount, stageCount);
        return summary with
        {
            Logs = logs,
            LogStreams = SessionLogStreams.Normalize(summary.LogStreams.Select(StreamDescriptor).ToArray(), logs),
            MetricChannels = channels,
            Metrics = samples,
            Images = images,
            Touches = touches,
            VisualTreeSnapshots = visualTrees,
            ArtifactSnapshots = artifacts
        };
    }

    public static void WriteSummary(string directoryPath, AppSessionSnapshot snapshot)
    {
        Directory.CreateDirectory(directoryPath);
        WriteJson(directoryPath, SessionFileName, new SessionDocument
        {
            SessionId = snapshot.SessionId,
            AppId = snapshot.AppId,
            ClientName = snapshot.ClientName,
            RemoteAddress = snapshot.RemoteAddress,
            ConfigId = snapshot.ConfigId,
            ProcessSessionId = snapshot.ProcessSessionId,
            Name = snapshot.Name,
            Notes = snapshot.Notes,
            Tags = snapshot.Tags,
            IsPinned = snapshot.IsPinned,
            Status = snapshot.Status,
            IsHistorical = snapshot.IsHistorical,
            CreatedUtc = snapshot.CreatedUtc,
            LastUpdatedUtc = snapshot.LastUpdatedUtc,
            AppState = snapshot.AppState,
            AppStateChangedUtc = snapshot.AppStateChangedUtc,
            Author = snapshot.Author,
            ReplaySource = snapshot.ReplaySource,
            CustomProperties = snapshot.CustomProperties,
            AppIcon = snapshot.AppIcon,
            LogStreams = snapshot.LogStreams.Select(StreamDescriptor).ToArray()
        });
        WriteJson(directoryPath, AnnotationsFileName, snapshot.Annotations);
        WriteJson(directoryPath, AnalysesFileName, snapshot.Analyses);
        if (snapshot.DeviceProfileJson is not null)
        {
            File.WriteAllText(Path.Combine(directoryPath, DeviceProfileFileName), snapshot.DeviceProfileJson);
        }
    }

    /// <summary>
    /// Writes the content lists and the visual tree payloads; screenshot and artifact files are
    /// the caller's to copy or delete.
    /// </summary>
    public static void WriteContent(string directoryPath, AppSessionSnapshot snapshot)
    {
        WriteJson(directoryPath, LogsFileName, snapshot.Logs);
        WriteJson(directoryPath, MetricChannelsFileName, snapshot.MetricChannels);
        WriteSamples(Path.Combine(directoryPath, SamplesFilePath), snapshot.Metrics);
        WriteJson(directoryPath, ImagesFileName, snapshot.Images);
        WriteJson(directoryPath, TouchesFileName, snapshot.Touches);
        WriteVisualTrees(directoryPath, snapshot.VisualTreeSnapshots);
        WriteArtifactIndex(directoryPath, snapshot.ArtifactSnapshots);
    }

    public static void WriteLogs(string directoryPath, IReadOnlyList<LogEntry> logs) => WriteJson(directoryPath, LogsFileName, logs);

    public static void WriteImages(string directoryPath, IReadOnlyList<SessionImageFrame> images) => WriteJson(directoryPath, ImagesFileName, images);

    public static void AppendSamples(string directoryPath, IReadOnlyList<SessionMetricSample> samples)
    {
        var path = Path.Combine(directoryPath, SamplesFilePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.AppendAllLines(path, samples.Select(FormatSample));
    }

    public static void WriteVisualTrees(string directoryPath, IReadOnlyList<SessionVisualTreeSnapshot> visualTrees)
    {
        WriteJson(directoryPath, VisualTreesFileName, visualTrees.Select(tree => tree with { Payload = null }));
        foreach (var visualTree in visualTrees.Where(tree => tree.Payload is not null))
        {
            WriteJson(directoryPath, VisualTreePayloadPath(visualTree), visualTree.Payload);
        }
    }

    public static void WriteArtifactIndex(string directoryPath, IReadOnlyList<SessionArtifactSnapshot> artifacts) =>
        WriteJson(directoryPath, Path.Combine(ArtifactsDirectoryName, ArtifactIndexFileName), artifacts);

    public static void CopyDirectory(string sourcePath, string targetPath)
    {
        Directory.CreateDirectory(targetPath);
        foreach (var file in Directory.EnumerateFiles(sourcePath))
        {
            File.Copy(file, Path.Combine(targetPath, Path.GetFileName(file)), overwrite: true);
        }

        foreach (var directory in Directory.EnumerateDirectories(sourcePath))
        {
            CopyDirectory(directory, Path.Combine(targetPath, Path.GetFileName(directory)));
        }
    }

    public static string VisualTreePayloadPath(SessionVisualTreeSnapshot snapshot) =>
        Path.Combine(VisualTreesDirectoryName, SessionImageArtifactPath.ToPathSegment(snapshot.SnapshotId) + ".json");

    public static string ArtifactDirectoryPath(string directoryPath, SessionArtifactSnapshot snapshot) =>
        Path.Combine(directoryPath, ArtifactsDirectoryName, SessionImageArtifactPath.ToPathSegment(snapshot.ArtifactDirectoryName));

    public static long GetDirectorySizeBytes(string directoryPath) =>
        Directory.Exists(directoryPath)
            ? new DirectoryInfo(directoryPath).EnumerateFiles("*", SearchOption.AllDirectories).Sum(file => file.Length)
            : 0L;

    private static SessionLogStream StreamDescriptor(SessionLogStream stream) =>
        stream with { Entries = [], TotalEntryCount = Math.Max(stream.TotalEntryCount, stream.Entries.Count) };

    private static DeviceAppProfile? ParseDeviceProfile(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize<DeviceAppProfile>(json, JsonOptions);
        }
        catch (JsonException)
        {
            // The raw text stays in DeviceProfileJson, which the Studio shows as a fallback.
            return null;
        }
    }

    private static T? ReadJson<T>(string directoryPath, string relativePath)
    {
        var path = Path.Combine(directoryPath, relativePath);
        if (!File.Exists(path))
        {
            return default;
        }

        using var stream = File.OpenRead(path);
        return JsonSerializer.Deserialize<T>(stream, JsonOptions);
    }

    private static void WriteJson<T>(string directoryPath, string relativePath, T value)
    {
        var path = Path.Combine(directoryPath, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var stream = File.Create(path);
        JsonSerializer.Serialize(stream, value, JsonOptions);
    }

    private static SessionMetricSample[] ReadSamples(string path)
    {
        if (!File.Exists(path))
        {
            return [];
        }

        return File.ReadLines(path)
            .Select(line => line.Split(','))
            .Where(fields => fields.Length == 3)
            .Select(fields => new SessionMetricSample(
                byte.Parse(fields[1], CultureInfo.InvariantCulture),
                new DateTimeOffset(long.Parse(fields[0], CultureInfo.InvariantCulture), TimeSpan.Zero),
                long.Parse(fields[2], CultureInfo.InvariantCulture)))
            .ToArray();
    }

    private static void WriteSamples(string path, IReadOnlyList<SessionMetricSample> samples)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllLines(path, samples.Select(FormatSample));
    }

    private static string FormatSample(SessionMetricSample sample) =>
        string.Create(CultureInfo.InvariantCulture, $"{sample.CapturedAtUtc.UtcTicks},{sample.ChannelId},{sample.Value}");

    private sealed record SessionDocument
    {
        public required string SessionId { get; init; }

        public required string AppId { get; init; }

        public string? ClientName { get; init; }

        public string? RemoteAddress { get; init; }

        public string? ConfigId { get; init; }

        public string? ProcessSessionId { get; init; }

        public string? Name { get; init; }

        public string? Notes { get; init; }

        public IReadOnlyList<string>? Tags { get; init; }

        public bool IsPinned { get; init; }

        public string? Status { get; init; }

        public bool IsHistorical { get; init; }

        public DateTimeOffset CreatedUtc { get; init; }

        public DateTimeOffset LastUpdatedUtc { get; init; }

        public AppLifecycleState AppState { get; init; }

        public DateTimeOffset? AppStateChangedUtc { get; init; }

        public SessionCaptureAuthorMetadata? Author { get; init; }

        public SessionReplaySource? ReplaySource { get; init; }

        public JsonObject? CustomProperties { get; init; }

        public SessionAppIcon? AppIcon { get; init; }

        public IReadOnlyList<SessionLogStream>? LogStreams { get; init; }
    }
}
