/*
 * Event payloads for asking to select a telemetry analysis event by id, or to toggle one kind of
 * analysis.
 */
using Melreto.Studio.ViewModels;

namespace Melreto.Studio.Controls;

internal sealed class TelemetryAnalysisSelectionRequestedEventArgs : EventArgs
{
    public TelemetryAnalysisSelectionRequestedEventArgs(string eventId)
    {
        // A null or blank id throws ArgumentException; any other id is stored trimmed.
        EventId = !string.IsNullOrWhiteSpace(eventId)
            ? eventId.Trim()
            : throw new ArgumentException("Telemetry analysis event id is required.", nameof(eventId));
    }

    public string EventId { get; }
}

internal sealed class TelemetryAnalysisToggleRequestedEventArgs : EventArgs
{
    public TelemetryAnalysisToggleRequestedEventArgs(TelemetryAnalysisKind kind)
    {
        Kind = kind;
    }

    public TelemetryAnalysisKind Kind { get; }
}
