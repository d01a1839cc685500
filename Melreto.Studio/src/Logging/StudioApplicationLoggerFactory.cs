/*
 * Factory that builds a StudioApplicationLogger for each tag. Every logger shares the factory's
 * filter, process id, file writer and analytics service, and all of them write to the single
 * MutableApplicationLogBuffer.Instance buffer.
 */
using Melreto.Studio.Analytics;

namespace Melreto.Studio.Logging;

internal sealed class StudioApplicationLoggerFactory : ApplicationLoggerFactory
{
    private readonly IStudioAnalyticsService analyticsService;

    public StudioApplicationLoggerFactory(string applicationLogsPath, IStudioAnalyticsService analyticsService)
        : base(applicationLogsPath, true)
    {
        this.analyticsService = analyticsService ?? throw new ArgumentNullException(nameof(analyticsService));
    }

    public override ILogger Create(string tag)
        => new StudioApplicationLogger(
            tag,
            LogFilter,
            ProcessId,
            MutableApplicationLogBuffer.Instance,
            analyticsService,
            LogFileWriter);
}
