using System.Text.Json;
using System.Text.Json.Nodes;
using Melreto.Host.Mcp;
using ModelContextProtocol;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;

namespace Melreto.Host;

/// <summary>
/// The MCP endpoint that AI agents reach through melreto-daemon: its state, its audit log, and
/// the tools and resources it offers over the session store and the device link.
/// </summary>
public sealed partial class HostRuntime
{
    /// <summary>
    /// Audit list cap: adding the 501st entry removes the oldest, so the list never holds more than
    /// 500.
    /// </summary>
    private const int MaximumMcpAuditEntries = 500;
    private const string ListAppToolsToolName = "melreto_list_app_tools";
    private const string GetAnnotationsToolName = "melreto_get_annotations";
    private const string CallAppToolToolName = "melreto_call_app_tool";
    private const string FullMcpTrafficPreferenceKey = "melreto.studio.preferences.capture_full_mcp_traffic_to_disk";
    /// <summary>
    /// Web defaults give camelCase property names, so audit lines and tool payloads use camelCase
    /// keys.
    /// </summary>
    private static readonly JsonSerializerOptions McpJson = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// The list is also its own lock object; both GetMcpAuditLogEntries and OnMcpExchange take it
    /// before touching it.
    /// </summary>
    private readonly List<HostRuntimeMcpAuditEntry> mcpAuditEntries = [];
    /// <summary>
    /// This is null until a start succeeds and again after a stop, so McpConnectedClientCount reads
    /// 0 in those states.
    /// </summary>
    private McpEndpointServer? mcpServer;

    /// <summary>
    /// The port of the MCP endpoint on localhost: MELRETO_MCP_PORT, else 45125; set it before StartAsync.
    /// </summary>
    public int McpPort { get; set; } =
        int.TryParse(Environment.GetEnvironmentVariable("MELRETO_MCP_PORT"), out var port) ? port : 45125;

    public string McpEndpoint => $"https://localhost:{McpPort}/mcp/";

    public string McpStatusText { get; private set; } = "Stopped";

    /// <summary>
    /// The count is 0 while no server is running, because mcpServer is null then.
    /// </summary>
    public int McpConnectedClientCount => mcpServer?.SessionCount ?? 0;

    /// <summary>
    /// This is set from the exchange's ReceivedUtc, not from the local clock.
    /// </summary>
    public DateTimeOffset? McpLastRequestUtc { get; private set; }

    public event EventHandler? McpStateChanged;

    public event EventHandler<HostRuntimeMcpEvent>? McpEventOccurred;

    public IReadOnlyList<HostRuntimeMcpAuditEntry> GetMcpAuditLogEntries()
    {
        lock (mcpAuditEntries)
        {
            // The copy is taken under the lock, so callers get a snapshot that later adds and
            // evictions do not change.
            return mcpAuditEntries.ToArray();
        }
    }

    private async Task StartMcpServerAsync(CancellationToken cancellationToken)
    {
        // A call without params passes a null tool name, which ends in the unknown-tool protocol
        // error in CallMcpToolAsync.
        var handlers = new McpServerHandlers
        {
            ListToolsHandler = (_, _) => ValueTask.FromResult(new ListToolsResult { Tools = CreateMcpTools() }),
            CallToolHandler = (request, cancellation) => CallMcpToolAsync(request.Params?.Name, request.Params?.Arguments, cancellation),
            ListResourceTemplatesHandler = (_, _) => ValueTask.FromResult(new ListResourceTemplatesResult { ResourceTemplates = CreateMcpResourceTemplates() }),
            ListResourcesHandler = (_, _) => ValueTask.FromResult(new ListResourcesResult { Resources = CreateMcpResources() }),
            ReadResourceHandler = (request, cancellation) => ReadMcpResourceAsync(request.Params?.Uri, cancellation),
        };
        // The server reports events and finished exchanges back to this runtime through the two
        // callbacks.
        var server = new McpEndpointServer(handlers, OnMcpEvent, OnMcpExchange);
        try
        {
            // Failures here, like bind failures in StartAsync, fall into the catch below when they
            // are IO, cryptographic or invalid-operation exceptions.
            var certificate = LocalhostCertificate.LoadOrCreate(ApplicationPaths.ApplicationDataPath);
            await server.StartAsync(McpPort, certificate, cancellationToken);
            // mcpServer is assigned only after StartAsync succeeds, so a failed start leaves it
            // null and StopMcpServerAsync has nothing to dispose.
            mcpServer = server;
            McpStatusText = $"Listening on {McpEndpoint}";
        }
        catch (Exception exception) when (exception is IOException or System.Security.Cryptography.CryptographicException or InvalidOperationException)
        {
            // The unassigned server is disposed here, and the failure reason goes both to the
            // status text and to the startup warnings.
            await server.DisposeAsync();
            McpStatusText = $"Unavailable: {exception.GetBaseException().Message}";
            AddStartupWarning($"The MCP endpoint could not listen on port {McpPort} ({exception.GetBaseException().Message}). AI agents cannot reach Melreto Studio until the port is free.");
        }

        // This is raised in both outcomes, so observers always see the new status text.
        McpStateChanged?.Invoke(this, EventArgs.Empty);
    }

    private async Task StopMcpServerAsync()
    {
        if (mcpServer is { } server)
        {
            // The field is cleared before the await, so McpConnectedClientCount already reads 0
            // while disposal runs.
            mcpServer = null;
            await server.DisposeAsync();
        }

        McpStatusText = "Stopped";
        McpStateChanged?.Invoke(this, EventArgs.Empty);
    }

    private void OnMcpEvent(HostRuntimeMcpEvent mcpEvent) => McpEventOccurred?.Invoke(this, mcpEvent);

    private void OnMcpExchange(HostRuntimeMcpAuditEntry entry)
    {
        lock (mcpAuditEntries)
        {
            mcpAuditEntries.Add(entry);
            if (mcpAuditEntries.Count > MaximumMcpAuditEntries)
            {
                // Removing index 0 drops the oldest entry, keeping the list in arrival order.
                mcpAuditEntries.RemoveAt(0);
            }
        }

        McpLastRequestUtc = entry.ReceivedUtc;
        // The preference is read from disk on every exchange, so a change in the Studio takes
        // effect on the next exchange without a restart.
        if (ReadBooleanStudioPreference(FullMcpTrafficPreferenceKey))
        {
            WriteMcpTrafficToDisk(entry);
        }

        McpStateChanged?.Invoke(this, EventArgs.Empty);
    }

    private void WriteMcpTrafficToDisk(HostRuntimeMcpAuditEntry entry)
    {
        try
        {
            // Each day of ReceivedUtc gets its own file, with one serialized entry per line.
            string folder = Path.Combine(ApplicationPaths.ApplicationLogsPath, "mcp-audit");
            Directory.CreateDirectory(folder);
            // IO and access failures are swallowed, so a disk problem never fails the MCP exchange
            // itself.
            File.AppendAllText(Path.Combine(folder, $"mcp-traffic-{entry.ReceivedUtc:yyyyMMdd}.jsonl"), JsonSerializer.Serialize(entry, McpJson) + Environment.NewLine);
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Reads a true/false value that the Studio keeps in studio-preferences.json beside the host's
    /// data; a missing file or key reads as false.
    /// </summary>
    private bool ReadBooleanStudioPreference(string key)
    {
        try
        {
            string path = Path.Combine(ApplicationPaths.ApplicationDataPath, "studio-preferences.json");
            // A missing file or missing key yields null, which the next line reads as false.
            var value = File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path))?[key] : null;
            // ToString of the node gives the raw value, so both a JSON true and the string "true"
            // enable the setting (case-insensitively); anything else, such as 1, reads as false.
            return value is not null && bool.TryParse(value.ToString(), out bool enabled) && enabled;
        }
        catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// The input schemas are built as JsonObject trees and converted to JsonElement. Neither id is
    /// required for the app tools, because ResolveMcpAppSessionId falls back from sessionId to
    /// appId.
    /// </summary>
    private static List<Tool> CreateMcpTools() =>
    [
        new Tool
        {
            Name = ListAppToolsToolName,
            Description = "Lists the remote tools that a connected app offers. Give the live session id, or the app id to use its newest connected session.",
            InputSchema = JsonSerializer.SerializeToElement(new JsonObject
            {
                ["type"] = "object",
                ["properties"] = new JsonObject
                {
                    ["sessionId"] = new JsonObject { ["type"] = "string", ["description"] = "A live app session id." },
                    ["appId"] = new JsonObject { ["type"] = "string", ["description"] = "An app id; its newest connected session is used." },
                },
            }),
        },
        new Tool
        {
            Name = GetAnnotationsToolName,
            Description = "Returns the annotations saved on a recorded session.",
            InputSchema = JsonSerializer.SerializeToElement(new JsonObject
            {
                ["type"] = "object",
                ["properties"] = new JsonObject { ["sessionId"] = new JsonObject { ["type"] = "string" } },
                ["required"] = new JsonArray("sessionId"),
            }),
        },
        new Tool
        {
            Name = CallAppToolToolName,
            Description = "Runs a tool of a connected app's catalog (see melreto_list_app_tools) and returns the app's result. Give the live session id, or the app id to use its newest connected session.",
            InputSchema = JsonSerializer.SerializeToElement(new JsonObject
            {
                ["type"] = "object",
                ["properties"] = new JsonObject
                {
                    ["sessionId"] = new JsonObject { ["type"] = "string", ["description"] = "A live app session id." },
                    ["appId"] = new JsonObject { ["type"] = "string", ["description"] = "An app id; its newest connected session is used." },
                    ["toolId"] = new JsonObject { ["type"] = "string", ["description"] = "A tool id from the app's catalog." },
                    ["arguments"] = new JsonObject { ["type"] = "object", ["description"] = "The tool's arguments." },
                },
                ["required"] = new JsonArray("toolId"),
            }),
        },
    ];

    private async ValueTask<CallToolResult> CallMcpToolAsync(string? toolName, IDictionary<string, JsonElement>? arguments, CancellationToken cancellationToken)
    {
        // Only string arguments count, and they are trimmed. A missing, null or non-string
        // argument becomes an empty string, which the callees treat as not given.
        string Argument(string name) => arguments is not null && arguments.TryGetValue(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString()!.Trim() : string.Empty;

        switch (toolName)
        {
            case ListAppToolsToolName:
                return await CallListAppToolsAsync(Argument("sessionId"), Argument("appId"), cancellationToken);

            case GetAnnotationsToolName:
            {
                string sessionId = Argument("sessionId");
                // An empty id skips the lookup, so the error then reads "Session '' was not
                // found."
                var snapshot = sessionId.Length == 0 ? null : await LoadSessionSnapshotAsync(sessionId, null, cancellationToken);
                return snapshot is null
                    ? McpToolError($"Session '{sessionId}' was not found.")
                    : McpToolResult(new JsonObject
                    {
                        ["sessionId"] = snapshot.SessionId,
                        ["annotations"] = JsonSerializer.SerializeToNode(snapshot.Annotations, McpJson),
                    });
            }

            case CallAppToolToolName:
                return await CallMcpAppToolAsync(
                    Argument("sessionId"),
                    Argument("appId"),
                    Argument("toolId"),
                    arguments is not null && arguments.TryGetValue("arguments", out var appArguments) && appArguments.ValueKind == JsonValueKind.Object ? JsonObject.Create(appArguments) : null,
                    cancellationToken);

            default:
                // Unknown names become a protocol error with InvalidParams, not a tool result with
                // IsError.
                throw new McpProtocolException($"Unknown tool: '{toolName}'.", McpErrorCode.InvalidParams);
        }
    }

    /// <summary>
    /// The payload is sent twice, as a text block and as structured content, so a client reading
    /// either form gets the same JSON.
    /// </summary>
    private static CallToolResult McpToolResult(JsonObject structuredContent) => new()
    {
        Content = [new TextContentBlock { Text = structuredContent.ToJsonString(McpJson) }],
        StructuredContent = JsonSerializer.SerializeToElement(structuredContent),
    };

    /// <summary>
    /// IsError reports a tool-level failure inside a normal result, which the agent sees as the
    /// tool's answer.
    /// </summary>
    private static CallToolResult McpToolError(string message) => new()
    {
        Content = [new TextContentBlock { Text = message }],
        IsError = true,
    };

    /// <summary>
    /// These templates advertise the three URI shapes that ReadMcpResourceAsync accepts.
    /// </summary>
    private static List<ResourceTemplate> CreateMcpResourceTemplates() =>
    [
        new ResourceTemplate { Name = "session-annotations", UriTemplate = "melreto://sessions/{sessionId}/annotations", MimeType = "application/json", Description = "The annotations saved on a session." },
        new ResourceTemplate { Name = "session-visual-trees", UriTemplate = "melreto://sessions/{sessionId}/visual-trees", MimeType = "application/json", Description = "The visual-tree snapshots captured in a session." },
        new ResourceTemplate { Name = "session-focused-control", UriTemplate = "melreto://sessions/{sessionId}/focused-control", MimeType = "application/json", Description = "The control selected in the Studio's visual tree for a live session." },
    ];

    /// <summary>
    /// Every stored session gets an annotations resource and a visual-trees resource. A
    /// focused-control resource is added only for ids in focusedControls, and ids are escaped so
    /// they stay one path segment.
    /// </summary>
    private List<Resource> CreateMcpResources() => GetSessionSummaries()
        .SelectMany(session => new[]
        {
            new Resource { Name = $"{session.SessionId} annotations", Uri = $"melreto://sessions/{Uri.EscapeDataString(session.SessionId)}/annotations", MimeType = "application/json" },
            new Resource { Name = $"{session.SessionId} visual trees", Uri = $"melreto://sessions/{Uri.EscapeDataString(session.SessionId)}/visual-trees", MimeType = "application/json" },
        })
        .Concat(focusedControls.Keys.Select(sessionId =>
            new Resource { Name = $"{sessionId} focused control", Uri = $"melreto://sessions/{Uri.EscapeDataString(sessionId)}/focused-control", MimeType = "application/json" }))
        .ToList();

    private async ValueTask<ReadResourceResult> ReadMcpResourceAsync(string? uri, CancellationToken cancellationToken)
    {
        // melreto://sessions/{escaped id}/annotations|visual-trees|focused-control
        string[] parts = Uri.TryCreate(uri, UriKind.Absolute, out var parsed) && parsed.Scheme == "melreto" && parsed.Host == "sessions"
            ? parsed.AbsolutePath.Trim('/').Split('/')
            : [];
        var snapshot = parts.Length == 2 ? await LoadSessionSnapshotAsync(Uri.UnescapeDataString(parts[0]), null, cancellationToken) : null;
        // The focused-control arm is tried first and needs no stored session. The annotations and
        // visual-trees arms need the loaded snapshot, and every other shape yields null.
        JsonNode? content = (parts.Length == 2 ? parts[1] : null, snapshot) switch
        {
            ("focused-control", _) when focusedControls.TryGetValue(Uri.UnescapeDataString(parts[0]), out var focused) => JsonSerializer.SerializeToNode(focused, McpJson),
            ("annotations", { } session) => JsonSerializer.SerializeToNode(session.Annotations, McpJson),
            ("visual-trees", { } session) => JsonSerializer.SerializeToNode(session.VisualTreeSnapshots, McpJson),
            _ => null
        };
        if (content is null)
        {
            // A malformed URI, an unknown session or an unknown kind all end here as
            // ResourceNotFound.
            throw new McpProtocolException($"Resource not found: '{uri}'.", McpErrorCode.ResourceNotFound);
        }

        // uri is non-null here, because a null uri fails TryCreate, leaves content null and throws
        // above.
        return new ReadResourceResult { Contents = [new TextResourceContents { Uri = uri!, MimeType = "application/json", Text = content.ToJsonString(McpJson) }] };
    }
}
