/*
 * Runs a command-line bridge that reads newline-delimited JSON-RPC messages from standard input,
 * posts each one to an HTTP MCP endpoint and writes every reply back to standard output as one
 * JSON line. Main parses the arguments into an options record, resolves the endpoint (the default
 * or --mcp-url) and hands the console streams to the proxy, whose RunAsync result becomes the exit
 * code. The proxy copies the session id and protocol version from each response into later
 * requests, so messages go out one at a time and in order. At the end of input it sends a DELETE
 * to close that session. Failures it can answer become JSON-RPC error objects, and diagnostics go
 * to standard error.
 */
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

internal class Program
{
    private static async Task Main(string[] args)
    {
        // ParseArgs never throws; help, error and run are all encoded in the returned record, and
        // the flags below pick among them.
        McpStdioOptions options = ParseArgs(args);
        // Help is checked before validity, although ParseArgs never sets both.
        if (options.ShowHelp)
        {
            Console.WriteLine("Usage:\n  melreto-daemon mcp-stdio [--mcp-url <url>] [--help]\n\nOptions:\n  --mcp-url <url>  Override the Studio MCP endpoint. Defaults to https://localhost:45125/mcp/.\n  --help           Show this help text.");
            return;
        }

        // An invalid command line prints only the message, with no usage text, and exits with 1.
        if (!options.IsValid)
        {
            Console.Error.WriteLine(options.ErrorMessage);
            Environment.ExitCode = 1;
            return;
        }

        Uri? endpoint;
        try
        {
            // An empty or whitespace-only URL falls back to the built-in default; a relative value
            // such as "mcp/" throws UriFormatException because an absolute URI is required.
            endpoint = string.IsNullOrWhiteSpace(options.McpUrl)
                ? StdioMcpProxy.CreateDefaultEndpoint()
                : new Uri(options.McpUrl, UriKind.Absolute);
        }
        catch (UriFormatException ex)
        {
            Console.Error.WriteLine($"Invalid MCP endpoint URL: {ex.Message}");
            Environment.ExitCode = 1;
            return;
        }

        // UTF8Encoding(false) writes no byte order mark, so stdout begins directly with JSON;
        // AutoFlush pushes each line out as soon as it is written.
        using var output = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true };
        // endpoint is non-null here because every path through the try either assigns it or
        // returns.
        using var proxy = new StdioMcpProxy(
            endpoint: endpoint!,
            input: Console.In,
            output: output,
            error: Console.Error);

        Environment.ExitCode = await proxy.RunAsync();
    }

    /// <summary>
    /// A leading "mcp-stdio" subcommand is optional, matched case-insensitively and skipped. The
    /// remaining arguments are scanned left to right, and the first decisive one wins: ["--bogus",
    /// "--help"] is Invalid, while ["--help", "--bogus"] is Help.
    /// </summary>
    internal static McpStdioOptions ParseArgs(string[] args)
    {
        int index = 0;
        if (args.Length > 0 && string.Equals(args[0], "mcp-stdio", StringComparison.OrdinalIgnoreCase))
        {
            index = 1;
        }

        string? endpoint = null;
        for (int i = index; i < args.Length; i++)
        {
            string arg = args[i];
            if (string.Equals(arg, "--help", StringComparison.OrdinalIgnoreCase)
                || string.Equals(arg, "-h", StringComparison.OrdinalIgnoreCase))
            {
                return McpStdioOptions.Help();
            }

            if (string.Equals(arg, "--mcp-url", StringComparison.OrdinalIgnoreCase))
            {
                // The next argument is taken as the value even if it looks like a flag, so
                // "--mcp-url --help" stores "--help", which Main then rejects when it parses the
                // URI.
                if (i + 1 >= args.Length || string.IsNullOrWhiteSpace(args[i + 1]))
                {
                    return McpStdioOptions.Invalid("--mcp-url requires a value.");
                }

                // If --mcp-url is repeated, the last value wins.
                endpoint = args[++i].Trim();
                continue;
            }

            return McpStdioOptions.Invalid($"Unknown argument '{arg}'.");
        }

        return McpStdioOptions.Valid(endpoint);
    }
}

/// <summary>
/// Only the three factories below build instances; ErrorMessage is empty unless the options are
/// Invalid.
/// </summary>
internal sealed record McpStdioOptions(
    bool IsValid,
    bool ShowHelp,
    string? McpUrl,
    string ErrorMessage)
{
    public static McpStdioOptions Valid(string? mcpUrl)
        => new(IsValid: true, ShowHelp: false, McpUrl: mcpUrl, ErrorMessage: string.Empty);

    public static McpStdioOptions Help()
        => new(IsValid: true, ShowHelp: true, McpUrl: null, ErrorMessage: string.Empty);

    public static McpStdioOptions Invalid(string errorMessage)
        => new(IsValid: false, ShowHelp: false, McpUrl: null, ErrorMessage: errorMessage);
}

/// <summary>
/// Bridges MCP's stdio framing to Melreto's
/// streamable HTTP MCP endpoint hosted by the running Studio process.
/// </summary>
internal sealed class StdioMcpProxy : IDisposable
{
    private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web);
    private const int DefaultMcpPort = 45125;
    private const string DefaultMcpPath = "/mcp/";

    private readonly Uri endpoint;
    private readonly TextReader input;
    private readonly TextWriter output;
    private readonly TextWriter error;
    private readonly HttpClient httpClient;
    /// <summary>
    /// Both stay null until a response carries the matching header. From then on they are sent on
    /// every POST and on the closing DELETE.
    /// </summary>
    private string? sessionId;
    private string? protocolVersion;
    private bool disposed;

    public StdioMcpProxy(Uri endpoint, TextReader input, TextWriter output, TextWriter error)
    {
        this.endpoint = endpoint ?? throw new ArgumentNullException(nameof(endpoint));
        this.input = input ?? throw new ArgumentNullException(nameof(input));
        this.output = output ?? throw new ArgumentNullException(nameof(output));
        this.error = error ?? throw new ArgumentNullException(nameof(error));
        // The client is created once per proxy and released in Dispose; the disposed flag makes a
        // second Dispose a no-op.
        httpClient = CreateHttpClient(endpoint);
    }

    /// <summary>
    /// Each line is handled completely before the next is read, so replies appear in request order.
    /// A null from ReadLineAsync means stdin closed, and only that path closes the remote session.
    /// Cancellation returns 0 without the DELETE, and any other exception is reported with its
    /// innermost message and returns 1.
    /// </summary>
    public async Task<int> RunAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            string? line;
            while ((line = await input.ReadLineAsync(cancellationToken)) != null)
            {
                if (string.IsNullOrWhiteSpace(line))
                {
                    continue;
                }

                await HandleMessageLineAsync(line, cancellationToken);
            }

            await CloseRemoteSessionAsync(cancellationToken);
            return 0;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return 0;
        }
        catch (Exception ex)
        {
            await error.WriteLineAsync($"Melreto MCP stdio proxy failed: {ex.GetBaseException().Message}");
            return 1;
        }
    }

    public void Dispose()
    {
        if (disposed)
        {
            return;
        }

        disposed = true;
        httpClient.Dispose();
    }

    public static Uri CreateDefaultEndpoint()
        => new($"https://localhost:{DefaultMcpPort}{DefaultMcpPath}");

    /// <summary>
    /// The line is parsed only to check its shape and to read its id; the original text is
    /// forwarded unchanged.
    /// </summary>
    private async Task HandleMessageLineAsync(string line, CancellationToken cancellationToken)
    {
        JsonNode? requestId = null;
        bool hasRequestId = false;
        try
        {
            var token = JsonNode.Parse(line);
            if (token is not JsonObject jsonObject)
            {
                // requestId is still null here, so the error reply carries "id": null.
                await WriteProtocolErrorAsync(-32600, "MCP messages must be JSON objects.", requestId, cancellationToken);
                return;
            }

            // A property that is present with a null value still sets hasRequestId, which
            // separates requests from notifications.
            hasRequestId = jsonObject.TryGetPropertyValue("id", out requestId);
        }
        catch (JsonException ex)
        {
            // Parsing failed before the id could be read, so -32700 is reported with a null id.
            await WriteProtocolErrorAsync(-32700, $"Invalid JSON: {ex.Message}", requestId, cancellationToken);
            return;
        }

        using var request = new HttpRequestMessage(HttpMethod.Post, endpoint)
        {
            Content = new StringContent(line, Encoding.UTF8, "application/json")
        };
        // Accepting both media types lets the endpoint answer with plain JSON or with an event
        // stream.
        request.Headers.Accept.ParseAdd("application/json");
        request.Headers.Accept.ParseAdd("text/event-stream");
        if (!string.IsNullOrWhiteSpace(sessionId))
        {
            request.Headers.TryAddWithoutValidation("MCP-Session-Id", sessionId);
        }
        if (!string.IsNullOrWhiteSpace(protocolVersion))
        {
            request.Headers.TryAddWithoutValidation("MCP-Protocol-Version", protocolVersion);
        }

        HttpResponseMessage response;
        try
        {
            // Non-success status codes do not throw here and their bodies are forwarded as-is.
            // With the infinite timeout, only cancellation or a connection failure ends the wait.
            response = await httpClient.SendAsync(request, cancellationToken);
        }
        catch (HttpRequestException ex)
        {
            await HandleForwardingFailureAsync(ex, requestId, hasRequestId, cancellationToken);
            return;
        }

        using (response)
        {
            // Headers are captured before the body is read, so a session id still takes effect
            // when the body is empty.
            CaptureSessionHeaders(response);

            string responseText = await response.Content.ReadAsStringAsync(cancellationToken);
            // Empty bodies (such as an accepted notification) produce no output line, since stdio
            // framing needs one JSON message per line; a request that failed still gets an error.
            if (string.IsNullOrWhiteSpace(responseText))
            {
                if (hasRequestId && !response.IsSuccessStatusCode)
                {
                    await WriteProtocolErrorAsync(-32000, $"Melreto Studio MCP endpoint returned HTTP {(int)response.StatusCode} with an empty body.", requestId, cancellationToken);
                }
                return;
            }

            // Each JSON message, whether sent as JSON or as event-stream data, is written as one line.
            bool isEventStream = string.Equals(response.Content.Headers.ContentType?.MediaType, "text/event-stream", StringComparison.OrdinalIgnoreCase);
            foreach (string message in ExtractMessages(responseText, isEventStream))
            {
                await output.WriteLineAsync(message.AsMemory(), cancellationToken);
            }
            await output.FlushAsync();
        }
    }

    /// <summary>
    /// Event-stream text is split into events at blank lines, and only "data:" fields are kept. A
    /// single space after the colon is dropped, and the data lines of one event are joined with
    /// '\n'. For example, "data: {\"a\":\ndata: 1}\n\n" yields "{\"a\":\n1}", which ToSingleLine
    /// turns into {"a":1}.
    /// </summary>
    private static IEnumerable<string> ExtractMessages(string responseText, bool isEventStream)
    {
        if (!isEventStream)
        {
            yield return ToSingleLine(responseText);
            yield break;
        }

        var data = new StringBuilder();
        foreach (string rawLine in responseText.Split('\n'))
        {
            string eventLine = rawLine.TrimEnd('\r');
            if (eventLine.Length == 0)
            {
                if (data.Length > 0)
                {
                    yield return ToSingleLine(data.ToString());
                    data.Clear();
                }
                continue;
            }

            if (eventLine.StartsWith("data:", StringComparison.Ordinal))
            {
                string value = eventLine.Substring(5);
                if (value.StartsWith(' '))
                {
                    value = value.Substring(1);
                }
                if (data.Length > 0)
                {
                    data.Append('\n');
                }
                data.Append(value);
            }
        }

        // A final event that has no closing blank line is still emitted.
        if (data.Length > 0)
        {
            yield return ToSingleLine(data.ToString());
        }
    }

    /// <summary>
    /// Reserializing compacts valid JSON onto one line, and the literal null parses to a null node
    /// and becomes "null". Text that is not JSON has its line endings replaced, so "a\r\nb" becomes
    /// "a b".
    /// </summary>
    private static string ToSingleLine(string text)
    {
        try
        {
            return JsonNode.Parse(text)?.ToJsonString() ?? "null";
        }
        catch (JsonException)
        {
            return text.ReplaceLineEndings(" ");
        }
    }

    /// <summary>
    /// Notifications get no reply on stdout because JSON-RPC sends no response to them, so the
    /// failure shows up only on stderr.
    /// </summary>
    private async Task HandleForwardingFailureAsync(Exception ex, JsonNode? requestId, bool hasRequestId, CancellationToken cancellationToken)
    {
        await error.WriteLineAsync($"Unable to reach Melreto Studio MCP endpoint at {endpoint}: {ex.GetBaseException().Message}");
        if (!hasRequestId)
        {
            return;
        }

        await WriteProtocolErrorAsync(-32000, "Unable to reach Melreto Studio MCP endpoint. Launch Melreto Studio and confirm the MCP panel is running.", requestId, cancellationToken);
    }

    private async Task WriteProtocolErrorAsync(int code, string message, JsonNode? requestId, CancellationToken cancellationToken)
    {
        // DeepClone is needed because a JsonNode can have only one parent, and the id still
        // belongs to the parsed request object.
        var errorEnvelope = new JsonObject
        {
            ["jsonrpc"] = "2.0",
            ["id"] = requestId?.DeepClone(),
            ["error"] = new JsonObject
            {
                ["code"] = code,
                ["message"] = message
            }
        };

        await output.WriteLineAsync(JsonSerializer.Serialize(errorEnvelope, SerializerOptions).AsMemory(), cancellationToken);
        await output.FlushAsync();
    }

    /// <summary>
    /// A missing header leaves the previous value in place, and for a repeated header only the
    /// first value is kept.
    /// </summary>
    private void CaptureSessionHeaders(HttpResponseMessage response)
    {
        if (response.Headers.TryGetValues("MCP-Session-Id", out var sessionValues))
        {
            sessionId = sessionValues.FirstOrDefault();
        }

        if (response.Headers.TryGetValues("MCP-Protocol-Version", out var versionValues))
        {
            protocolVersion = versionValues.FirstOrDefault();
        }
    }

    /// <summary>
    /// The DELETE runs only when a session id was received, and its response status is ignored.
    /// Connection and I/O failures are swallowed, while other exceptions reach RunAsync.
    /// </summary>
    private async Task CloseRemoteSessionAsync(CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(sessionId))
        {
            return;
        }

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Delete, endpoint);
            request.Headers.TryAddWithoutValidation("MCP-Session-Id", sessionId);
            if (!string.IsNullOrWhiteSpace(protocolVersion))
            {
                request.Headers.TryAddWithoutValidation("MCP-Protocol-Version", protocolVersion);
            }

            using var response = await httpClient.SendAsync(request, cancellationToken);
        }
        catch (HttpRequestException)
        {
            // Best-effort cleanup only.
        }
        catch (IOException)
        {
            // Best-effort cleanup only.
        }
    }

    /// <summary>
    /// Requests are built with the absolute endpoint, so BaseAddress does not change their target.
    /// </summary>
    private static HttpClient CreateHttpClient(Uri endpoint)
    {
        var handler = new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = (request, certificate, chain, sslPolicyErrors)
                => IsTrustedLoopbackCertificate(request.RequestUri, certificate, sslPolicyErrors)
        };

        return new HttpClient(handler)
        {
            Timeout = Timeout.InfiniteTimeSpan,
            BaseAddress = endpoint
        };
    }

    private static bool IsTrustedLoopbackCertificate(Uri? requestUri, X509Certificate2? certificate, SslPolicyErrors sslPolicyErrors)
    {
        if (sslPolicyErrors == SslPolicyErrors.None)
        {
            return true;
        }

        if (requestUri is null || certificate is null || !IsLoopbackHost(requestUri.Host) || !IsLocalhostCertificate(certificate))
        {
            return false;
        }

        return (sslPolicyErrors & ~SslPolicyErrors.RemoteCertificateChainErrors) == 0;
    }

    /// <summary>
    /// The host must equal "localhost" or the text form of the IPv4 or IPv6 loopback address.
    /// </summary>
    private static bool IsLoopbackHost(string host)
    {
        return string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase)
               || string.Equals(host, IPAddress.Loopback.ToString(), StringComparison.Ordinal)
               || string.Equals(host, IPAddress.IPv6Loopback.ToString(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Either check is enough: the certificate's DNS name equals localhost, or its subject contains
    /// "CN=localhost".
    /// </summary>
    private static bool IsLocalhostCertificate(X509Certificate2 certificate)
    {
        return string.Equals(certificate.GetNameInfo(X509NameType.DnsName, false), "localhost", StringComparison.OrdinalIgnoreCase)
               || certificate.Subject.Contains("CN=localhost", StringComparison.OrdinalIgnoreCase);
    }
}
