namespace Melreto.Host.Rendering;

/// <summary>
/// The telemetry of one session as the chart and the analyses read it. Compared by reference, so a
/// new state always counts as a change.
/// </summary>
public sealed class HostMetricChartState(
    IReadOnlyList<SessionMetricSample> metrics,
    IReadOnlyDictionary<byte, SessionMetricChannel> channels,
    DateTimeOffset sessionStartUtc,
    DateTimeOffset sessionEndUtc,
    DateTimeOffset updatedAtUtc,
    bool isLive)
{
    /// <summary>
    /// No samples, no channels; its times are <see cref="DateTimeOffset.MinValue"/>.
    /// </summary>
    public static HostMetricChartState Empty { get; } = new(
        [],
        new Dictionary<byte, SessionMetricChannel>(),
        DateTimeOffset.MinValue,
        DateTimeOffset.MinValue,
        DateTimeOffset.MinValue,
        false);

    public IReadOnlyList<SessionMetricSample> Metrics { get; } = metrics ?? [];

    public IReadOnlyDictionary<byte, SessionMetricChannel> Channels { get; } = channels ?? new Dictionary<byte, SessionMetricChannel>();

    public DateTimeOffset SessionStartUtc { get; } = sessionStartUtc;

    public DateTimeOffset SessionEndUtc { get; } = sessionEndUtc;

    public DateTimeOffset UpdatedAtUtc { get; } = updatedAtUtc;

    public bool IsLive { get; } = isLive;

    /// <summary>
    /// The samples of one channel in time order.
    /// </summary>
    internal SessionMetricSample[] GetChannelSamples(byte channelId) =>
        Metrics.Where(sample => sample.ChannelId == channelId).OrderBy(sample => sample.CapturedAtUtc).ToArray();
}

/// <summary>
/// Tells FPS and memory channels apart by their name, group and unit.
/// </summary>
public static class HostMetricChannelClassification
{
    public static bool IsFpsChannel(IReadOnlyDictionary<byte, SessionMetricChannel> channels, byte channelId) =>
        channels.TryGetValue(channelId, out var channel)
        && Describes(channel, "fps", "frame rate", "framerate", "frames per second");

    public static bool IsMemoryChannel(IReadOnlyDictionary<byte, SessionMetricChannel> channels, byte channelId) =>
        channels.TryGetValue(channelId, out var channel)
        && !IsFpsChannel(channels, channelId)
        && (Describes(channel, "memory", "heap", "rss") || string.Equals(channel.Unit?.Trim(), "bytes", StringComparison.OrdinalIgnoreCase));

    private static bool Describes(SessionMetricChannel channel, params string[] terms) =>
        terms.Any(term =>
            channel.Name.Contains(term, StringComparison.OrdinalIgnoreCase)
            || (channel.Group?.Contains(term, StringComparison.OrdinalIgnoreCase) ?? false)
            || (channel.Unit?.Contains(term, StringComparison.OrdinalIgnoreCase) ?? false));
}
