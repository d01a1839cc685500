/*
 * Shares a host-runtime session to a team on the test cloud, then checks that it can be found,
 * downloaded and imported back, and that hosted analysis is computed from its logs.
 * ShareSessionAsync does the setup in a required order. It signs up to get an access token,
 * creates a team with that token through the REST endpoint, and writes a three-entry session
 * folder. It then starts a host runtime over that folder, exports the session to a zip and shares
 * the zip to the team. The runtime, the cloud service and the shared summary come back for the
 * tests to act on.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Melreto.Host;
using Melreto.Studio.Accounts;
using Melreto.Studio.Analytics;
using Melreto.Studio.Leads;
using Melreto.Studio.Services;
using Melreto.Studio.Web;

namespace Melreto.Tests.Cloud;

/// <summary>
/// A session of the host runtime shared to a team on the stand-in, as the export sheet and the
/// team-session list do it through the cloud services.
/// </summary>
[Collection(GlobalStateCollection.Name)]
public sealed class TeamSharingTests
{
    /// <summary>
    /// Fixed base time; the three log entries are stamped at it and one and two seconds after it.
    /// </summary>
    private static readonly DateTimeOffset T0 = new(2025, 3, 1, 12, 0, 0, TimeSpan.Zero);

    [Fact]
    public async Task SessionSharedToATeamIsFoundDownloadedAndImportedBack()
    {
        await using var environment = await CloudTestEnvironment.StartAsync();
        var (host, cloud, shared) = await ShareSessionAsync(environment);

        // Searching by the runtime session id "shop-1" is expected to return exactly the session
        // that was shared, matched by its cloud Id.
        var found = await cloud.FindSessionsAsync(null, "shop-1", null);
        var summary = Assert.Single(found.Sessions);
        Assert.Equal(shared.Id, summary.Id);
        var archivePath = Path.Combine(environment.Paths.ApplicationTempPath, "download", "shop.zip");
        var download = await cloud.DownloadSessionStreamArchiveAsync(summary, archivePath);
        Assert.True(download.IsSuccess, download.Message);
        // The replay source records that the import came from the cloud, with the summary Id in
        // "D" format (hyphen-separated digits).
        var imported = await host.ImportSessionArchiveAsync(archivePath, CancellationToken.None, new SessionReplaySource { Kind = "cloud", SourceId = summary.Id.ToString("D") });

        Assert.True(imported.IsSuccess, imported.Message);
        // The import is expected to get a fresh session id while keeping the three messages in
        // their original order.
        Assert.NotEqual("shop-1", imported.ImportedSession!.SessionId);
        Assert.Equal(["step 1", "E/Cart: total mismatch", "E/Cart: total mismatch"], imported.ImportedSession.Logs.Select(entry => entry.Message));
    }

    [Fact]
    public async Task HostedAnalysisIsComputedFromTheSharedSessionsLogs()
    {
        await using var environment = await CloudTestEnvironment.StartAsync();
        var (_, cloud, shared) = await ShareSessionAsync(environment);

        // Requests an analysis run in thorough mode from the openai provider with that provider's
        // default model, over the session metadata and logs; it is created, then invoked, then
        // read back through the read state.
        var created = await cloud.CreateSessionAiExtractionAsync(new CreateSessionAiExtractionRequest(shared.Id, "analysis", "thorough", "openai", SessionAiProvider.DefaultModel("openai"), ["session_metadata", "logs"]));
        Assert.True(created.IsSuccess, created.Message);
        Assert.True((await cloud.InvokeSessionAiExtractionAsync(created.Extraction!.Id)).IsSuccess);
        var state = await cloud.LoadSessionAiReadStateAsync(shared.Id);

        Assert.True(state.Capabilities!.IsKindEnabled("analysis"));
        var run = Assert.Single(state.Extractions);
        Assert.Equal("completed", run.Status);
        // The expected text follows from the three seeded messages: three entries, the two
        // prefixed "E/" counted as errors, and their identical text grouped as two occurrences of
        // "total mismatch".
        Assert.Contains("3 log entries: 2 errors, 0 warnings.", run.ResultMarkdown);
        Assert.Contains("2 × `total mismatch`", run.ResultMarkdown);
    }

    private static async Task<(HostRuntime Host, SharedSessionCloudService Cloud, CloudSessionSummary Shared)> ShareSessionAsync(CloudTestEnvironment environment)
    {
        var storage = new CloudTestEnvironment.MemoryEncryptedStorage();
        var accounts = new EncryptedAccountAuthenticationStore(storage);
        var http = new SharedHttpClient();
        var analytics = new PostHogAnalyticsService(environment.Paths, http);
        var leads = new StudioLeadCaptureService(accounts, new EncryptedLeadCaptureStore(storage), http, analytics);
        // Sign-up must succeed here because the team request below needs the access token it
        // leaves in accounts.Current.
        Assert.True((await leads.SignUpAsync("Ada Lovelace", "Analytical Engines", "ada@example.com", "secret1")).IsSuccess);
        using var portal = new HttpClient();
        portal.DefaultRequestHeaders.Add("apikey", "test");
        portal.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accounts.Current!.AccessToken);
        // With Prefer: return=representation the REST endpoint answers the insert with the created
        // rows as a JSON array, and the team id is read from the first row.
        portal.DefaultRequestHeaders.Add("Prefer", "return=representation");
        var created = await portal.PostAsJsonAsync(new Uri(environment.Cloud.BaseUri, "rest/v1/teams"), new { name = "QA" });
        var teamId = Guid.Parse((await created.EnsureSuccessStatusCode().Content.ReadFromJsonAsync<JsonArray>())![0]!["id"]!.ToString());

        var snapshot = new AppSessionSnapshot
        {
            SessionId = "shop-1",
            AppId = "com.example.shop",
            ClientName = "Shop",
            Status = "completed",
            IsHistorical = true,
            CreatedUtc = T0,
            LastUpdatedUtc = T0.AddSeconds(10),
            Logs = [.. new[] { "step 1", "E/Cart: total mismatch", "E/Cart: total mismatch" }.Select((message, index) => new LogEntry { TimestampUtc = T0.AddSeconds(index), Message = message })],
        };
        // The session folder is resolved under the captures root for this app and session id, and
        // its summary and content are written there before any runtime exists.
        var folder = SessionImageArtifactPath.ResolveSessionDirectoryPath(SessionImageArtifactPath.ResolveSessionCapturesRootPath(environment.Paths), snapshot.AppId, snapshot.SessionId)!;
        SessionFolder.WriteSummary(folder, snapshot);
        SessionFolder.WriteContent(folder, snapshot);
        // The runtime is created only after the folder is written so it finds "shop-1" among the
        // stored sessions.
        var host = environment.CreateHostRuntime();
        var exportPath = Path.Combine(environment.Paths.ApplicationTempPath, "shop.zip");
        Assert.True((await host.ExportSessionArchiveAsync("shop-1", exportPath)).IsSuccess);

        var cloud = new SharedSessionCloudService(accounts, http, analytics);
        // The share request joins the team id, the snapshot reloaded from the runtime and the zip
        // produced by the export above.
        var shared = await new CloudSessionSharingService(cloud).ShareSessionAsync(
            new CloudSessionShareRequest(teamId, (await host.LoadSessionSnapshotAsync("shop-1"))!, exportPath));
        Assert.True(shared.IsSuccess, shared.Message);
        return (host, cloud, shared.Session!);
    }
}
