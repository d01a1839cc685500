/*
 * Event data naming the AI extraction run for a dashboard analysis request; Run is set once at
 * construction.
 */
using Melreto.Studio.ViewModels;

namespace Melreto.Studio.Controls;

internal sealed class DashboardSessionAnalysisRunRequestedEventArgs : EventArgs
{
    public DashboardSessionAnalysisRunRequestedEventArgs(SessionAiExtractionRunViewModel run)
    {
        Run = run;
    }

    public SessionAiExtractionRunViewModel Run { get; }
}
