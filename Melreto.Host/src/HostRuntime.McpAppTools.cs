using System.Text.Json.Nodes;
using ModelContextProtocol.Protocol;

namespace Melreto.Host;

public sealed partial class HostRuntime
{
    /// <summary>
    /// The tool catalog of a connected app: the session named, else the newest connected session of
    /// the app named.
    /// </summary>
    private async Task<CallToolResult> CallListAppToolsAsync(string sessionId, string appId, CancellationToken cancellationToken)
    {
        if (sessionId.Length == 0)
        {
            sessionId = agentConnections
                .Where(pair => !pair.Value.IsClosed && pair.Value.AppId == appId)
                .Select(pair => TryGetSessionSnapshot(pair.Key, out var session) ? session : null)
                .OfType<AppSessionSnapshot>()
                .OrderByDescending(session => session.LastUpdatedUtc)
                .FirstOrDefault()?.SessionId ?? string.Empty;
        }

        var response = await QueryAppToolsAsync(sessionId, cancellationToken);
        if (!response.Success || response.Envelope?.Payload is not JsonObject catalog)
        {
            return McpToolError(response.Message);
        }

        return McpToolResult(new JsonObject
        {
            ["sessionId"] = sessionId,
            ["appId"] = agentConnections.TryGetValue(sessionId, out var connection) ? connection.AppId : appId,
            ["catalog"] = catalog.DeepClone()
        });
    }
}
