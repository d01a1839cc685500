/*
 * Runs a real HostRuntime on loopback with free ports and starts the built agent as a child
 * process, paired through a config the pairing service issues, then drives the link from both
 * ends. InitializeAsync runs before each test and must, since StartAgent takes the config path and
 * discovery port from it. Every started agent is tracked so DisposeAsync can kill it before the
 * runtime stops and the files are deleted. Agent stdout yields its session id, and PollAsync waits
 * for state the runtime fills in over time.
 */
using System.Diagnostics;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Melreto.Host;
using Melreto.Infrastructure;
using Melreto.Infrastructure.IOC;
using Melreto.Pairing;
using Melreto.Studio.Features.Tools;
using Melreto.Tests.Daemon;
using Microsoft.Data.Sqlite;

namespace Melreto.Tests.Link;

/// <summary>
/// The HostRuntime the resolver builds, listening on 127.0.0.1, and the stand-in agent started
/// as a process with a config the pairing service issued, the way a device app runs it.
/// </summary>
public sealed class AgentLinkTests : IAsyncLifetime
{
    private readonly string folder = Directory.CreateTempSubdirectory("melreto-link-").FullName;
    private readonly List<AgentProcess> agents = [];
    private HostRuntime runtime = null!;
    private string configPath = string.Empty;

    private string Sandbox => Path.Combine(folder, "sandbox");

    public async Task InitializeAsync()
    {
        var paths = new ApplicationPaths(Path.Combine(folder, "data"), Path.Combine(folder, "logs"), Path.Combine(folder, "temp"));
        var exports = new HostExports(paths);
        runtime = exports.GetExportedValue<HostRuntime>();
        runtime.AgentListenAddress = IPAddress.Loopback;
        // Free ports keep this runtime off ports already in use; the last test reuses this
        // discovery port to force a clash.
        runtime.DiscoveryPort = McpStdioDaemonTests.FreePort();
        runtime.McpPort = McpStdioDaemonTests.FreePort();
        await runtime.StartAsync();
        Assert.Empty(runtime.StartupWarnings);
        Assert.True(PairingConfigDuration.TryParse("1H", out var duration, out _));
        // A one-hour config for app Shop, app id com.example.shop, which the MCP call below uses
        // to find the session.
        configPath = exports.GetExportedValue<IPairingConfigService>().Issue("Shop", "com.example.shop", duration).DesktopPath;
    }

    public async Task DisposeAsync()
    {
        agents.ForEach(agent => agent.Dispose());
        await runtime.StopAsync();
        File.Delete(configPath);
        Directory.Delete(folder, recursive: true);
    }

    [Fact]
    public async Task Token_pairs_once_the_device_is_known_afterwards_and_a_gone_app_fails_calls()
    {
        var device = StartAgent("device.json");
        var sessionId = await device.WaitForSessionAsync();
        Assert.Contains(sessionId, runtime.GetConnectedAppSessionIds());

        var stranger = StartAgent("stranger.json");
        // A second identity on the same config is refused: the agent exits with code 2 and reports
        // the token as already used.
        Assert.Equal(2, await stranger.WaitForExitAsync());
        Assert.Contains("already used", stranger.Error);

        Assert.Equal(0, await device.QuitAsync());
        // After a clean quit (exit code 0), a tool call on the old session is expected to fail.
        var afterExit = await runtime.CallAppToolAsync(sessionId, "data.list_databases", new JsonObject());
        Assert.False(afterExit.Success);

        // The known identity file pairs again despite the used token but gets a new session, and
        // the old one is polled until its status reads Closed.
        var returning = StartAgent("device.json");
        Assert.NotEqual(sessionId, await returning.WaitForSessionAsync());
        Assert.False(runtime.IsSessionConnected(sessionId));
        await PollAsync(() => runtime.TryGetSessionSnapshot(sessionId, out var closed) && closed!.Status == "Closed" ? closed : null);
    }

    [Fact]
    public async Task Agent_streams_its_session_and_answers_catalog_queries_and_pushes()
    {
        Directory.CreateDirectory(Sandbox);
        // Pooling=false lets disposing the connection close the database file before the agent
        // opens it.
        using (var connection = new SqliteConnection($"Data Source={Path.Combine(Sandbox, "shop.db")};Pooling=false"))
        {
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = "create table items(id integer primary key, name text); insert into items(name) values ('Tea'), ('Cake');";
            command.ExecuteNonQuery();
        }

        var agent = StartAgent("device.json", "--tree", Path.Combine(AppContext.BaseDirectory, "sample-tree.json"));
        var sessionId = await agent.WaitForSessionAsync();
        // Metrics and images arrive over time, so the snapshot is polled until it holds at least
        // one of each.
        var session = await PollAsync(() => runtime.TryGetSessionSnapshot(sessionId, out var snapshot) && snapshot!.Metrics.Count > 0 && snapshot.Images.Count > 0 ? snapshot : null);
        Assert.Equal((AppLifecycleState.Foreground, "Shop"), (session.AppState, session.DeviceProfile?.App?.AppName));

        var catalog = await runtime.QueryAppToolsAsync(sessionId);
        Assert.Equal("tool.catalog", catalog.Envelope?.Type);
        Assert.Contains("data.query", catalog.Envelope!.Payload!["tools"]!.AsArray().Select(tool => tool!["id"]!.GetValue<string>()));

        // An AI agent reaches the same catalog through the daemon and the MCP endpoint, by app id.
        var mcp = await McpStdioDaemonTests.RunDaemonAsync(
            """{"jsonrpc":"2.0","id":1,"method":"initialize","params":{"protocolVersion":"2025-06-18","capabilities":{},"clientInfo":{"name":"agent","version":"1"}}}""" + "\n" +
            """{"jsonrpc":"2.0","id":2,"method":"tools/call","params":{"name":"melreto_list_app_tools","arguments":{"appId":"com.example.shop"}}}""" + "\n",
            "--mcp-url", runtime.McpEndpoint);
        // The first output line answers initialize; the second answers the tool call, whose
        // structured content names the session found for the app id.
        var listed = JsonNode.Parse(mcp.Output.Split('\n', StringSplitOptions.RemoveEmptyEntries)[1])!["result"]!["structuredContent"]!;
        Assert.Equal(sessionId, listed["sessionId"]!.GetValue<string>());
        Assert.Contains("data.query", listed["catalog"]!["tools"]!.AsArray().Select(tool => tool!["id"]!.GetValue<string>()));

        var databases = await CallAsync(sessionId, "data.list_databases", new JsonObject { ["includeSystemStores"] = false, ["maxResults"] = 200 });
        // The path comes from the app's own database listing and feeds data.query.
        var path = databases.Result!["databases"]![0]!["path"]!.GetValue<string>();
        var query = await CallAsync(sessionId, "data.query", new JsonObject { ["path"] = path, ["sql"] = "select name from items order by id", ["maxRows"] = 100 });
        Assert.Equal(["Tea", "Cake"], query.Result!["rows"]!.AsArray().Select(row => row!["name"]!.GetValue<string>()));
        // A bad query comes back as an unsuccessful call whose message carries SQLite's error
        // text.
        var failed = await runtime.CallAppToolAsync(sessionId, "data.query", new JsonObject { ["path"] = path, ["sql"] = "select * from missing" });
        Assert.False(failed.Success);
        Assert.Contains("no such table", failed.Message);

        // Larger than one 512 KiB chunk, so it arrives in two.
        var local = Path.Combine(folder, "photo.bin");
        // 600,000 bytes exceeds 524,288 (512 KiB), leaving 75,712 bytes for the second chunk.
        File.WriteAllBytes(local, RandomNumberGenerator.GetBytes(600_000));
        var push = await runtime.PushFileToAppAsync(sessionId, local, "inbox", null, null, overwrite: false, createDirectory: true);
        Assert.True(push.Success, push.Message);
        // The push created inbox under the sandbox, and the copy must match byte for byte.
        Assert.Equal(File.ReadAllBytes(local), File.ReadAllBytes(Path.Combine(Sandbox, "inbox", "photo.bin")));
    }

    [Fact]
    public async Task A_taken_discovery_port_becomes_a_startup_warning()
    {
        var paths = new ApplicationPaths(Path.Combine(folder, "second"), Path.Combine(folder, "second-logs"), Path.Combine(folder, "temp"));
        // A second runtime with its own data folders takes the first runtime's live discovery
        // port, and startup is expected to end with a warning naming that port.
        var second = new HostExports(paths).GetExportedValue<HostRuntime>();
        (second.AgentListenAddress, second.DiscoveryPort, second.McpPort) = (IPAddress.Loopback, runtime.DiscoveryPort, McpStdioDaemonTests.FreePort());

        await second.StartAsync();

        Assert.Contains(second.StartupWarnings, warning => warning.Contains($"discovery port {runtime.DiscoveryPort}"));
        await second.StopAsync();
    }

    /// <summary>
    /// Asserts success, showing the message if not, and unwraps the envelope as the result of the
    /// given tool.
    /// </summary>
    private async Task<RemoteToolInvocationResult> CallAsync(string sessionId, string toolId, JsonObject arguments)
    {
        var response = await runtime.CallAppToolAsync(sessionId, toolId, arguments);
        Assert.True(response.Success, response.Message);
        return RemoteToolInvocationResult.FromEnvelope(response.Envelope!, toolId);
    }

    private AgentProcess StartAgent(string identity, params string[] extra)
    {
        var agent = new AgentProcess(
        [
            "--config", configPath, "--folder", Sandbox, "--identity", Path.Combine(folder, identity),
            "--host", "127.0.0.1", "--discovery-port", runtime.DiscoveryPort.ToString(), "--metrics-interval", "200", .. extra
        ]);
        agents.Add(agent);
        return agent;
    }

    /// <summary>
    /// Calls the probe every 100 ms, up to 100 times (about 10 seconds), and returns its first
    /// non-null value, otherwise throws TimeoutException.
    /// </summary>
    private static async Task<T> PollAsync<T>(Func<T?> probe) where T : class
    {
        for (var attempt = 0; attempt < 100; attempt++)
        {
            if (probe() is { } value)
            {
                return value;
            }

            await Task.Delay(100);
        }

        throw new TimeoutException("The condition did not come true in 10 seconds.");
    }

    /// <summary>
    /// Composes parts from the HostRuntime assembly, with the given paths as the one external
    /// singleton.
    /// </summary>
    private sealed class HostExports(IApplicationPaths paths) : AssemblyCompositionExportResolver
    {
        public override IReadOnlyList<Assembly> Assemblies => [typeof(HostRuntime).Assembly];

        protected override void RegisterExternalParts(IExternalPartRegistrar registrar) => registrar.RegisterSingleton(paths);
    }

    /// <summary>The built melreto-agent run with dotnet, as its README starts it.</summary>
    internal sealed class AgentProcess : IDisposable
    {
        private readonly Process process;
        private readonly Task<string> error;

        public AgentProcess(string[] args)
        {
            var startInfo = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            startInfo.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "melreto-agent.dll"));
            args.ToList().ForEach(startInfo.ArgumentList.Add);
            process = Process.Start(startInfo)!;
            // Stderr is drained from the start so a full pipe cannot block the agent, and the task
            // keeps the text for Error and failure messages.
            error = process.StandardError.ReadToEndAsync();
        }

        /// <summary>
        /// Blocks until stderr closes, which happens as the agent exits.
        /// </summary>
        public string Error => error.Result;

        public async Task<string> WaitForSessionAsync()
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            // Reads stdout for up to 30 seconds; a timeout ends in cancellation, and end of stream
            // means the agent exited.
            while (await process.StandardOutput.ReadLineAsync(timeout.Token) is { } line)
            {
                if (line.StartsWith("connected session=", StringComparison.Ordinal))
                {
                    // For "connected session=abc" the second space-separated word is
                    // "session=abc", and dropping the prefix leaves "abc".
                    return line.Split(' ')[1]["session=".Length..];
                }
            }

            throw new InvalidOperationException($"The agent exited: {await error}");
        }

        public async Task<int> QuitAsync()
        {
            await process.StandardInput.WriteLineAsync("quit");
            return await WaitForExitAsync();
        }

        public async Task<int> WaitForExitAsync()
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            await process.WaitForExitAsync(timeout.Token);
            // Awaiting stderr as well makes Error complete once this returns.
            await error;
            return process.ExitCode;
        }

        public void Dispose()
        {
            if (!process.HasExited)
            {
                process.Kill();
            }

            process.Dispose();
        }
    }
}
