/*
 * Immutable records carry a performance extraction result for display: timed spans, unresolved
 * items and two summary strings. Each span record turns its raw numbers into display text, showing
 * a time window from relative offsets or else from absolute timestamps.
 */
using System.Globalization;

namespace Melreto.Studio.ViewModels;

internal sealed record PerformanceExtractionResultViewModel(
    IReadOnlyList<PerformanceExtractionSpanViewModel> Spans,
    IReadOnlyList<PerformanceExtractionUnresolvedViewModel> UnresolvedItems,
    string Summary,
    string ValidationSummary)
{
    /// <summary>
    /// A shared result with no items and empty summaries, so HasSpans and HasUnresolvedItems are
    /// both false.
    /// </summary>
    public static PerformanceExtractionResultViewModel Empty { get; } = new(
        Spans: Array.Empty<PerformanceExtractionSpanViewModel>(),
        UnresolvedItems: Array.Empty<PerformanceExtractionUnresolvedViewModel>(),
        Summary: string.Empty,
        ValidationSummary: string.Empty);

    public bool HasSpans => Spans.Count > 0;

    public bool HasUnresolvedItems => UnresolvedItems.Count > 0;
}

internal sealed record PerformanceExtractionSpanViewModel(
    string SpanId,
    string Label,
    string Category,
    string Lane,
    DateTimeOffset? StartUtc,
    DateTimeOffset? EndUtc,
    double? StartOffsetMs,
    double? EndOffsetMs,
    double DurationMs,
    double Confidence,
    string Derivation,
    string? ParentSpanId,
    IReadOnlyList<string> Evidence)
{
    public string CategoryDisplay => CultureInfo.CurrentCulture.TextInfo.ToTitleCase(Category);

    /// <summary>
    /// A blank or whitespace lane falls back to the title-cased category.
    /// </summary>
    public string LaneDisplay => string.IsNullOrWhiteSpace(Lane) ? CategoryDisplay : Lane;

    public string DurationDisplay => FormatDuration(DurationMs);

    /// <summary>
    /// Rounds to a whole percent in the current culture, so 0.875 shows as about 88 percent.
    /// </summary>
    public string ConfidenceDisplay => $"{Confidence:P0}";

    public string TimeWindowDisplay
    {
        get
        {
            // Offsets win only when both are set; if just one end of a pair is present, the next
            // check is tried.
            if (StartOffsetMs is not null && EndOffsetMs is not null)
            {
                return $"{FormatDuration(StartOffsetMs.Value)} - {FormatDuration(EndOffsetMs.Value)}";
            }

            if (StartUtc is not null && EndUtc is not null)
            {
                return $"{StartUtc.Value.ToLocalTime():HH:mm:ss.fff} - {EndUtc.Value.ToLocalTime():HH:mm:ss.fff}";
            }

            return "Time window unavailable";
        }
    }

    public string EvidenceDisplay => Evidence.Count == 0
        ? "No evidence IDs"
        : string.Join(", ", Evidence);

    /// <summary>
    /// Not part of the constructor, so it stays 0 unless set with an initializer.
    /// </summary>
    public double RelativeProgress { get; init; }

    /// <summary>
    /// NaN or infinity gives "0 ms" and negatives clamp to zero; 12.34 gives "12.3 ms", while
    /// 1234.5678 gives "1.235s".
    /// </summary>
    private static string FormatDuration(double milliseconds)
    {
        if (!double.IsFinite(milliseconds))
        {
            return "0 ms";
        }

        milliseconds = Math.Max(0, milliseconds);
        if (milliseconds < 1000)
        {
            return $"{milliseconds:0.#} ms";
        }

        return $"{milliseconds / 1000:0.###}s";
    }
}

internal sealed record PerformanceExtractionUnresolvedViewModel(
    string Label,
    string Reason,
    IReadOnlyList<string> Evidence)
{
    /// <summary>
    /// Same fallback text as the span's evidence list.
    /// </summary>
    public string EvidenceDisplay => Evidence.Count == 0
        ? "No evidence IDs"
        : string.Join(", ", Evidence);
}
