using System.Text.Json.Nodes;
using Melreto.Tools;

namespace Melreto.Host;

/// <summary>
/// The answer to a remote-tool request. A tool that failed comes back unsuccessful with the app's
/// message and its "tool.error" envelope; an app that is gone, without an envelope.
/// </summary>
public sealed record HostRuntimeAppToolResponse(bool Success, string Message, ToolProtocolEnvelope? Envelope = null);

/// <summary>The control selected in the Studio's visual tree, kept per session for MCP agents.</summary>
public sealed class HostRuntimeFocusedControlSnapshot
{
    public string SessionId { get; init; } = string.Empty;
    public string AppId { get; init; } = string.Empty;
    public string ClientName { get; init; } = string.Empty;
    public string Source { get; init; } = string.Empty;
    public string NodeId { get; init; } = string.Empty;
    public string Type { get; init; } = string.Empty;
    public string Kind { get; init; } = string.Empty;
    public string Label { get; init; } = string.Empty;
    public string AutomationId { get; init; } = string.Empty;
    public DateTimeOffset FocusedAtUtc { get; init; }
    public int Depth { get; init; }
    public int ChildCount { get; init; }
    public JsonObject? LocalBounds { get; init; }
    public JsonObject? AbsoluteBounds { get; init; }
    public JsonObject? NormalizedBounds { get; init; }
    public string? ScreenshotArtifactPath { get; init; }
    public string? ScreenshotStatus { get; init; }
    public JsonObject Node { get; init; } = new();
}

public enum HostRuntimePairingEventKind
{
    Paired,
    Reconnected,
    Rejected
}

public sealed record HostRuntimePairingEvent(HostRuntimePairingEventKind Kind, string AppId, string Message);

public sealed record HostRuntimeClientAppStateChangedEvent(string SessionId, AppLifecycleState CurrentState);

public enum HostRuntimeSessionCaptureEventKind
{
    Registered,
    RecordingDiscarded,
    SessionSnapshotReceived,
    TextCaptureReceived
}

public sealed record HostRuntimeSessionCaptureEvent(HostRuntimeSessionCaptureEventKind Kind, string SessionId, string AppId);

public enum HostRuntimeSessionTransferKind
{
    Removed,
    RemoteClipboardImageReceived
}

public sealed record HostRuntimeSessionTransferEvent(HostRuntimeSessionTransferKind Kind, string SessionId, string AppId);
