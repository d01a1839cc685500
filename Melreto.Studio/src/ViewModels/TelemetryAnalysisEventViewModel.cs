/*
 * Holds one detected telemetry event (an FPS drop, a memory spike or another kind) for one channel
 * and time window. Its derived properties turn the kind into labels and the times into local-time
 * text, and CreateTimelineAnnotation turns the event into a session annotation.
 */
namespace Melreto.Studio.ViewModels;

internal sealed record TelemetryAnalysisEventViewModel(
    string EventId,
    TelemetryAnalysisKind Kind,
    byte ChannelId,
    string ChannelName,
    DateTimeOffset StartUtc,
    DateTimeOffset EndUtc,
    DateTimeOffset FocusUtc,
    string Title,
    string Summary,
    string MetricDisplay,
    string SeverityDisplay,
    string DetailText,
    string InvestigationPrompt,
    double Severity)
{
    /// <summary>
    /// Source tag written on every annotation this record creates.
    /// </summary>
    private const string GeneratedAnnotationSource = "studio.dashboard.telemetryAnalysis";

    public bool IsFpsDrop => Kind == TelemetryAnalysisKind.FpsDrop;

    public bool IsMemorySpike => Kind == TelemetryAnalysisKind.MemorySpike;

    public string KindDisplay =>
        Kind switch
        {
            TelemetryAnalysisKind.FpsDrop => "FPS drop",
            TelemetryAnalysisKind.MemorySpike => "Memory spike",
            _ => "Telemetry event"
        };

    public string LaneLabel =>
        Kind switch
        {
            TelemetryAnalysisKind.FpsDrop => "FPS",
            TelemetryAnalysisKind.MemorySpike => "MEM",
            _ => "TEL"
        };

    /// <summary>
    /// The start shows the full local date and time, while the end shows only its local time and
    /// offset.
    /// </summary>
    public string TimeWindowDisplay =>
        $"{StartUtc.ToLocalTime():yyyy-MM-dd HH:mm:ss zzz} - {EndUtc.ToLocalTime():HH:mm:ss zzz}";

    public string FocusTimeDisplay =>
        FocusUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss zzz");

    public SessionAnnotation CreateTimelineAnnotation()
    {
        // Each call makes a new GUID, so two calls yield two separate annotations.
        return new SessionAnnotation
        {
            AnnotationId = Guid.NewGuid().ToString("N"),
            StartUtc = StartUtc.ToUniversalTime(),
            EndUtc = EndUtc > StartUtc ? EndUtc.ToUniversalTime() : null,
            Label = Title,
            Source = GeneratedAnnotationSource,
            Notes = $"{Summary}{Environment.NewLine}{Environment.NewLine}{DetailText}"
        };
    }
}
