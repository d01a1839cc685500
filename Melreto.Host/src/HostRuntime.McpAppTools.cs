using System.Text.Json.Nodes;
using ModelContextProtocol.Protocol;

namespace Melreto.Host;

public sealed partial class HostRuntime
{
    private Task<CallToolResult> CallListAppToolsAsync(string sessionId, string appId, CancellationToken cancellationToken)
        => Task.FromResult(McpToolError("No app is connected: the device link is not part of the runtime yet."));
}
