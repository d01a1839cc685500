/*
 * Prepare turns a whole chart state into a plot-ready snapshot in one pass. It picks the channels,
 * widens the time range to the session bounds and clips it to a live window. It then drops the
 * samples outside that range, downsamples each channel, and sets the two y-axis maxima from what
 * remains. Instances cannot change and are made only through Prepare. Empty input still yields a
 * state with the minimum scales.
 */
namespace Melreto.Host.Rendering;

/// <summary>
/// A chart state reduced to what a plot of a given width draws: per channel at most a sample budget
/// of samples (the lowest and highest of each time bucket, so drops and spikes stay visible), the
/// visible time range and the value scales of the FPS and the other channels.
/// </summary>
public sealed class HostMetricChartPreparedState
{
    /// <summary>
    /// These are the floors of the y scales: FPS axes reach at least 60, and the other channels
    /// reach at least 1 MiB (1,048,576).
    /// </summary>
    private const double MinimumFpsDisplayValue = 60;
    private const double MinimumMemoryDisplayValue = 1024d * 1024d;

    private HostMetricChartPreparedState(
        IReadOnlyList<HostMetricChartPreparedSeries> series,
        DateTimeOffset earliestVisibleUtc,
        DateTimeOffset latestVisibleUtc,
        double maxFpsDisplayValue,
        double maxMemoryDisplayValue)
    {
        Series = series;
        EarliestVisibleUtc = earliestVisibleUtc;
        LatestVisibleUtc = latestVisibleUtc;
        MaxFpsDisplayValue = maxFpsDisplayValue;
        MaxMemoryDisplayValue = maxMemoryDisplayValue;
    }

    public IReadOnlyList<HostMetricChartPreparedSeries> Series { get; }

    public DateTimeOffset EarliestVisibleUtc { get; }

    public DateTimeOffset LatestVisibleUtc { get; }

    public double MaxFpsDisplayValue { get; }

    public double MaxMemoryDisplayValue { get; }

    /// <summary>
    /// Prepares the channels in <paramref name="visibleChannelIds"/> (all when null). A live
    /// state shows only the last <paramref name="liveWindow"/> when one is given.
    /// </summary>
    public static HostMetricChartPreparedState Prepare(
        HostMetricChartState state,
        int sampleBudgetPerSeries,
        IReadOnlyCollection<byte>? visibleChannelIds = null,
        TimeSpan? liveWindow = null)
    {
        ArgumentNullException.ThrowIfNull(state);
        // Ids come from the samples present, so a requested channel with no samples is never
        // prepared. Sorting by ascending id fixes the series order.
        var channelIds = state.Metrics
            .Select(sample => sample.ChannelId)
            .Distinct()
            .Where(channelId => visibleChannelIds is null || visibleChannelIds.Contains(channelId))
            .OrderBy(channelId => channelId)
            .ToArray();
        var samples = channelIds.SelectMany(state.GetChannelSamples).ToArray();
        if (samples.Length == 0)
        {
            return new HostMetricChartPreparedState([], state.SessionStartUtc, state.SessionEndUtc, MinimumFpsDisplayValue, MinimumMemoryDisplayValue);
        }

        var earliestUtc = samples.Min(sample => sample.CapturedAtUtc);
        var latestUtc = samples.Max(sample => sample.CapturedAtUtc);
        // A start of DateTimeOffset.MinValue is skipped, so the range never stretches back to year
        // 1.
        if (state.SessionStartUtc != DateTimeOffset.MinValue && state.SessionStartUtc < earliestUtc)
        {
            earliestUtc = state.SessionStartUtc;
        }

        if (state.SessionEndUtc > latestUtc)
        {
            latestUtc = state.SessionEndUtc;
        }

        // Example: samples from 10:00:00 to 10:05:00 with a 60 s window give a range of 10:04:00
        // to 10:05:00. A state that is not live ignores the window.
        if (state.IsLive && liveWindow is { } window && latestUtc - earliestUtc > window)
        {
            earliestUtc = latestUtc - window;
        }

        // A single sample or a zero-length session gives equal bounds. Adding one second keeps the
        // range non-empty for scaling and bucketing.
        if (latestUtc <= earliestUtc)
        {
            latestUtc = earliestUtc.AddSeconds(1);
        }

        var series = new List<HostMetricChartPreparedSeries>(channelIds.Length);
        foreach (var channelId in channelIds)
        {
            var visible = state.GetChannelSamples(channelId)
                .Where(sample => sample.CapturedAtUtc >= earliestUtc && sample.CapturedAtUtc <= latestUtc)
                .ToArray();
            // A channel whose samples all fall outside the range is dropped instead of kept empty.
            if (visible.Length > 0)
            {
                // The budget is raised to at least 2, so Downsample always gets at least one
                // bucket.
                series.Add(new HostMetricChartPreparedSeries(
                    channelId,
                    HostMetricChannelClassification.IsFpsChannel(state.Channels, channelId),
                    Downsample(visible, Math.Max(2, sampleBudgetPerSeries), earliestUtc, latestUtc)));
            }
        }

        // DefaultIfEmpty(0) keeps Max from throwing when no FPS series, or no other series,
        // remains.
        var maxFps = series.Where(item => item.IsFpsChannel).SelectMany(item => item.VisibleSamples).Select(sample => (double)sample.Value).DefaultIfEmpty(0).Max();
        var maxOther = series.Where(item => !item.IsFpsChannel).SelectMany(item => item.VisibleSamples).Select(sample => (double)sample.Value).DefaultIfEmpty(0).Max();
        // The FPS maximum rounds up to a multiple of 10: 73 gives 80, and 45 gives 50, which the
        // floor lifts to 60. The other maximum adds 10 % headroom and rounds up to whole MiB: 3.5
        // MiB gives 3.85, then 4 MiB.
        return new HostMetricChartPreparedState(
            series,
            earliestUtc,
            latestUtc,
            Math.Max(MinimumFpsDisplayValue, Math.Ceiling(maxFps / 10) * 10),
            Math.Max(MinimumMemoryDisplayValue, Math.Ceiling(maxOther * 1.1 / MinimumMemoryDisplayValue) * MinimumMemoryDisplayValue));
    }

    /// <summary>
    /// Splits the range into budget / 2 equal buckets and keeps the lowest and highest sample of
    /// each, so the result has at most budget samples. An odd budget of 5 gives 2 buckets and at
    /// most 4 samples.
    /// </summary>
    private static SessionMetricSample[] Downsample(SessionMetricSample[] samples, int budget, DateTimeOffset startUtc, DateTimeOffset endUtc)
    {
        if (samples.Length <= budget)
        {
            return samples;
        }

        var bucketCount = budget / 2;
        // The extra tick makes bucketTicks exceed range / bucketCount. A sample at exactly endUtc
        // then lands in bucket bucketCount - 1 instead of opening a new bucket.
        var bucketTicks = Math.Max(1, (endUtc - startUtc).Ticks / bucketCount + 1);
        return samples
            .GroupBy(sample => (sample.CapturedAtUtc - startUtc).Ticks / bucketTicks)
            .SelectMany(IEnumerable<SessionMetricSample> (bucket) =>
            {
                var lowest = bucket.MinBy(sample => sample.Value)!;
                var highest = bucket.MaxBy(sample => sample.Value)!;
                // A single sample, or a bucket of equal values where MinBy and MaxBy return the
                // same sample, gives one point. Otherwise the two samples are put back in capture
                // order, so the line never runs backwards in time.
                return ReferenceEquals(lowest, highest)
                    ? [lowest]
                    : new[] { lowest, highest }.OrderBy(sample => sample.CapturedAtUtc);
            })
            .ToArray();
    }
}

/// <summary>
/// One channel's samples as the chart draws them, in time order.
/// </summary>
public sealed record HostMetricChartPreparedSeries(byte ChannelId, bool IsFpsChannel, SessionMetricSample[] VisibleSamples);
