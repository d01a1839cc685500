/*
 * Exercises HostRuntime as the resolver composes it from the host assembly, with only the
 * application paths registered, over a temporary folder seeded with two sessions. Start() builds a
 * new resolver and runtime each time. Results read through a fresh Start() therefore show what was
 * saved to disk, not only what one runtime holds in memory. The tests cover listing and loading,
 * start and stop, metadata and annotation persistence, timeline trim, annotation extraction,
 * export and import, delete, and visual-tree and artifact snapshots. They also check that invalid
 * requests fail and leave files and sessions unchanged.
 */
using System.IO.Compression;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using Melreto.Host;
using Melreto.Infrastructure;
using Melreto.Infrastructure.IOC;
using Melreto.Tests.Daemon;

namespace Melreto.Tests.Host;

/// <summary>
/// The host runtime as the resolver builds it from the host assembly, on a temporary folder of
/// sessions written here, called the way SessionDataSource and ToolsViewModel call it. A new
/// resolver on the same folder is the next start of the Studio.
/// </summary>
public sealed class HostRuntimeSessionStoreTests : IDisposable
{
    /// <summary>
    /// Every seeded timestamp is a whole-second offset from this instant, which Seconds turns back
    /// into numbers.
    /// </summary>
    private static readonly DateTimeOffset T0 = new(2025, 3, 1, 12, 0, 0, TimeSpan.Zero);
    private readonly ApplicationPaths paths;
    private readonly string root;

    public HostRuntimeSessionStoreTests()
    {
        var folder = Directory.CreateTempSubdirectory("melreto-host-").FullName;
        paths = new ApplicationPaths(folder, folder, folder);
        root = SessionImageArtifactPath.ResolveSessionCapturesRootPath(paths);
        WriteSession("shop-1", "com.example.shop");
        // notes-1 is written with status "Connected" and so is not historical; the listing test
        // expects it reported as "Closed".
        WriteSession("notes-1", "com.example.notes", status: "Connected");
    }

    public void Dispose() => Directory.Delete(paths.ApplicationDataPath, recursive: true);

    [Fact]
    public async Task Summaries_list_the_sessions_on_disk_and_loading_brings_their_content()
    {
        var runtime = Start();
        // A free port is set for MCP before starting so the runtime's listener cannot collide with
        // another test.
        runtime.McpPort = McpStdioDaemonTests.FreePort();
        var lifecycleEvents = new List<bool>();
        // Each lifecycle event's IsRunning is recorded, so a start and a stop should give [true,
        // false].
        runtime.LifecycleEventOccurred += (_, e) => lifecycleEvents.Add(e.IsRunning);

        var summaries = runtime.GetSessionSummaries();
        await runtime.StartAsync();
        var wasRunning = runtime.IsRunning;
        await runtime.StopAsync();

        Assert.Equal((true, false), (wasRunning, runtime.IsRunning));
        Assert.Equal([true, false], lifecycleEvents);
        Assert.Equal(["notes-1", "shop-1"], summaries.Select(summary => summary.SessionId).Order());
        Assert.Equal("Closed", summaries.Single(summary => summary.SessionId == "notes-1").Status);
        var shop = summaries.Single(summary => summary.SessionId == "shop-1");
        // A summary is expected to carry annotations but no logs, while loading brings the full
        // content: 9 logs in the one stream, 11 metric samples and 3 frames.
        Assert.Equal(("com.example.shop", "Checkout", 0), (shop.AppId, Assert.Single(shop.Annotations).Label, shop.Logs.Count));
        Assert.True(shop.CacheSizeBytes > 0);
        var loaded = await runtime.LoadSessionSnapshotAsync("shop-1");
        Assert.Equal((9, 9, 11, 3), (loaded!.Logs.Count, Assert.Single(loaded.LogStreams).Entries.Count, loaded.Metrics.Count, loaded.Images.Count));
    }

    [Fact]
    public void Metadata_and_annotations_persist_across_a_new_runtime_on_the_same_folder()
    {
        var runtime = Start();
        var updated = new List<string>();
        runtime.SessionUpdated += (_, snapshot) => updated.Add(snapshot.SessionId);

        // The call sets pinned, then tags, notes and name. Expected after reload: tags trimmed and
        // deduplicated without regard to case, keeping the first "Checkout", and notes trimmed to
        // "slow cart".
        Assert.True(runtime.UpdateSessionMetadata("shop-1", true, ["Checkout", " checkout ", "UI"], " slow cart ", "Cart run").IsSuccess);
        // The annotation is given no id; the reload check expects one to have been assigned.
        Assert.True(runtime.UpsertSessionAnnotation("shop-1", new SessionAnnotation { StartUtc = T0.AddSeconds(7), Label = "Tap" }).IsSuccess);
        // Removing the seeded "range" annotation leaves only the new "Tap".
        Assert.True(runtime.DeleteSessionAnnotation("shop-1", "range").IsSuccess);

        var reloaded = Start().GetSessionSummaries().Single(summary => summary.SessionId == "shop-1");
        Assert.Equal((true, "Cart run", "slow cart"), (reloaded.IsPinned, reloaded.Name, reloaded.Notes));
        Assert.Equal(["Checkout", "UI"], reloaded.Tags);
        var annotation = Assert.Single(reloaded.Annotations);
        Assert.Equal("Tap", annotation.Label);
        Assert.NotEmpty(annotation.AnnotationId);
        // Each of the three successful changes is expected to raise SessionUpdated once.
        Assert.Equal(["shop-1", "shop-1", "shop-1"], updated);
    }

    [Theory]
    [InlineData(SessionTimelineTrimMode.KeepSelected)]
    [InlineData(SessionTimelineTrimMode.RemoveSelected)]
    public void Trim_keeps_exactly_the_logs_samples_and_frames_on_the_kept_side(SessionTimelineTrimMode mode)
    {
        var keepSelected = mode == SessionTimelineTrimMode.KeepSelected;
        // The is-pattern binds tighter than ==, so this reads keepSelected == (second in 4..6);
        // for example, with RemoveSelected second 5 gives false == true, which drops it.
        bool Kept(int second) => keepSelected == second is >= 4 and <= 6;

        Assert.True(Start().TrimSessionTimeline("shop-1", T0.AddSeconds(4), T0.AddSeconds(6), mode).IsSuccess);

        Assert.True(Start().TryGetSessionSnapshot("shop-1", out var trimmed));
        // Logs sit at seconds 1–9, metrics at 0–10 and frames at 2, 5 and 8. Only entries on the
        // kept side may remain, and a dropped frame's image file must be deleted too.
        Assert.Equal(Enumerable.Range(1, 9).Where(Kept), Seconds(trimmed!.Logs.Select(entry => entry.TimestampUtc)));
        Assert.Equal(Enumerable.Range(0, 11).Where(Kept), Seconds(trimmed.Metrics.Select(sample => sample.CapturedAtUtc)));
        int[] frames = [2, 5, 8];
        Assert.Equal(frames.Where(Kept), Seconds(trimmed.Images.Select(frame => frame.CapturedAtUtc)));
        Assert.All(frames, second => Assert.Equal(Kept(second), File.Exists(ImagePath("shop-1", second))));
        // The seeded annotation spans exactly 4–6, so it survives only when the selection is kept.
        Assert.Equal(keepSelected ? 1 : 0, trimmed.Annotations.Count);
    }

    [Fact]
    public void Extracting_an_annotation_makes_a_new_session_of_only_its_range()
    {
        var runtime = Start();

        // Extracting "range" is expected to create a new session named after its label and bounded
        // by its 4–6 second range, holding logs 4–6 and frame 5 with its file, while the original
        // keeps all 9 logs.
        var result = runtime.ExtractSessionAnnotationBounds("shop-1", "range");

        Assert.True(result.IsSuccess, result.Message);
        var extracted = result.ExtractedSession!;
        Assert.NotEqual("shop-1", extracted.SessionId);
        Assert.Equal(("Checkout", T0.AddSeconds(4), T0.AddSeconds(6)), (extracted.Name, extracted.CreatedUtc, extracted.LastUpdatedUtc));
        Assert.True(Start().TryGetSessionSnapshot(extracted.SessionId, out var reloaded));
        Assert.Equal([4, 5, 6], Seconds(reloaded!.Logs.Select(entry => entry.TimestampUtc)));
        Assert.Equal([5], Seconds(reloaded.Images.Select(frame => frame.CapturedAtUtc)));
        Assert.True(File.Exists(ImagePath(extracted.SessionId, 5)));
        Assert.True(runtime.TryGetSessionSnapshot("shop-1", out var original));
        Assert.Equal(9, original!.Logs.Count);
    }

    [Fact]
    public async Task Export_then_import_gives_back_an_equal_session_under_a_new_id()
    {
        var runtime = Start();
        var archivePath = Path.Combine(paths.ApplicationTempPath, "exports", "shop.zip");
        // The replay source passed to the import is expected to be stored on the imported session.
        var replaySource = new SessionReplaySource { Kind = "cloud", SourceId = "b9f3" };

        Assert.True((await runtime.ExportSessionArchiveAsync("shop-1", archivePath)).IsSuccess);
        var result = await runtime.ImportSessionArchiveAsync(archivePath, CancellationToken.None, replaySource);

        Assert.True(result.IsSuccess, result.Message);
        var imported = result.ImportedSession!;
        Assert.True(runtime.TryGetSessionSnapshot("shop-1", out var original));
        Assert.NotEqual(original!.SessionId, imported.SessionId);
        // Apart from the id, the replay source and cache size, which are aligned or zeroed first,
        // the imported session must serialise identically to the original.
        Assert.Equal(
            JsonSerializer.Serialize(original with { SessionId = imported.SessionId, ReplaySource = replaySource, CacheSizeBytes = 0 }),
            JsonSerializer.Serialize(imported with { CacheSizeBytes = 0 }));
        Assert.True(File.Exists(ImagePath(imported.SessionId, 8)));
        // A fresh runtime must find three sessions, so the import was written to disk.
        Assert.Equal(3, Start().GetSessionSummaries().Count);
    }

    [Fact]
    public void Delete_raises_SessionDeleted_and_removes_the_folder()
    {
        var runtime = Start();
        string? deleted = null;
        runtime.SessionDeleted += (_, sessionId) => deleted = sessionId;
        // The folder is resolved before the delete, since the check is that it no longer exists
        // afterwards.
        var folder = SessionImageArtifactPath.ResolveSessionDirectoryPath(root, "com.example.notes", "notes-1");

        Assert.True(runtime.DeleteSession("notes-1").IsSuccess);

        Assert.Equal("notes-1", deleted);
        Assert.False(Directory.Exists(folder));
        Assert.Equal(["shop-1"], Start().GetSessionSummaries().Select(summary => summary.SessionId));
    }

    [Fact]
    public void Saved_visual_tree_and_artifact_snapshots_come_back_with_their_files()
    {
        // The source passed to the artifact snapshot is this folder's parent, so the copy is
        // expected to keep the Documents level, under artifacts and the snapshot's directory name.
        var source = Directory.CreateDirectory(Path.Combine(paths.ApplicationTempPath, "staging", "Documents")).FullName;
        File.WriteAllText(Path.Combine(source, "cart.json"), "{}");
        var runtime = Start();

        var payload = new JsonObject { ["root"] = new JsonObject { ["type"] = "ContentPage" } };
        Assert.True(runtime.AddSessionVisualTreeSnapshot("shop-1", new SessionVisualTreeSnapshot { SnapshotId = "tree-1", CapturedAtUtc = T0.AddSeconds(3), Payload = payload }).IsSuccess);
        Assert.True(runtime.AddSessionArtifactSnapshot("shop-1", new SessionArtifactSnapshot { SnapshotId = "files-1", ArtifactDirectoryName = "20250301-files-1", CapturedAtUtc = T0.AddSeconds(3) }, Path.GetDirectoryName(source)!).IsSuccess);

        Assert.True(Start().TryGetSessionSnapshot("shop-1", out var reloaded));
        Assert.Equal(payload.ToJsonString(), Assert.Single(reloaded!.VisualTreeSnapshots).Payload!.ToJsonString());
        Assert.Equal("files-1", Assert.Single(reloaded.ArtifactSnapshots).SnapshotId);
        var sessionFolder = SessionImageArtifactPath.ResolveSessionDirectoryPath(root, "com.example.shop", "shop-1")!;
        Assert.True(File.Exists(Path.Combine(sessionFolder, "artifacts", "20250301-files-1", "Documents", "cart.json")));
    }

    [Fact]
    public async Task Invalid_requests_fail_and_leave_the_sessions_as_they_were()
    {
        var runtime = Start();
        // A point annotation with a start and no end, which extraction below is expected to
        // refuse.
        Assert.True(runtime.UpsertSessionAnnotation("shop-1", new SessionAnnotation { AnnotationId = "moment", StartUtc = T0.AddSeconds(2), Label = "Tap" }).IsSuccess);
        var notAnArchive = Path.Combine(paths.ApplicationTempPath, "other.zip");
        // A valid zip holding only readme.txt, so it opens but is not a session archive.
        using (var zip = ZipFile.Open(notAnArchive, ZipArchiveMode.Create))
        {
            zip.CreateEntry("readme.txt");
        }

        // Trim is expected to fail when the start is after the end.
        Assert.False(runtime.TrimSessionTimeline("shop-1", T0.AddSeconds(6), T0.AddSeconds(4), SessionTimelineTrimMode.KeepSelected).IsSuccess);
        Assert.False(runtime.ExtractSessionAnnotationBounds("shop-1", "moment").IsSuccess);
        Assert.False(runtime.UpdateSessionMetadata("missing", false, [], string.Empty, null).IsSuccess);
        Assert.False((await runtime.ImportSessionArchiveAsync(notAnArchive)).IsSuccess);

        Assert.Equal(2, Start().GetSessionSummaries().Count);
        Assert.True(runtime.TryGetSessionSnapshot("shop-1", out var shop));
        Assert.Equal(9, shop!.Logs.Count);
        // Failed requests must leave only the two app folders seeded at construction.
        Assert.Equal(["com.example.notes", "com.example.shop"], Directory.GetDirectories(root).Select(Path.GetFileName).Order());
    }

    /// <summary>
    /// Each call composes a new resolver over the same paths, which acts as a fresh start of the
    /// runtime.
    /// </summary>
    private HostRuntime Start() => new HostExports(paths).GetExportedValue<HostRuntime>();

    /// <summary>
    /// Always uses the shop app id with a frame id built from the second; extracted and imported
    /// copies of shop-1 are expected under the same app.
    /// </summary>
    private string ImagePath(string sessionId, int second) =>
        SessionImageArtifactPath.ResolveCapturedImagePath(root, "com.example.shop", sessionId, new SessionImageFrame { FrameId = $"frame-{second}" });

    /// <summary>
    /// Casting to int truncates, which is exact here because every timestamp is a whole-second
    /// offset.
    /// </summary>
    private static IEnumerable<int> Seconds(IEnumerable<DateTimeOffset> timestamps) =>
        timestamps.Select(timestamp => (int)(timestamp - T0).TotalSeconds);

    private void WriteSession(string sessionId, string appId, string status = "completed")
    {
        // Frames at seconds 2, 5 and 8, matching the image files written below.
        var frames = new[] { 2, 5, 8 }.Select(second => new SessionImageFrame { FrameId = $"frame-{second}", CapturedAtUtc = T0.AddSeconds(second), Width = 4, Height = 8 }).ToArray();
        var snapshot = new AppSessionSnapshot
        {
            SessionId = sessionId,
            AppId = appId,
            ClientName = "Shop",
            Status = status,
            IsHistorical = status == "completed",
            CreatedUtc = T0,
            LastUpdatedUtc = T0.AddSeconds(10),
            LogStreams = [new SessionLogStream { StreamId = "sdk", DisplayName = "Melreto SDK" }],
            Logs = Enumerable.Range(1, 9).Select(second => new LogEntry { TimestampUtc = T0.AddSeconds(second), StreamId = "sdk", Tag = "APP", Message = $"step {second}" }).ToArray(),
            MetricChannels = [new SessionMetricChannel { ChannelId = 1, Name = "FPS" }],
            Metrics = Enumerable.Range(0, 11).Select(second => new SessionMetricSample(1, T0.AddSeconds(second), 60 - second)).ToArray(),
            Images = frames,
            Annotations = [new SessionAnnotation { AnnotationId = "range", StartUtc = T0.AddSeconds(4), EndUtc = T0.AddSeconds(6), Label = "Checkout" }]
        };
        var folder = SessionImageArtifactPath.ResolveSessionDirectoryPath(root, appId, sessionId)!;
        SessionFolder.WriteSummary(folder, snapshot);
        SessionFolder.WriteContent(folder, snapshot);
        // File.WriteAllBytes does not create missing directories, so the images folder is made
        // before the frame files are written.
        Directory.CreateDirectory(Path.Combine(folder, "images"));
        foreach (var frame in frames)
        {
            // Each frame gets a small fixed four-byte file, so the image file exists for the trim,
            // extraction and import checks.
            File.WriteAllBytes(SessionImageArtifactPath.ResolveCapturedImagePath(root, appId, sessionId, frame), [0x89, 0x50, 0x4E, 0x47]);
        }
    }

    /// <summary>
    /// Registers only the application paths; every other part comes from the host assembly.
    /// </summary>
    private sealed class HostExports(IApplicationPaths paths) : AssemblyCompositionExportResolver
    {
        public override IReadOnlyList<Assembly> Assemblies => [typeof(HostRuntime).Assembly];

        protected override void RegisterExternalParts(IExternalPartRegistrar registrar) => registrar.RegisterSingleton(paths);
    }
}
