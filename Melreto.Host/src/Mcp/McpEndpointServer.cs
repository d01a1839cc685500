using System.Collections.Concurrent;
using System.Diagnostics;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using ModelContextProtocol;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;

namespace Melreto.Host.Mcp;

/// <summary>
/// The Studio's streamable-HTTP MCP endpoint. The MCP SDK's server handles the protocol of each
/// session; this class adds what the SDK's HTTP transport lacks for the stdio daemon: every
/// request is answered with one application/json body instead of an event stream. Sessions are
/// made by "initialize", named by MCP-Session-Id and ended by DELETE.
/// </summary>
internal sealed class McpEndpointServer : IAsyncDisposable
{
    private const string SessionHeader = "MCP-Session-Id";
    private const string ProtocolVersionHeader = "MCP-Protocol-Version";
    private readonly ConcurrentDictionary<string, McpEndpointSession> sessions = new(StringComparer.Ordinal);
    private readonly McpServerOptions serverOptions;
    private readonly Action<HostRuntimeMcpEvent> onEvent;
    private readonly Action<HostRuntimeMcpAuditEntry> onExchange;
    private WebApplication? app;

    public McpEndpointServer(McpServerHandlers handlers, Action<HostRuntimeMcpEvent> onEvent, Action<HostRuntimeMcpAuditEntry> onExchange)
    {
        this.onEvent = onEvent;
        this.onExchange = onExchange;
        serverOptions = new McpServerOptions
        {
            ServerInfo = new Implementation { Name = "melreto-studio", Version = typeof(McpEndpointServer).Assembly.GetName().Version?.ToString() ?? "1.0" },
            Capabilities = new ServerCapabilities { Tools = new ToolsCapability(), Resources = new ResourcesCapability() },
            Handlers = handlers,
        };
    }

    public int SessionCount => sessions.Count;

    public async Task StartAsync(int port, X509Certificate2 certificate, CancellationToken cancellationToken)
    {
        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.ListenLocalhost(port, listen => listen.UseHttps(certificate)));
        var application = builder.Build();
        application.MapPost("/mcp", HandlePostAsync);
        application.MapDelete("/mcp", HandleDelete);
        try
        {
            await application.StartAsync(cancellationToken);
        }
        catch
        {
            await application.DisposeAsync();
            throw;
        }

        app = application;
    }

    public async ValueTask DisposeAsync()
    {
        foreach (var session in sessions.Values)
        {
            await session.DisposeAsync();
        }

        sessions.Clear();
        if (app is not null)
        {
            await app.StopAsync();
            await app.DisposeAsync();
            app = null;
        }
    }

    private async Task HandlePostAsync(HttpContext context)
    {
        var stopwatch = Stopwatch.StartNew();
        var receivedUtc = DateTimeOffset.UtcNow;
        string requestBody = await new StreamReader(context.Request.Body, Encoding.UTF8).ReadToEndAsync(context.RequestAborted);
        string? sessionId = context.Request.Headers[SessionHeader].FirstOrDefault();
        JsonRpcMessage? message = null;
        try
        {
            message = JsonSerializer.Deserialize<JsonRpcMessage>(requestBody, McpJsonUtilities.DefaultOptions);
        }
        catch (JsonException)
        {
        }

        string method = message switch
        {
            JsonRpcRequest request => request.Method,
            JsonRpcNotification notification => notification.Method,
            _ => string.Empty
        };
        bool isNotification = message is JsonRpcNotification;
        McpEndpointSession? session = null;
        int status;
        string responseBody = string.Empty;
        string outcome;
        if (message is null)
        {
            (status, responseBody, outcome) = (StatusCodes.Status400BadRequest, ErrorBody(null, McpErrorCode.ParseError, "The body is not a JSON-RPC message."), "Invalid JSON-RPC message");
        }
        else if (string.IsNullOrWhiteSpace(sessionId) && method != RequestMethods.Initialize)
        {
            (status, responseBody, outcome) = (StatusCodes.Status400BadRequest, ErrorBody(message, McpErrorCode.InvalidRequest, "Send initialize first: the request has no MCP-Session-Id."), "Rejected: no session");
        }
        else if (!string.IsNullOrWhiteSpace(sessionId) && !sessions.TryGetValue(sessionId, out session))
        {
            (status, responseBody, outcome) = (StatusCodes.Status404NotFound, ErrorBody(message, McpErrorCode.InvalidRequest, $"Unknown MCP session '{sessionId}'."), "Rejected: unknown session");
        }
        else
        {
            session ??= StartSession(message);
            onEvent(new HostRuntimeMcpEvent(HostRuntimeMcpEventKind.Request, method, isNotification, true, requestBody, string.Empty));
            JsonRpcMessage? reply = await session.Transport.DeliverAsync(message, context.RequestAborted);
            if (reply is null)
            {
                (status, outcome) = (StatusCodes.Status202Accepted, "Accepted");
            }
            else
            {
                responseBody = JsonSerializer.Serialize(reply, McpJsonUtilities.DefaultOptions);
                status = StatusCodes.Status200OK;
                outcome = reply is JsonRpcError error ? $"Error {error.Error.Code}: {error.Error.Message}" : "Success";
                if (method == RequestMethods.Initialize && reply is JsonRpcResponse { Result: JsonObject result })
                {
                    session.ProtocolVersion = result["protocolVersion"]?.GetValue<string>() ?? string.Empty;
                }
            }

            onEvent(new HostRuntimeMcpEvent(HostRuntimeMcpEventKind.Response, method, isNotification, reply is not JsonRpcError, requestBody, responseBody));
            context.Response.Headers[SessionHeader] = session.Id;
            if (session.ProtocolVersion.Length > 0)
            {
                context.Response.Headers[ProtocolVersionHeader] = session.ProtocolVersion;
            }
        }

        context.Response.StatusCode = status;
        if (responseBody.Length > 0)
        {
            context.Response.ContentType = "application/json";
            await context.Response.WriteAsync(responseBody, context.RequestAborted);
        }

        onExchange(new HostRuntimeMcpAuditEntry
        {
            EntryId = Guid.NewGuid().ToString("N"),
            ReceivedUtc = receivedUtc,
            HttpMethod = context.Request.Method,
            Path = context.Request.Path.Value ?? string.Empty,
            RpcMethod = method,
            ClientName = session?.ClientName ?? string.Empty,
            SessionId = session?.Id ?? sessionId ?? string.Empty,
            ProtocolVersion = session?.ProtocolVersion ?? context.Request.Headers[ProtocolVersionHeader].FirstOrDefault() ?? string.Empty,
            IsNotification = isNotification,
            IsSuccess = status < 400 && !responseBody.Contains("\"error\":", StringComparison.Ordinal),
            HttpStatusCode = status,
            DurationMs = stopwatch.ElapsedMilliseconds,
            Outcome = outcome,
            RequestBody = requestBody,
            ResponseBody = responseBody,
        });
    }

    private async Task HandleDelete(HttpContext context)
    {
        var receivedUtc = DateTimeOffset.UtcNow;
        string sessionId = context.Request.Headers[SessionHeader].FirstOrDefault() ?? string.Empty;
        bool removed = sessions.TryRemove(sessionId, out var session);
        if (session is not null)
        {
            await session.DisposeAsync();
        }

        context.Response.StatusCode = removed ? StatusCodes.Status200OK : StatusCodes.Status404NotFound;
        onExchange(new HostRuntimeMcpAuditEntry
        {
            EntryId = Guid.NewGuid().ToString("N"),
            ReceivedUtc = receivedUtc,
            HttpMethod = context.Request.Method,
            Path = context.Request.Path.Value ?? string.Empty,
            ClientName = session?.ClientName ?? string.Empty,
            SessionId = sessionId,
            ProtocolVersion = session?.ProtocolVersion ?? string.Empty,
            IsSuccess = removed,
            HttpStatusCode = context.Response.StatusCode,
            Outcome = removed ? "Session ended" : "Rejected: unknown session",
        });
    }

    private McpEndpointSession StartSession(JsonRpcMessage initialize)
    {
        var transport = new JsonReplyTransport(Guid.NewGuid().ToString("N"));
        var server = McpServer.Create(transport, serverOptions);
        string clientName = (initialize as JsonRpcRequest)?.Params?["clientInfo"]?["name"]?.GetValue<string>() ?? string.Empty;
        var session = new McpEndpointSession(transport, server, clientName);
        sessions[session.Id] = session;
        return session;
    }

    private static string ErrorBody(JsonRpcMessage? message, McpErrorCode code, string text)
    {
        var error = new JsonObject
        {
            ["jsonrpc"] = "2.0",
            ["id"] = message is JsonRpcMessageWithId withId ? JsonSerializer.SerializeToNode(withId.Id, McpJsonUtilities.DefaultOptions) : null,
            ["error"] = new JsonObject { ["code"] = (int)code, ["message"] = text },
        };
        return error.ToJsonString();
    }

    private sealed class McpEndpointSession : IAsyncDisposable
    {
        private readonly CancellationTokenSource stopping = new();
        private readonly Task running;

        public McpEndpointSession(JsonReplyTransport transport, McpServer server, string clientName)
        {
            Transport = transport;
            Server = server;
            ClientName = clientName;
            running = server.RunAsync(stopping.Token);
        }

        public string Id => Transport.SessionId;

        public JsonReplyTransport Transport { get; }

        public McpServer Server { get; }

        public string ClientName { get; }

        public string ProtocolVersion { get; set; } = string.Empty;

        public async ValueTask DisposeAsync()
        {
            stopping.Cancel();
            await Transport.DisposeAsync();
            try
            {
                await running;
            }
            catch (OperationCanceledException)
            {
            }

            await Server.DisposeAsync();
        }
    }

    /// <summary>
    /// Hands each posted message to the session's server and returns the server's reply to a
    /// request (matched by id). Messages the server starts itself have no HTTP exchange to ride on
    /// and are dropped.
    /// </summary>
    private sealed class JsonReplyTransport(string sessionId) : ITransport
    {
        private readonly Channel<JsonRpcMessage> incoming = Channel.CreateUnbounded<JsonRpcMessage>();
        private readonly ConcurrentDictionary<RequestId, TaskCompletionSource<JsonRpcMessage>> pending = new();

        public string SessionId { get; } = sessionId;

        public ChannelReader<JsonRpcMessage> MessageReader => incoming.Reader;

        public async Task<JsonRpcMessage?> DeliverAsync(JsonRpcMessage message, CancellationToken cancellationToken)
        {
            if (message is not JsonRpcRequest request)
            {
                await incoming.Writer.WriteAsync(message, cancellationToken);
                return null;
            }

            var reply = new TaskCompletionSource<JsonRpcMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
            pending[request.Id] = reply;
            try
            {
                await incoming.Writer.WriteAsync(message, cancellationToken);
                return await reply.Task.WaitAsync(cancellationToken);
            }
            finally
            {
                pending.TryRemove(request.Id, out _);
            }
        }

        public Task SendMessageAsync(JsonRpcMessage message, CancellationToken cancellationToken = default)
        {
            if (message is JsonRpcMessageWithId reply and (JsonRpcResponse or JsonRpcError) && pending.TryRemove(reply.Id, out var waiter))
            {
                waiter.TrySetResult(message);
            }

            return Task.CompletedTask;
        }

        public ValueTask DisposeAsync()
        {
            incoming.Writer.TryComplete();
            foreach (var waiter in pending.Values)
            {
                waiter.TrySetCanceled();
            }

            return ValueTask.CompletedTask;
        }
    }
}
