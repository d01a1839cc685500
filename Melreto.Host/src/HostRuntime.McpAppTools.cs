/*
 * Connects the two MCP app-tool tools to a connected app. Each call first resolves the target
 * session, taking an explicit session id or else the newest open connection of the app id. It then
 * forwards the request through QueryAppToolsAsync or CallAppToolAsync and wraps the reply as an
 * MCP tool result or a tool error.
 */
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
        sessionId = ResolveMcpAppSessionId(sessionId, appId);
        var response = await QueryAppToolsAsync(sessionId, cancellationToken);
        // A reply counts as failed when it is unsuccessful or when its payload is not a JSON
        // object.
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

    /// <summary>
    /// Runs a tool of a connected app, chosen as the catalog is; the app enforces its own guard.
    /// </summary>
    private async Task<CallToolResult> CallMcpAppToolAsync(string sessionId, string appId, string toolId, JsonObject? arguments, CancellationToken cancellationToken)
    {
        // This is checked before resolution, so a call without a toolId never reaches the app.
        if (toolId.Length == 0)
        {
            return McpToolError("Give the toolId of a tool from melreto_list_app_tools.");
        }

        sessionId = ResolveMcpAppSessionId(sessionId, appId);
        var response = await CallAppToolAsync(sessionId, toolId, arguments, cancellationToken);
        if (!response.Success)
        {
            return McpToolError(response.Message);
        }

        return McpToolResult(new JsonObject
        {
            ["sessionId"] = sessionId,
            ["toolId"] = toolId,
            ["message"] = response.Message,
            ["result"] = response.Envelope?.Payload?["result"]?.DeepClone()
        });
    }

    /// <summary>
    /// With no session id, this picks among open connections of appId the one whose snapshot loads
    /// and has the newest LastUpdatedUtc. For example, connections updated at 10:00 and 10:05 give
    /// the 10:05 one. It returns an empty string when none matches.
    /// </summary>
    private string ResolveMcpAppSessionId(string sessionId, string appId) => sessionId.Length > 0
        ? sessionId
        : agentConnections
            .Where(pair => !pair.Value.IsClosed && pair.Value.AppId == appId)
            .Select(pair => TryGetSessionSnapshot(pair.Key, out var session) ? session : null)
            .OfType<AppSessionSnapshot>()
            .OrderByDescending(session => session.LastUpdatedUtc)
            .FirstOrDefault()?.SessionId ?? string.Empty;
}
