/*
 * Runs a HostRuntime built directly on a temporary folder, with one saved session and one
 * annotation, and talks to its MCP endpoint through the stdio daemon as an MCP client would.
 * InitializeAsync writes the session record to disk before the runtime starts and then adds the
 * annotation, so every test sees session-1 with it. Replies come back as one JSON line per request
 * that has an id, in order, and the runtime's audit log and focus state are checked alongside
 * them.
 */
using System.Text.Json.Nodes;
using Melreto.Host;
using Melreto.Infrastructure;
using Melreto.Pairing;
using Melreto.Tests.Daemon;
using Melreto.Tests.Link;
using Microsoft.Data.Sqlite;

namespace Melreto.Tests.Mcp;

/// <summary>
/// The daemon, started as an MCP client starts it, talks to the MCP endpoint of a running
/// HostRuntime on a temporary folder.
/// </summary>
public sealed class McpEndpointTests : IAsyncLifetime
{
    private readonly string folder = Directory.CreateTempSubdirectory("melreto-mcp-").FullName;
    private HostRuntime runtime = null!;
    private PairingConfigService pairing = null!;

    public async Task InitializeAsync()
    {
        var paths = new ApplicationPaths(Path.Combine(folder, "data"), Path.Combine(folder, "logs"), Path.Combine(folder, "temp"));
        // The session folder is resolved under the same captures root these paths give the
        // runtime, for app.demo and session-1.
        string sessionFolder = SessionImageArtifactPath.ResolveSessionDirectoryPath(SessionImageArtifactPath.ResolveSessionCapturesRootPath(paths), "app.demo", "session-1")!;
        Directory.CreateDirectory(sessionFolder);
        File.WriteAllText(Path.Combine(sessionFolder, "session.json"), """{"sessionId":"session-1","appId":"app.demo","createdUtc":"2026-01-01T10:00:00Z","lastUpdatedUtc":"2026-01-01T10:05:00Z"}""");
        var (cache, identity) = (new PairingConfigCache(paths), new HostIdentityStore(paths));
        runtime = new HostRuntime(paths, cache, identity) { McpPort = McpStdioDaemonTests.FreePort(), DiscoveryPort = McpStdioDaemonTests.FreePort() };
        // The pairing service shares the runtime's identity store and config cache, so a config it
        // issues can pair an agent with this runtime.
        pairing = new PairingConfigService(identity, cache, paths);
        await runtime.StartAsync();
        Assert.True(runtime.UpsertSessionAnnotation("session-1", new SessionAnnotation
        {
            AnnotationId = "annotation-1",
            Label = "Login button overlaps the footer",
            StartUtc = DateTimeOffset.Parse("2026-01-01T10:01:00Z"),
        }).IsSuccess);
    }

    public async Task DisposeAsync()
    {
        await runtime.StopAsync();
        Directory.Delete(folder, recursive: true);
    }

    [Fact]
    public async Task Agent_requests_through_the_daemon_are_answered_from_the_session_store_and_audited()
    {
        string[] requests =
        [
            """{"jsonrpc":"2.0","id":1,"method":"initialize","params":{"protocolVersion":"2025-06-18","capabilities":{},"clientInfo":{"name":"test-agent","version":"1"}}}""",
            """{"jsonrpc":"2.0","method":"notifications/initialized"}""",
            """{"jsonrpc":"2.0","id":2,"method":"tools/list"}""",
            """{"jsonrpc":"2.0","id":3,"method":"tools/call","params":{"name":"melreto_get_annotations","arguments":{"sessionId":"session-1"}}}""",
            """{"jsonrpc":"2.0","id":4,"method":"tools/call","params":{"name":"no_such_tool","arguments":{}}}""",
            """{"jsonrpc":"2.0","id":5,"method":"resources/read","params":{"uri":"melreto://sessions/session-1/annotations"}}""",
        ];

        // All requests go in as one stdin text, one per line with a trailing newline.
        var result = await McpStdioDaemonTests.RunDaemonAsync(string.Join('\n', requests) + "\n", "mcp-stdio", "--mcp-url", runtime.McpEndpoint);

        var replies = result.Output.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(line => JsonNode.Parse(line)!).ToArray();
        // The notification carries no id and gets no reply, so six requests yield five replies.
        Assert.Equal([1, 2, 3, 4, 5], replies.Select(reply => reply["id"]!.GetValue<int>()));
        Assert.Equal("melreto-studio", replies[0]["result"]!["serverInfo"]!["name"]!.GetValue<string>());
        // Tool names are sorted before comparing, so listing order does not matter.
        Assert.Equal(
            ["melreto_call_app_tool", "melreto_get_annotations", "melreto_list_app_tools"],
            replies[1]["result"]!["tools"]!.AsArray().Select(tool => tool!["name"]!.GetValue<string>()).Order());
        var annotations = replies[2]["result"]!["structuredContent"]!["annotations"]!.AsArray();
        Assert.Equal("annotation-1", Assert.Single(annotations)!["annotationId"]!.GetValue<string>());
        // An unknown MCP tool is a JSON-RPC error, unlike a failing app tool in the next test,
        // which returns a result flagged isError.
        Assert.NotNull(replies[3]["error"]);
        Assert.Contains("Login button overlaps the footer", replies[4]["result"]!["contents"]![0]!["text"]!.GetValue<string>());

        var audit = runtime.GetMcpAuditLogEntries();
        // Every request is audited, the notification included, plus a last entry with an empty
        // method for the HTTP DELETE that ends the session; only the unknown tool call is
        // unsuccessful.
        Assert.Equal(
            ["initialize", "notifications/initialized", "tools/list", "tools/call", "tools/call", "resources/read", ""],
            audit.Select(entry => entry.RpcMethod));
        Assert.Equal([true, true, true, true, false, true, true], audit.Select(entry => entry.IsSuccess));
        Assert.Equal("DELETE", audit[^1].HttpMethod);
        // The client name from initialize is recorded on each entry, the DELETE included, and no
        // client counts as connected once the daemon exits.
        Assert.All(audit, entry => Assert.Equal("test-agent", entry.ClientName));
        Assert.Equal(0, runtime.McpConnectedClientCount);
    }

    [Fact]
    public async Task A_connected_apps_tool_runs_through_the_daemon_and_its_error_is_a_tool_error()
    {
        string sandbox = Directory.CreateDirectory(Path.Combine(folder, "sandbox")).FullName;
        // Pooling=false lets the connection's disposal close the file before the agent opens it.
        using (var connection = new SqliteConnection($"Data Source={Path.Combine(sandbox, "shop.db")};Pooling=false"))
        {
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = "create table items(id integer primary key, name text); insert into items(name) values ('Tea'), ('Cake');";
            command.ExecuteNonQuery();
        }

        Assert.True(PairingConfigDuration.TryParse("1H", out var duration, out _));
        using var agent = new AgentLinkTests.AgentProcess(
        [
            "--config", pairing.Issue("Shop", "com.example.shop", duration).DesktopPath, "--folder", sandbox,
            "--identity", Path.Combine(folder, "device.json"), "--host", "127.0.0.1", "--discovery-port", runtime.DiscoveryPort.ToString()
        ]);
        string sessionId = await agent.WaitForSessionAsync();
        // The app tool's own arguments are built as JSON and spliced into the arguments object
        // below.
        string query = new JsonObject { ["path"] = Path.Combine(sandbox, "shop.db"), ["sql"] = "select name from items order by id" }.ToJsonString();

        var replies = await RunDaemonAsync(
            """{"jsonrpc":"2.0","id":2,"method":"tools/call","params":{"name":"melreto_call_app_tool","arguments":{"appId":"com.example.shop","toolId":"data.query","arguments":""" + query + "}}}",
            """{"jsonrpc":"2.0","id":3,"method":"tools/call","params":{"name":"melreto_call_app_tool","arguments":{"appId":"com.example.shop","toolId":"data.drop_everything"}}}""");

        // Index 0 answers id 2 because the helper drops the initialize reply.
        var queried = replies[0]["result"]!["structuredContent"]!;
        Assert.Equal(sessionId, queried["sessionId"]!.GetValue<string>());
        Assert.Equal(["Tea", "Cake"], queried["result"]!["rows"]!.AsArray().Select(row => row!["name"]!.GetValue<string>()));
        // An app lacking the tool yields a successful JSON-RPC result flagged isError, with the
        // message as its text content.
        Assert.True(replies[1]["result"]!["isError"]!.GetValue<bool>());
        Assert.Equal("This app does not expose 'data.drop_everything'.", replies[1]["result"]!["content"]![0]!["text"]!.GetValue<string>());
    }

    [Fact]
    public async Task The_control_selected_in_the_studio_is_a_resource_until_it_is_cleared()
    {
        const string List = """{"jsonrpc":"2.0","id":2,"method":"resources/list"}""";
        const string Read = """{"jsonrpc":"2.0","id":3,"method":"resources/read","params":{"uri":"melreto://sessions/session-1/focused-control"}}""";
        // Focus is set directly on the runtime, and the daemon runs twice, once while selected and
        // once after ClearFocusedControl.
        runtime.SetFocusedControl(new HostRuntimeFocusedControlSnapshot { SessionId = "session-1", Node = new JsonObject { ["id"] = "refresh", ["text"] = "Refresh" } });

        var selected = await RunDaemonAsync(List, Read);
        runtime.ClearFocusedControl();
        var cleared = await RunDaemonAsync(List, Read);

        string Uris(JsonNode reply) => string.Join(' ', reply["result"]!["resources"]!.AsArray().Select(resource => resource!["uri"]!.GetValue<string>()));
        Assert.Contains("melreto://sessions/session-1/focused-control", Uris(selected[0]));
        // The resource text is itself JSON, with the selected node under node.
        var node = JsonNode.Parse(selected[1]["result"]!["contents"]![0]!["text"]!.GetValue<string>())!["node"]!;
        Assert.Equal("Refresh", node["text"]!.GetValue<string>());
        Assert.DoesNotContain("focused-control", Uris(cleared[0]));
        // Once cleared, the resource leaves the list and reading it gives a JSON-RPC error.
        Assert.NotNull(cleared[1]["error"]);
    }

    [Fact]
    public async Task A_taken_port_becomes_a_startup_warning_not_a_crash()
    {
        var secondPaths = new ApplicationPaths(Path.Combine(folder, "second"), Path.Combine(folder, "second-logs"), Path.Combine(folder, "temp"));
        // A second runtime with its own folders but the first runtime's live MCP port must still
        // start, record a warning naming the port and show an Unavailable MCP status.
        var second = new HostRuntime(secondPaths, new PairingConfigCache(secondPaths), new HostIdentityStore(secondPaths)) { McpPort = runtime.McpPort, DiscoveryPort = McpStdioDaemonTests.FreePort() };

        await second.StartAsync();

        Assert.True(second.IsRunning);
        Assert.Contains(second.StartupWarnings, warning => warning.Contains(runtime.McpPort.ToString()));
        Assert.StartsWith("Unavailable", second.McpStatusText);
        await second.StopAsync();
    }

    /// <summary>Initializes an MCP session through the daemon, sends the requests and returns their replies.</summary>
    private async Task<JsonNode[]> RunDaemonAsync(params string[] requests)
    {
        // Each call starts a new daemon run that opens with this initialize as test-agent; its
        // reply is skipped, so index 0 of the result answers the first request passed in.
        string initialize = """{"jsonrpc":"2.0","id":1,"method":"initialize","params":{"protocolVersion":"2025-06-18","capabilities":{},"clientInfo":{"name":"test-agent","version":"1"}}}""";
        var result = await McpStdioDaemonTests.RunDaemonAsync(string.Join('\n', [initialize, .. requests]) + "\n", "mcp-stdio", "--mcp-url", runtime.McpEndpoint);
        return result.Output.Split('\n', StringSplitOptions.RemoveEmptyEntries).Skip(1).Select(line => JsonNode.Parse(line)!).ToArray();
    }
}
