/*
 * Pairs a session with one analysis event and derives the sheet's title and subtitle from them;
 * both are required at construction, and null throws.
 */
using Melreto.Studio.ViewModels;

namespace Melreto.Studio.Pages;

/// <summary>Holds the state needed to render one analysis event sheet.</summary>
internal sealed class TelemetryAnalysisEventSheetViewModel
{
    public TelemetryAnalysisEventSheetViewModel(
        SessionViewModel session,
        TelemetryAnalysisEventViewModel analysisEvent)
    {
        Session = session ?? throw new ArgumentNullException(nameof(session));
        AnalysisEvent = analysisEvent ?? throw new ArgumentNullException(nameof(analysisEvent));
    }

    public SessionViewModel Session { get; }

    public TelemetryAnalysisEventViewModel AnalysisEvent { get; }

    public string Title => AnalysisEvent.Title;

    /// <summary>
    /// E.g. "{TabTitle} - {KindDisplay} on {ChannelName}", read live from both objects on each
    /// access.
    /// </summary>
    public string Subtitle => $"{Session.TabTitle} - {AnalysisEvent.KindDisplay} on {AnalysisEvent.ChannelName}";
}
