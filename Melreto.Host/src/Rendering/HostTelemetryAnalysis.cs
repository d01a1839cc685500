namespace Melreto.Host.Rendering;

/// <summary>
/// A sustained FPS drop: from the last normal reading (<see cref="Baseline"/>) to the end of the
/// low run, with its lowest reading.
/// </summary>
public sealed record HostFpsDropAnalysisWindow(
    byte ChannelId,
    SessionMetricSample Baseline,
    SessionMetricSample Minimum,
    DateTimeOffset StartUtc,
    DateTimeOffset EndUtc);

/// <summary>
/// Finds sustained FPS drops. A reading is low when it lies at least 10 FPS and 20 % below the
/// median of the last five normal readings; two or more low readings in a row make a drop.
/// </summary>
public static class HostFpsDropTelemetryAnalysis
{
    private const int ReferenceSampleCount = 5;
    private const int MinimumLowSampleCount = 2;
    private const double MinimumDropFps = 10;
    private const double MinimumDropRatio = 0.2;

    public static IReadOnlyList<HostFpsDropAnalysisWindow> AnalyzeFpsDrops(HostMetricChartState? chart)
    {
        if (chart is null)
        {
            return [];
        }

        var windows = new List<HostFpsDropAnalysisWindow>();
        var fpsChannelIds = chart.Metrics
            .Select(sample => sample.ChannelId)
            .Distinct()
            .Where(channelId => HostMetricChannelClassification.IsFpsChannel(chart.Channels, channelId));
        foreach (var channelId in fpsChannelIds)
        {
            AnalyzeChannel(channelId, chart.GetChannelSamples(channelId), windows);
        }

        return windows;
    }

    private static void AnalyzeChannel(byte channelId, SessionMetricSample[] samples, List<HostFpsDropAnalysisWindow> windows)
    {
        var reference = new Queue<long>();
        SessionMetricSample? lastNormal = null;
        var lowRun = new List<SessionMetricSample>();
        foreach (var sample in samples)
        {
            if (lastNormal is not null && IsLow(sample.Value, Median(reference)))
            {
                lowRun.Add(sample);
                continue;
            }

            CloseRun(channelId, lastNormal, lowRun, windows);
            lastNormal = sample;
            reference.Enqueue(sample.Value);
            if (reference.Count > ReferenceSampleCount)
            {
                reference.Dequeue();
            }
        }

        CloseRun(channelId, lastNormal, lowRun, windows);
    }

    private static bool IsLow(long value, double referenceFps)
    {
        var drop = referenceFps - value;
        return drop >= MinimumDropFps && drop >= referenceFps * MinimumDropRatio;
    }

    private static void CloseRun(byte channelId, SessionMetricSample? baseline, List<SessionMetricSample> lowRun, List<HostFpsDropAnalysisWindow> windows)
    {
        if (baseline is not null && lowRun.Count >= MinimumLowSampleCount)
        {
            windows.Add(new HostFpsDropAnalysisWindow(
                channelId,
                baseline,
                lowRun.MinBy(sample => sample.Value)!,
                baseline.CapturedAtUtc,
                lowRun[^1].CapturedAtUtc));
        }

        lowRun.Clear();
    }

    private static double Median(IEnumerable<long> values)
    {
        var sorted = values.Order().ToArray();
        return sorted.Length % 2 == 1
            ? sorted[sorted.Length / 2]
            : (sorted[sorted.Length / 2 - 1] + sorted[sorted.Length / 2]) / 2d;
    }
}

/// <summary>
/// How large a memory rise must be to count as a spike: at least this share of the baseline and at
/// least this many bytes.
/// </summary>
public sealed record HostMemorySpikeTelemetryAnalysisOptions(double MinimumIncreasePercent, long MinimumIncreaseBytes)
{
    private const double BytesPerMegabyte = 1024d * 1024d;

    /// <summary>
    /// Takes the settings' percent and megabytes; negative values count as zero.
    /// </summary>
    public static HostMemorySpikeTelemetryAnalysisOptions FromPreferenceValues(double minimumIncreasePercent, double minimumIncreaseMegabytes) =>
        new(Math.Max(0, minimumIncreasePercent), (long)Math.Round(Math.Max(0, minimumIncreaseMegabytes) * BytesPerMegabyte));
}

/// <summary>
/// A memory rise from a low point (<see cref="Baseline"/>) to the following high point
/// (<see cref="Peak"/>). <see cref="RetainedUntilUtc"/> is the last reading after the peak that
/// stayed above half the rise, or null when memory fell back at once.
/// </summary>
public sealed record HostMemorySpikeAnalysisWindow(
    byte ChannelId,
    SessionMetricSample Baseline,
    SessionMetricSample Peak,
    long DeltaBytes,
    DateTimeOffset StartUtc,
    DateTimeOffset EndUtc,
    DateTimeOffset? RetainedUntilUtc);

/// <summary>
/// Finds memory spikes: each rise from a local low to the next local high that exceeds both
/// thresholds of the options.
/// </summary>
public static class HostMemorySpikeTelemetryAnalysis
{
    public static IReadOnlyList<HostMemorySpikeAnalysisWindow> AnalyzeMemorySpikes(
        HostMetricChartState? chart,
        HostMemorySpikeTelemetryAnalysisOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        if (chart is null)
        {
            return [];
        }

        var windows = new List<HostMemorySpikeAnalysisWindow>();
        var memoryChannelIds = chart.Metrics
            .Select(sample => sample.ChannelId)
            .Distinct()
            .Where(channelId => HostMetricChannelClassification.IsMemoryChannel(chart.Channels, channelId));
        foreach (var channelId in memoryChannelIds)
        {
            AnalyzeChannel(channelId, chart.GetChannelSamples(channelId), options, windows);
        }

        return windows;
    }

    private static void AnalyzeChannel(
        byte channelId,
        SessionMetricSample[] samples,
        HostMemorySpikeTelemetryAnalysisOptions options,
        List<HostMemorySpikeAnalysisWindow> windows)
    {
        var index = 0;
        while (index < samples.Length - 1)
        {
            while (index < samples.Length - 1 && samples[index + 1].Value <= samples[index].Value)
            {
                index++;
            }

            var baselineIndex = index;
            while (index < samples.Length - 1 && samples[index + 1].Value >= samples[index].Value)
            {
                index++;
            }

            var baseline = samples[baselineIndex];
            var peak = samples[index];
            var delta = peak.Value - baseline.Value;
            if (delta > 0 && IsSpike(baseline.Value, delta, options))
            {
                windows.Add(new HostMemorySpikeAnalysisWindow(
                    channelId,
                    baseline,
                    peak,
                    delta,
                    baseline.CapturedAtUtc,
                    peak.CapturedAtUtc,
                    ResolveRetainedUntil(samples, index, baseline.Value + delta / 2)));
            }
        }
    }

    private static bool IsSpike(long baselineBytes, long deltaBytes, HostMemorySpikeTelemetryAnalysisOptions options)
    {
        var increasePercent = baselineBytes > 0 ? deltaBytes * 100d / baselineBytes : double.PositiveInfinity;
        return deltaBytes >= options.MinimumIncreaseBytes && increasePercent >= options.MinimumIncreasePercent;
    }

    private static DateTimeOffset? ResolveRetainedUntil(SessionMetricSample[] samples, int peakIndex, long elevatedBytes)
    {
        DateTimeOffset? retainedUntilUtc = null;
        for (var index = peakIndex + 1; index < samples.Length && samples[index].Value >= elevatedBytes; index++)
        {
            retainedUntilUtc = samples[index].CapturedAtUtc;
        }

        return retainedUntilUtc;
    }
}
