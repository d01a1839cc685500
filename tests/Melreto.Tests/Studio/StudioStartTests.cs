/*
 * Starts the Studio from its own program with dotnet and drives it end to end through text
 * commands on standard input. It reads the Studio's replies and visual-tree dumps from its output.
 * Every service URL points at a cloud service started in the test. The first process started is
 * the Studio, and only its stdout and stderr are collected into studioOutput. WaitForOutputAsync
 * and PollTreeAsync search that buffer under its lock. The test signs up, pairs an agent process
 * with an exported config, queries its database, and adds an annotation that it reads back through
 * the MCP daemon. It then closes the Studio. DisposeAsync kills any process still running and
 * deletes the folder.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Melreto.Stubs.Cloud;
using Melreto.Tests.Daemon;
using Microsoft.Data.Sqlite;

namespace Melreto.Tests.Studio;

/// <summary>
/// The Studio started as its users start it, from Program.Main, on the stand-ins: the cloud
/// stand-in started here, the Apple stand-in's console as its screen and keyboard, and the agent
/// stand-in as the paired device app.
/// </summary>
public sealed class StudioStartTests : IAsyncDisposable
{
    /// <summary>
    /// The query step names the query entry by this text, so it has to match the entry's initial
    /// content.
    /// </summary>
    private const string DefaultDatabaseQuery = "select name, type from sqlite_master where type in ('table', 'view') order by name";
    private readonly string folder = Directory.CreateTempSubdirectory("melreto-studio-").FullName;
    /// <summary>
    /// Index 0 is always the Studio: SendAsync writes to it and Start captures only its output.
    /// </summary>
    private readonly List<Process> processes = [];
    private readonly StringBuilder studioOutput = new();

    [Fact]
    public async Task Sign_up_pair_query_and_annotate_from_the_program_start()
    {
        await using var cloud = await CloudStandIn.StartAsync(new CloudStandInOptions());
        // Two separate ports, shared by the Studio's environment, the agent's arguments and the
        // daemon's URL.
        int mcpPort = McpStdioDaemonTests.FreePort();
        int discoveryPort = McpStdioDaemonTests.FreePort();
        // HOME, XDG_DATA_HOME and TMPDIR keep the Studio's files under the test folder. Two
        // service URLs lose their trailing slash, while the update URL keeps it.
        var studio = Start("Melreto.Studio.dll", [], new Dictionary<string, string>
        {
            ["HOME"] = Path.Combine(folder, "home"),
            ["XDG_DATA_HOME"] = Path.Combine(folder, "home", ".local", "share"),
            ["TMPDIR"] = Path.Combine(folder, "tmp"),
            ["MELRETO_SUPABASE_URL"] = cloud.BaseUri.ToString().TrimEnd('/'),
            ["MELRETO_SUPABASE_PUBLISHABLE_KEY"] = "test-key",
            ["MELRETO_POSTHOG_API_HOST"] = cloud.BaseUri.ToString().TrimEnd('/'),
            ["MELRETO_UPDATE_BASE_URL"] = cloud.BaseUri.ToString(),
            ["MELRETO_MCP_PORT"] = mcpPort.ToString(),
            ["MELRETO_DISCOVERY_PORT"] = discoveryPort.ToString(),
            ["MELRETO_AGENT_LISTEN_ADDRESS"] = "127.0.0.1",
        });
        Directory.CreateDirectory(Path.Combine(folder, "tmp"));
        // Commands are sent only after this line appears in the Studio's output.
        await WaitForOutputAsync("stand-in console");

        // Sign up: the gate closes and the dashboard is the workspace's panel.
        await SendAsync("set \"Full name\" Ada Lovelace", "set \"Company\" Analytical Engines", "set \"Email\" ada@example.com", "set \"Password\" secret123",
            "set \"Confirm password\" secret123", "tap \"Create account\"");
        // The dashboard alone is not enough, because the gate's title can still be in the tree.
        // GateIsHidden also requires the gate to be marked hidden.
        await PollTreeAsync(tree => tree.Contains("DashboardPanelView") && GateIsHidden(tree));

        // Register an app, issue its pairing config and let the agent pair with the exported file.
        await SendAsync("tap \"Apps\"", "tap \"New App\"", "set \"Name\" Shop", "set \"App ID\" com.example.shop", "tap \"Issue Pairing Config\"");
        // The alert line carries the config path after 'File: '. Group 1 is the run of non-space
        // characters ending in .json.
        string configPath = Regex.Match(await WaitForOutputAsync("? [alert] Pairing Config:"), @"File: (\S+\.json)").Groups[1].Value;
        await SendAsync("answer OK");
        string sandbox = Directory.CreateDirectory(Path.Combine(folder, "sandbox")).FullName;
        // The agent serves this folder, so shop.db with its two rows is what the Tools panel later
        // lists and queries.
        CreateDatabase(Path.Combine(sandbox, "shop.db"));
        var agent = Start("melreto-agent.dll", ["--config", configPath, "--folder", sandbox, "--host", "127.0.0.1", "--discovery-port", discoveryPort.ToString(), "--identity", Path.Combine(folder, "device.json")], []);
        // Start leaves the agent's output uncollected, so its first line can be read directly. The
        // second space-separated field loses its 'session=' prefix; for example, 'paired
        // session=abc' gives 'abc'.
        string sessionId = (await agent.StandardOutput.ReadLineAsync())!.Split(' ')[1]["session=".Length..];

        await SendAsync("tap \"Dashboard\"");
        await PollTreeAsync(tree => tree.Contains("Label \"Shop\"") && tree.Contains("Agent stand-in"));

        // A query through the Tools panel's database provider returns the agent's rows.
        await SendAsync("tap \"Tools\"");
        await PollTreeAsync(tree => tree.Contains("Label \"Database\""));
        await SendAsync("tap \"Database\"", "tap \"Refresh\"");
        await PollTreeAsync(tree => tree.Contains("Label \"shop.db\""));
        // Replaces the default query text with one that returns the two names ordered by id.
        await SendAsync($"set \"{DefaultDatabaseQuery}\" select name from items order by id", "tap \"Run Query\"");
        await PollTreeAsync(tree => tree.Contains("Label \"name: Tea\"") && tree.Contains("Label \"name: Cake\""));

        // An annotation added on the dashboard's timeline reaches an AI agent through the daemon.
        await SendAsync("tap \"Dashboard\"", "tap \"Shop\"", "drag metricsChart 40% 50% 70% 50% right");
        await WaitForOutputAsync("? [sheet] Timeline Selection");
        await SendAsync("answer Add Annotation", "set AnnotationLabelEntry Login button overlaps footer", "tap \"Done\"");
        // The annotation can reach the daemon after the UI shows it, so the daemon is rerun on
        // each poll. Returning null makes PollAsync wait and try again.
        var mcp = await PollAsync(async () =>
        {
            // Two JSON-RPC lines go to the daemon: initialize, then a melreto_get_annotations call
            // for the agent's session.
            var result = await McpStdioDaemonTests.RunDaemonAsync(
                """{"jsonrpc":"2.0","id":1,"method":"initialize","params":{"protocolVersion":"2025-06-18","capabilities":{},"clientInfo":{"name":"agent","version":"1"}}}""" + "\n" +
                new JsonObject { ["jsonrpc"] = "2.0", ["id"] = 2, ["method"] = "tools/call", ["params"] = new JsonObject { ["name"] = "melreto_get_annotations", ["arguments"] = new JsonObject { ["sessionId"] = sessionId } } }.ToJsonString() + "\n",
                "mcp-stdio", "--mcp-url", $"https://localhost:{mcpPort}/mcp/");
            return result.Output.Contains("Login button overlaps footer") ? result.Output : null;
        });
        var annotations = JsonNode.Parse(mcp.Split('\n', StringSplitOptions.RemoveEmptyEntries)[1])!["result"]!["structuredContent"]!["annotations"]!.AsArray();
        Assert.Equal("Login button overlaps footer", Assert.Single(annotations)!["label"]!.GetValue<string>());

        // Closing asks first, then stops the runtime and ends the process.
        await SendAsync("close");
        await WaitForOutputAsync("? [alert] Close Studio?");
        await SendAsync("answer Close");
        // If the Studio has not exited within 60 seconds, WaitForExitAsync throws and the test
        // fails.
        using var exited = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        await studio.WaitForExitAsync(exited.Token);
        Assert.Equal(0, studio.ExitCode);
    }

    public async ValueTask DisposeAsync()
    {
        // Each process still running is killed together with its children before disposal, so none
        // outlive the test.
        foreach (var process in processes)
        {
            if (!process.HasExited)
            {
                process.Kill(entireProcessTree: true);
                await process.WaitForExitAsync();
            }

            process.Dispose();
        }

        Directory.Delete(folder, recursive: true);
    }

    /// <summary>The sign-in gate is the Grid that holds its title three levels up in the tree.</summary>
    private static bool GateIsHidden(string tree)
    {
        var lines = tree.Split('\n');
        int title = Array.FindIndex(lines, line => line.Contains("Label \"Create your Melreto account\""));
        // The title's indent is its count of leading whitespace. With no title, indent is 0, so
        // the search below looks for indent -6, finds nothing and returns false.
        int indent = title < 0 ? 0 : lines[title].Length - lines[title].TrimStart().Length;
        // Searches backwards from the title for the nearest Grid indented 6 columns less. For
        // example, a title at indent 12 picks the closest earlier Grid at indent 6.
        int gate = Array.FindLastIndex(lines, Math.Max(title, 0), line => line.Length - line.TrimStart().Length == indent - 6 && line.TrimStart().StartsWith("Grid"));
        return gate >= 0 && lines[gate].Contains("[hidden]");
    }

    private static void CreateDatabase(string path)
    {
        // With Pooling=false, no pooled connection keeps shop.db open after this method returns.
        using var connection = new SqliteConnection($"Data Source={path};Pooling=false");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "create table items(id integer primary key, name text); insert into items(name) values ('Tea'), ('Cake');";
        command.ExecuteNonQuery();
    }

    private Process Start(string dll, string[] args, Dictionary<string, string> environment)
    {
        // Stdin carries commands to the Studio, and the agent's stdout is read by the test.
        var startInfo = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        startInfo.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, dll));
        args.ToList().ForEach(startInfo.ArgumentList.Add);
        foreach (var (name, value) in environment)
        {
            startInfo.Environment[name] = value;
        }

        var process = Process.Start(startInfo)!;
        processes.Add(process);
        // Only the Studio gets event-based reading. The agent's stdout stays free for
        // ReadLineAsync, which cannot be mixed with BeginOutputReadLine on the same stream.
        if (processes.Count == 1)
        {
            // The events arrive on other threads while polls read the builder, hence the lock.
            process.OutputDataReceived += (_, e) => { lock (studioOutput) { studioOutput.AppendLine(e.Data); } };
            process.ErrorDataReceived += (_, e) => { lock (studioOutput) { studioOutput.AppendLine(e.Data); } };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
        }

        return process;
    }

    private async Task SendAsync(params string[] commands)
    {
        foreach (string command in commands)
        {
            await processes[0].StandardInput.WriteLineAsync(command);
            await processes[0].StandardInput.FlushAsync();
            // The pause gives the Studio time to act on each command before the next one arrives.
            await Task.Delay(300);
        }
    }

    /// <summary>Returns the first output line holding the text, written at any time so far.</summary>
    private Task<string> WaitForOutputAsync(string text) => PollAsync(() =>
    {
        lock (studioOutput)
        {
            // Searches all output so far, so a line printed before this call also counts. Null
            // keeps PollAsync polling.
            return Task.FromResult(studioOutput.ToString().Split('\n').FirstOrDefault(line => line.Contains(text, StringComparison.Ordinal)));
        }
    });

    private Task PollTreeAsync(Func<string, bool> condition) => PollAsync(async () =>
    {
        int start;
        lock (studioOutput)
        {
            // Only output written after this point is checked, so a stale tree from an earlier
            // dump cannot satisfy the condition.
            start = studioOutput.Length;
        }

        await SendAsync("tree");
        // The delay lets the new dump finish printing before it is read.
        await Task.Delay(700);
        lock (studioOutput)
        {
            string tree = studioOutput.ToString(start, studioOutput.Length - start);
            return condition(tree) ? tree : null;
        }
    });

    private async Task<T> PollAsync<T>(Func<Task<T?>> probe) where T : class
    {
        // Up to 60 probes, 500 ms apart, before giving up.
        for (int attempt = 0; attempt < 60; attempt++)
        {
            if (await probe() is { } value)
            {
                return value;
            }

            await Task.Delay(500);
        }

        lock (studioOutput)
        {
            // Includes the last 4000 characters, or all of a shorter output, to show where the
            // Studio stopped.
            throw new TimeoutException("The Studio did not get there in time. Its output ended with:\n" + studioOutput.ToString()[^Math.Min(4000, studioOutput.Length)..]);
        }
    }
}
