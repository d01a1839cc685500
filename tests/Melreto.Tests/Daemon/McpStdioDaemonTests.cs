/*
 * Runs the built daemon as a child process under dotnet, writing JSON-RPC lines to its standard
 * input and collecting its standard output, standard error and exit code. The daemon runs against
 * either a recording HTTP server on loopback or a free port where nothing listens. The tests check
 * per-line forwarding and the MCP session headers carried through to a closing DELETE. They also
 * check -32000 replies for unreachable or refused requests, -32700 and -32600 for malformed input,
 * and command-line parsing. FreePort and IsFree pick loopback ports, and other test classes call
 * FreePort as well. RecordingMcpServer logs each request's method and MCP headers under a lock and
 * answers POSTs by echoing the method.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;

namespace Melreto.Tests.Daemon;

/// <summary>
/// Runs the built melreto-daemon the way an MCP client starts it, so Program.Main joins
/// ParseArgs and StdioMcpProxy exactly as it does for users.
/// </summary>
public sealed class McpStdioDaemonTests
{
    [Fact]
    public async Task Forwards_each_line_and_carries_session_headers_to_the_closing_delete()
    {
        // Disposing the server at the end of the test closes its listener and ends its serve loop.
        using var server = new RecordingMcpServer();
        // Two requests on separate lines, with the "mcp-stdio" command before the endpoint option.
        var result = await RunDaemonAsync(
            "{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"initialize\"}\n{\"jsonrpc\":\"2.0\",\"id\":2,\"method\":\"ping\"}\n",
            "mcp-stdio", "--mcp-url", server.Endpoint);

        Assert.Equal(0, result.ExitCode);
        string[] lines = result.Output.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal(2, lines.Length);
        Assert.Equal(1, JsonNode.Parse(lines[0])!["id"]!.GetValue<int>());
        Assert.Equal("ping", JsonNode.Parse(lines[1])!["result"]!["echo"]!.GetValue<string>());

        var requests = server.Requests;
        // Two POSTs and one DELETE are expected, the DELETE sent once input ends. The first POST
        // has no session headers, and both later requests repeat the session id and protocol
        // version from the server's responses.
        Assert.Equal(3, requests.Count);
        Assert.Equal(("POST", null, null), (requests[0].Method, requests[0].SessionId, requests[0].ProtocolVersion));
        Assert.Equal(("POST", "session-1", "2025-06-18"), (requests[1].Method, requests[1].SessionId, requests[1].ProtocolVersion));
        Assert.Equal(("DELETE", "session-1", "2025-06-18"), (requests[2].Method, requests[2].SessionId, requests[2].ProtocolVersion));
    }

    [Fact]
    public async Task Unreachable_endpoint_answers_requests_with_32000_and_notifications_with_nothing()
    {
        // A port found free by FreePort, with no server started on it, so every forward fails to
        // connect.
        string endpoint = $"http://127.0.0.1:{FreePort()}/mcp/";
        var result = await RunDaemonAsync(
            "{\"jsonrpc\":\"2.0\",\"method\":\"notifications/initialized\"}\n{\"jsonrpc\":\"2.0\",\"id\":7,\"method\":\"ping\"}\n",
            "--mcp-url", endpoint);

        Assert.Equal(0, result.ExitCode);
        // Only one output line is expected: the notification has no id and gets no reply, while
        // request 7 gets -32000, and the reason is written to standard error.
        string line = Assert.Single(result.Output.Split('\n', StringSplitOptions.RemoveEmptyEntries));
        var reply = JsonNode.Parse(line)!;
        Assert.Equal(7, reply["id"]!.GetValue<int>());
        Assert.Equal(-32000, reply["error"]!["code"]!.GetValue<int>());
        Assert.Contains("Unable to reach Melreto Studio MCP endpoint", result.Error);
    }

    [Fact]
    public async Task Request_refused_with_an_empty_body_still_gets_a_32000_reply()
    {
        using var server = new RecordingMcpServer();
        // The server answers "expired" with 404 and an empty body; the daemon must still reply to
        // id 3 with -32000 naming the status.
        var result = await RunDaemonAsync("{\"jsonrpc\":\"2.0\",\"id\":3,\"method\":\"expired\"}\n", "--mcp-url", server.Endpoint);

        var reply = JsonNode.Parse(Assert.Single(result.Output.Split('\n', StringSplitOptions.RemoveEmptyEntries)))!;
        Assert.Equal(3, reply["id"]!.GetValue<int>());
        Assert.Equal(-32000, reply["error"]!["code"]!.GetValue<int>());
        Assert.Contains("HTTP 404", reply["error"]!["message"]!.GetValue<string>());
    }

    [Fact]
    public async Task Malformed_input_gets_protocol_errors_without_reaching_the_server()
    {
        using var server = new RecordingMcpServer();
        // The first line is not JSON and the second is JSON but an array, not a request object;
        // neither may produce an HTTP request.
        var result = await RunDaemonAsync("{not json\n[1,2]\n", "--mcp-url", server.Endpoint);

        string[] lines = result.Output.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal(2, lines.Length);
        var parseError = JsonNode.Parse(lines[0])!.AsObject();
        Assert.Equal(-32700, parseError["error"]!["code"]!.GetValue<int>());
        // The parse-error reply must carry an id key whose value is JSON null, since no id could
        // be read.
        Assert.True(parseError.ContainsKey("id"));
        Assert.Null(parseError["id"]);
        Assert.Equal(-32600, JsonNode.Parse(lines[1])!["error"]!["code"]!.GetValue<int>());
        Assert.Empty(server.Requests);
    }

    /// <summary>
    /// Help exits 0 with usage on standard output; each error exits 1 with its message on standard
    /// error. "mcp-stdio" is accepted only as the first argument, so after the option it is
    /// unknown.
    /// </summary>
    [Theory]
    [InlineData(0, "Usage:", "--help")]
    [InlineData(0, "Usage:", "mcp-stdio", "-h")]
    [InlineData(1, "--mcp-url requires a value.", "--mcp-url")]
    [InlineData(1, "Unknown argument 'serve'.", "serve")]
    [InlineData(1, "Unknown argument 'mcp-stdio'.", "--mcp-url", "http://127.0.0.1:1/mcp/", "mcp-stdio")]
    [InlineData(1, "Invalid MCP endpoint URL", "--mcp-url", "relative/path")]
    public async Task Command_line_is_parsed_as_the_program_states(int exitCode, string expectedText, params string[] args)
    {
        var result = await RunDaemonAsync(string.Empty, args);

        Assert.Equal(exitCode, result.ExitCode);
        // The expected text is looked for on standard output for exit 0 and on standard error
        // otherwise.
        Assert.Contains(expectedText, exitCode == 0 ? result.Output : result.Error);
    }

    /// <summary>
    /// Returns the exit code with the whole of standard output and standard error; empty input just
    /// closes standard input at once.
    /// </summary>
    internal static async Task<(int ExitCode, string Output, string Error)> RunDaemonAsync(string input, params string[] args)
    {
        var startInfo = new ProcessStartInfo("dotnet")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        // The daemon assembly is expected beside the test assembly. ArgumentList passes each
        // argument as its own entry, so values need no quoting.
        startInfo.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "melreto-daemon.dll"));
        foreach (string arg in args)
        {
            startInfo.ArgumentList.Add(arg);
        }

        using var process = Process.Start(startInfo)!;
        // Both readers start before any input is written so a full output pipe cannot block the
        // child while the test is still writing or waiting.
        Task<string> output = process.StandardOutput.ReadToEndAsync();
        Task<string> error = process.StandardError.ReadToEndAsync();
        await process.StandardInput.WriteAsync(input);
        // Closing standard input is the end-of-input signal the daemon exits on.
        process.StandardInput.Close();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        // After 60 seconds WaitForExitAsync throws OperationCanceledException, so a daemon that
        // never exits fails the test.
        await process.WaitForExitAsync(timeout.Token);
        return (process.ExitCode, await output, await error);
    }

    /// <summary>
    /// Random start between 0 and 11999, so separate test runs begin at different ports in the
    /// range.
    /// </summary>
    private static int portCounter = Random.Shared.Next(12000);

    /// <summary>
    /// A port for one caller in this test process, TCP or UDP: counted through 20000-31999, below the system's
    /// ephemeral range, so no bind to port 0 is given it, skipping one in use on 127.0.0.1 or ::1.
    /// </summary>
    internal static int FreePort()
    {
        while (true)
        {
            // Increment then modulo keeps the port in 20000–31999; for example, a counter at 11999
            // becomes 12000, which maps to 20000.
            int port = 20000 + Interlocked.Increment(ref portCounter) % 12000;
            // The port must be free on both IPv4 and IPv6 loopback, because a client may resolve
            // either one.
            if (IsFree(IPAddress.Loopback, port) && IsFree(IPAddress.IPv6Loopback, port))
                return port;
        }
    }

    /// <summary>
    /// Binds a TCP listener and a UDP socket to the port and releases both at once through using.
    /// </summary>
    private static bool IsFree(IPAddress address, int port)
    {
        try
        {
            using var listener = new TcpListener(address, port);
            listener.Start();
            using var udp = new UdpClient(new IPEndPoint(address, port));
            return true;
        }
        catch (SocketException error)
        {
            // Only AddressAlreadyInUse marks the port as taken; any other socket error, such as an
            // address family that is not available, counts as free.
            return error.SocketErrorCode != SocketError.AddressAlreadyInUse;
        }
    }

    /// <summary>
    /// An HTTP endpoint on 127.0.0.1 that echoes JSON-RPC ids and issues one MCP session; the method
    /// "expired" is refused with 404 and no body, as for a session the server no longer knows.
    /// </summary>
    private sealed class RecordingMcpServer : IDisposable
    {
        private readonly HttpListener listener = new();
        /// <summary>
        /// Written by the serve loop and read by the test thread, so every access takes a lock on
        /// the list itself.
        /// </summary>
        private readonly List<(string Method, string? SessionId, string? ProtocolVersion)> requests = new();

        public RecordingMcpServer()
        {
            // The endpoint ends in a slash, as an HttpListener prefix must.
            Endpoint = $"http://127.0.0.1:{FreePort()}/mcp/";
            listener.Prefixes.Add(Endpoint);
            listener.Start();
            // The serve loop runs in the background for the server's lifetime; its task is
            // discarded.
            _ = Task.Run(ServeAsync);
        }

        public string Endpoint { get; }

        public IReadOnlyList<(string Method, string? SessionId, string? ProtocolVersion)> Requests
        {
            // Returns a copy taken under the lock, so later requests do not change a list the test
            // holds.
            get { lock (requests) { return requests.ToList(); } }
        }

        private async Task ServeAsync()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    // Only a failure seen after the listener has stopped ends the loop quietly;
                    // other exceptions escape and fault the discarded task.
                    context = await listener.GetContextAsync();
                }
                catch (Exception) when (!listener.IsListening)
                {
                    return;
                }

                lock (requests)
                {
                    // Logged before the body is read so every request, DELETEs included, is
                    // recorded in arrival order.
                    requests.Add((context.Request.HttpMethod, context.Request.Headers["MCP-Session-Id"], context.Request.Headers["MCP-Protocol-Version"]));
                }

                string body = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
                // Every response, including the 404 and the DELETE reply, carries the session id
                // and protocol version.
                context.Response.Headers["MCP-Session-Id"] = "session-1";
                context.Response.Headers["MCP-Protocol-Version"] = "2025-06-18";
                // Only POST bodies are parsed; a DELETE gets neither branch below and is closed
                // with the default status and no body.
                var message = context.Request.HttpMethod == "POST" ? JsonNode.Parse(body)! : null;
                if (message?["method"]?.GetValue<string>() == "expired")
                {
                    context.Response.StatusCode = 404;
                }
                else if (message is not null)
                {
                    // The id is deep-cloned because a JsonNode already owned by the request cannot
                    // be added to a second parent.
                    var reply = new JsonObject
                    {
                        ["jsonrpc"] = "2.0",
                        ["id"] = message["id"]?.DeepClone(),
                        ["result"] = new JsonObject { ["echo"] = message["method"]?.GetValue<string>() },
                    };
                    byte[] bytes = System.Text.Encoding.UTF8.GetBytes(reply.ToJsonString());
                    context.Response.ContentType = "application/json";
                    await context.Response.OutputStream.WriteAsync(bytes);
                }

                // Closing the response sends it; without this the daemon would wait for a reply.
                context.Response.Close();
            }
        }

        // Close alone: on Unix a Stop before it frees the port and Close binds it again to remove the prefix.
        public void Dispose() => listener.Close();
    }
}
