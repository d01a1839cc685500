namespace Melreto.Host;

public enum HostRuntimeMcpEventKind
{
    Request,
    Response
}

/// <summary>
/// One JSON-RPC message that crossed the MCP endpoint: the request as it arrived, or the response
/// with the request it answers.
/// </summary>
public sealed record HostRuntimeMcpEvent(
    HostRuntimeMcpEventKind Kind,
    string Method,
    bool IsNotification,
    bool IsSuccess,
    string RequestBody,
    string ResponseBody);

/// <summary>
/// One HTTP exchange with the MCP endpoint, as the audit log keeps it.
/// </summary>
public sealed record HostRuntimeMcpAuditEntry
{
    public required string EntryId { get; init; }

    public required DateTimeOffset ReceivedUtc { get; init; }

    public required string HttpMethod { get; init; }

    public required string Path { get; init; }

    public string RpcMethod { get; init; } = string.Empty;

    public string ClientName { get; init; } = string.Empty;

    public string SessionId { get; init; } = string.Empty;

    public string ProtocolVersion { get; init; } = string.Empty;

    public bool IsNotification { get; init; }

    public bool IsSuccess { get; init; }

    public int HttpStatusCode { get; init; }

    public long DurationMs { get; init; }

    public string Outcome { get; init; } = string.Empty;

    public string RequestBody { get; init; } = string.Empty;

    public string ResponseBody { get; init; } = string.Empty;
}
