/*
 * Event payloads for asking to create a timeline annotation over a time span, or to select an
 * existing annotation by id.
 */
namespace Melreto.Studio.Controls;

internal sealed class TimelineAnnotationRequestedEventArgs : EventArgs
{
    public TimelineAnnotationRequestedEventArgs(DateTimeOffset startUtc, DateTimeOffset? endUtc, DateTimeOffset focusUtc)
    {
        StartUtc = startUtc;
        EndUtc = endUtc;
        FocusUtc = focusUtc;
    }

    public DateTimeOffset StartUtc { get; }

    /// <summary>
    /// EndUtc may be null; no ordering among start, end and focus is checked here.
    /// </summary>
    public DateTimeOffset? EndUtc { get; }

    public DateTimeOffset FocusUtc { get; }
}

internal sealed class TimelineAnnotationSelectionRequestedEventArgs : EventArgs
{
    public TimelineAnnotationSelectionRequestedEventArgs(string annotationId)
    {
        // A null or whitespace id throws; any other id is stored trimmed.
        ArgumentException.ThrowIfNullOrWhiteSpace(annotationId);

        AnnotationId = annotationId.Trim();
    }

    public string AnnotationId { get; }
}
