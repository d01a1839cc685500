using System.Text.Json.Nodes;

/// <summary>
/// A screenshot frame, stored as <c>images/{FrameId}.{Format}</c> in the session folder.
/// </summary>
public sealed record SessionImageFrame
{
    public string FrameId { get; init; } = string.Empty;

    public DateTimeOffset CapturedAtUtc { get; init; }

    public int Width { get; init; }

    public int Height { get; init; }

    public string Format { get; init; } = "png";
}

/// <summary>
/// One touch event. Coordinates are either normalized (0..1) or raw in <see cref="CoordinateUnit"/>
/// against the reported surface size.
/// </summary>
public sealed record SessionTouchInputRecord
{
    public string Id { get; init; } = string.Empty;

    public DateTimeOffset CapturedAtUtc { get; init; }

    public string Action { get; init; } = string.Empty;

    public double X { get; init; }

    public double Y { get; init; }

    public double? NormalizedX { get; init; }

    public double? NormalizedY { get; init; }

    public double? SurfaceWidth { get; init; }

    public double? SurfaceHeight { get; init; }

    public string? CoordinateUnit { get; init; }

    public int PointerIndex { get; init; }

    public int PointerCount { get; init; } = 1;
}

/// <summary>
/// A visual tree captured from the app. Its <see cref="Payload"/> is stored on its own as
/// <c>visual-trees/{SnapshotId}.json</c>.
/// </summary>
public sealed record SessionVisualTreeSnapshot
{
    public string SnapshotId { get; init; } = string.Empty;

    public DateTimeOffset CapturedAtUtc { get; init; }

    public string RootScope { get; init; } = string.Empty;

    public string? RuntimePlatform { get; init; }

    public string? VisualTreeKind { get; init; }

    public string? VisualTreeFormat { get; init; }

    public int NodeCount { get; init; }

    public int MaxDepth { get; init; }

    public bool IncludeProperties { get; init; }

    public bool IncludeBindableProperties { get; init; }

    public bool Truncated { get; init; }

    public string? ScreenshotFrameId { get; init; }

    public DateTimeOffset? ScreenshotCapturedAtUtc { get; init; }

    public JsonObject? Payload { get; init; }
}

/// <summary>
/// A telemetry channel the app reports, e.g. FPS or managed memory.
/// </summary>
public sealed record SessionMetricChannel
{
    public byte ChannelId { get; init; }

    public string Name { get; init; } = string.Empty;

    public string? Group { get; init; }

    public string? Unit { get; init; }

    public string ColorHex { get; init; } = string.Empty;
}

/// <summary>
/// One telemetry reading; memory channels report bytes, FPS channels frames per second.
/// </summary>
public sealed record SessionMetricSample(byte ChannelId, DateTimeOffset CapturedAtUtc, long Value);
