/*
 * Feeds one-channel metric charts to the FPS-drop and memory-spike analyses and checks which
 * windows they report and where those begin and end. Chart places one sample per second from
 * Start, so value n sits at Start plus n seconds, which is how every expected time below is read.
 */
using Melreto.Host.Rendering;

namespace Melreto.Tests.Host;

public sealed class TelemetryAnalysisTests
{
    private const byte FpsChannel = 1;
    private const byte MemoryChannel = 2;
    private const long Megabyte = 1024 * 1024;
    private static readonly DateTimeOffset Start = new(2025, 3, 1, 12, 0, 0, TimeSpan.Zero);

    [Fact]
    public void Fps_drop_analysis_finds_the_one_sustained_drop_and_nothing_in_a_steady_series()
    {
        // The drop covers values 5 to 7 (30, 24, 28), so the window is expected to open at the
        // last 60 before it, second 4, and close at the last low value, second 7, with baseline 60
        // and minimum 24.
        var withDrop = Chart(FpsChannel, 60, 59, 61, 60, 60, 30, 24, 28, 60, 59, 60);
        var window = Assert.Single(HostFpsDropTelemetryAnalysis.AnalyzeFpsDrops(withDrop));
        Assert.Equal((FpsChannel, 60L, 24L), (window.ChannelId, window.Baseline.Value, window.Minimum.Value));
        Assert.Equal((Start.AddSeconds(4), Start.AddSeconds(7)), (window.StartUtc, window.EndUtc));

        // The lone dip to 48 at second 8 recovers on the next sample, and no window is expected
        // for it.
        var steady = Chart(FpsChannel, 60, 58, 61, 55, 60, 59, 57, 60, 48, 60);
        Assert.Empty(HostFpsDropTelemetryAnalysis.AnalyzeFpsDrops(steady));
    }

    /// <summary>
    /// Row one clears both bars; row two fails on megabytes (300 &lt; 400) and row three on percent
    /// (300 &lt; 500).
    /// </summary>
    [Theory]
    [InlineData(200, 100, 1)]
    [InlineData(200, 400, 0)]
    [InlineData(500, 100, 0)]
    public void Memory_spike_must_pass_both_the_percent_and_the_megabyte_threshold(double minimumPercent, double minimumMegabytes, int expectedSpikes)
    {
        // 100 MB rising to 400 MB: +300 % and +300 MB; the small wobble after it is no spike.
        var chart = Chart(MemoryChannel, 100, 100, 250, 400, 390, 380, 120, 125, 118);
        var options = HostMemorySpikeTelemetryAnalysisOptions.FromPreferenceValues(minimumPercent, minimumMegabytes);

        var spikes = HostMemorySpikeTelemetryAnalysis.AnalyzeMemorySpikes(chart, options);

        Assert.Equal(expectedSpikes, spikes.Count);
        if (expectedSpikes == 1)
        {
            var spike = spikes[0];
            Assert.Equal((100 * Megabyte, 400 * Megabyte, 300 * Megabyte), (spike.Baseline.Value, spike.Peak.Value, spike.DeltaBytes));
            // Baseline at second 1, peak 400 at second 3, retained until second 5, the last high
            // value before the fall to 120.
            Assert.Equal((Start.AddSeconds(1), Start.AddSeconds(3), Start.AddSeconds(5)), (spike.StartUtc, spike.EndUtc, spike.RetainedUntilUtc!.Value));
        }
    }

    private static HostMetricChartState Chart(byte channelId, params long[] values)
    {
        var channels = new Dictionary<byte, SessionMetricChannel>
        {
            [FpsChannel] = new() { ChannelId = FpsChannel, Name = "FPS", Group = "Rendering" },
            [MemoryChannel] = new() { ChannelId = MemoryChannel, Name = "Managed heap", Group = "Memory", Unit = "bytes" },
        };
        // Memory values are written in megabytes and scaled to bytes; FPS values pass through as
        // they are.
        var scale = channelId == MemoryChannel ? Megabyte : 1;
        var samples = values.Select((value, index) => new SessionMetricSample(channelId, Start.AddSeconds(index), value * scale)).ToArray();
        return new HostMetricChartState(samples, channels, Start, Start.AddSeconds(values.Length), Start.AddSeconds(values.Length), false);
    }
}
