using Melreto.Studio.Mvvm;

namespace Melreto.Studio.ViewModels;

/// <summary>
/// One annotation tab of a session: a point or a time span on the timeline, with optional notes
/// and screenshot geometry.
/// </summary>
internal sealed class SessionAnnotationViewModel(SessionAnnotation annotation) : BaseViewModel
{
    private bool isSelected;

    public SessionAnnotation Annotation { get; } = annotation ?? throw new ArgumentNullException(nameof(annotation));

    public string AnnotationId => Annotation.AnnotationId;

    public string Label => string.IsNullOrWhiteSpace(Annotation.Label) ? "Untitled annotation" : Annotation.Label.Trim();

    public string Notes => Annotation.Notes?.Trim() ?? string.Empty;

    public bool HasNotes => Notes.Length > 0;

    /// <summary>
    /// The first line of the notes, or a hint when there are none.
    /// </summary>
    public string NotesPreview => HasNotes ? Notes.ReplaceLineEndings("\n").Split('\n')[0] : "No notes";

    /// <summary>
    /// True when the annotation ends after it starts; an end at or before the start is a point.
    /// </summary>
    public bool IsTimespan => Annotation.EndUtc is { } endUtc && endUtc > Annotation.StartUtc;

    public string IconGlyph => "\uE348";

    public string TimeDisplay => IsTimespan
        ? $"{Annotation.StartUtc.ToLocalTime():HH:mm:ss} to {Annotation.EndUtc!.Value.ToLocalTime():HH:mm:ss}"
        : $"{Annotation.StartUtc.ToLocalTime():HH:mm:ss}";

    public string DurationDisplay
    {
        get
        {
            if (!IsTimespan)
            {
                return "Point in time";
            }

            var duration = Annotation.EndUtc!.Value - Annotation.StartUtc;
            return duration.TotalMinutes >= 1
                ? $"{(int)duration.TotalMinutes}m {duration.Seconds:00}s"
                : $"{duration.TotalSeconds:0.#}s";
        }
    }

    public string GeometrySummary
    {
        get
        {
            var count = Annotation.Geometry.Count;
            if (count == 0)
            {
                return "No screenshot geometry";
            }

            var frameCount = Annotation.Geometry.Select(geometry => geometry.FrameId).Distinct(StringComparer.Ordinal).Count();
            return $"{count} geometry item{(count == 1 ? string.Empty : "s")} on {frameCount} frame{(frameCount == 1 ? string.Empty : "s")}";
        }
    }

    public bool IsSelected
    {
        get => isSelected;
        set => SetProperty(ref isSelected, value);
    }
}
