/*
 * Wraps one hosted AI extraction run for the analysis history and picks which view shows its
 * result from the run's normalized kind. The constructor parses a performance result at once but
 * defers each HTML source to a Lazy, so the page is built only when a view first reads that
 * source. The trimmed, lower-cased status drives the completed, failed and active flags, and those
 * flags gate each Has* property. The raw JSON fallback is offered only when none of the summary,
 * Mermaid or performance views has anything to show, as HasKindResult combines them.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Melreto.Studio.Features.SessionAnalysis;
using Melreto.Studio.Services;

namespace Melreto.Studio.ViewModels;

/// <summary>
/// One hosted AI run in the analysis history: its state and its result, shown according to the
/// run's kind (summary text, Mermaid flow chart or performance waterfall).
/// </summary>
internal sealed class SessionAiExtractionRunViewModel
{
    /// <summary>
    /// Each source is built on first read and then cached; it holds null when the run's kind does
    /// not match the view.
    /// </summary>
    private readonly Lazy<HtmlWebViewSource?> summarySource;
    private readonly Lazy<HtmlWebViewSource?> mermaidSource;
    private readonly Lazy<HtmlWebViewSource?> rawResultSource;

    public SessionAiExtractionRunViewModel(SessionAiExtractionSummary extraction)
    {
        Extraction = extraction ?? throw new ArgumentNullException(nameof(extraction));
        // Every kind check below compares against this normalized value, not against the raw
        // extraction.Kind.
        Kind = SessionAiExtractionKind.Normalize(extraction.Kind);
        // Parsed eagerly rather than lazily because HasPerformanceResult, and through it
        // HasKindResult, reads it. Runs of another kind, or with no result, get the Empty
        // instance, so Performance is never null.
        Performance = Kind == "performance" && extraction.Result is not null
            ? PerformanceExtractionResultParser.Parse(extraction.Result)
            : PerformanceExtractionResultViewModel.Empty;
        summarySource = new(() => Kind == "analysis" ? AnalysisHtmlBuilder.CreateSource(extraction.ResultMarkdown ?? string.Empty) : null);
        mermaidSource = new(() => Kind == "mermaid" ? MermaidHtmlBuilder.CreateSource(ReadMermaidDefinition()) : null);
        // A completed result that no kind-specific view can show is offered as indented JSON.
        rawResultSource = new(() => IsCompleted && !HasKindResult && extraction.Result is not null
            ? AnalysisHtmlBuilder.CreateSource(extraction.Result.ToJsonString(new JsonSerializerOptions { WriteIndented = true }))
            : null);
    }

    public SessionAiExtractionSummary Extraction { get; }

    public string Kind { get; }

    public PerformanceExtractionResultViewModel Performance { get; }

    public string KindDisplay => SessionAiExtractionKind.ToDisplayName(Kind);

    /// <summary>
    /// Blank parts are dropped, so a run with no model shows only the provider name, with no
    /// dangling separator.
    /// </summary>
    public string ProviderModelDisplay => string.Join(
        " · ",
        new[] { SessionAiProvider.ToDisplayName(Extraction.Provider), Extraction.Model }.Where(part => !string.IsNullOrWhiteSpace(part)));

    public bool IsArchived => Extraction.ArchivedAt.HasValue;

    public string ArchiveButtonText => IsArchived ? "Restore" : "Archive";

    public bool CanArchive => !IsActive;

    /// <summary>
    /// A null status becomes empty, which is neither completed nor failed, so that run counts as
    /// active.
    /// </summary>
    private string Status => Extraction.Status?.Trim().ToLowerInvariant() ?? string.Empty;

    public bool IsCompleted => Status == "completed";

    public bool IsFailed => Status == "failed";

    /// <summary>
    /// Every status other than "completed" and "failed" counts as active, including "queued",
    /// "running" and any unknown value.
    /// </summary>
    public bool IsActive => !IsCompleted && !IsFailed;

    /// <summary>
    /// An unknown or empty status is shown as "Running".
    /// </summary>
    public string StatusDisplay => IsCompleted ? "Completed" : IsFailed ? "Failed" : Status == "queued" ? "Queued" : "Running";

    /// <summary>
    /// A completed run with no CompletedAt falls back to its CreatedAt time.
    /// </summary>
    public string StatusDetail => IsFailed
        ? (string.IsNullOrWhiteSpace(Extraction.ErrorMessage) ? "The analysis failed." : Extraction.ErrorMessage.Trim())
        : IsCompleted
            ? $"Completed {(Extraction.CompletedAt ?? Extraction.CreatedAt).ToLocalTime():g}"
            : $"Requested {Extraction.CreatedAt.ToLocalTime():g}";

    /// <summary>
    /// The backend reports no step progress, so a queued run shows a little and a running one half.
    /// </summary>
    public double ProgressFraction => IsActive ? (Status == "queued" ? 0.1 : 0.5) : 1;

    public HtmlWebViewSource? SummarySource => summarySource.Value;

    public bool HasSummary => IsCompleted && Kind == "analysis" && !string.IsNullOrWhiteSpace(Extraction.ResultMarkdown);

    public HtmlWebViewSource? MermaidSource => mermaidSource.Value;

    /// <summary>
    /// Reads the definition again on each access, applying the same field-then-markdown rule as the
    /// lazy Mermaid source.
    /// </summary>
    public bool HasMermaid => IsCompleted && Kind == "mermaid" && !string.IsNullOrWhiteSpace(ReadMermaidDefinition());

    public HtmlWebViewSource? RawResultSource => rawResultSource.Value;

    public bool HasRawResult => IsCompleted && !HasKindResult && Extraction.Result is not null;

    public bool HasPerformanceResult => IsCompleted && (Performance.HasSpans || Performance.HasUnresolvedItems);

    public string PerformanceValidationSummary => Performance.ValidationSummary;

    public IReadOnlyList<PerformanceExtractionSpanViewModel> PerformanceSpans => Performance.Spans;

    public bool HasPerformanceSpans => Performance.HasSpans;

    public IReadOnlyList<PerformanceExtractionUnresolvedViewModel> PerformanceUnresolvedItems => Performance.UnresolvedItems;

    public bool HasPerformanceUnresolvedItems => Performance.HasUnresolvedItems;

    /// <summary>
    /// The result's "warnings" strings, one per line.
    /// </summary>
    public string WarningText => Extraction.Result?["warnings"] is JsonArray warnings
        ? string.Join(Environment.NewLine, warnings.Select(warning => warning?.ToString()).Where(text => !string.IsNullOrWhiteSpace(text)))
        : string.Empty;

    public bool HasWarnings => !string.IsNullOrWhiteSpace(WarningText);

    /// <summary>
    /// The Id is formatted with "N", which gives 32 hex digits and no hyphens, and only the first 8
    /// are shown. Null parts drop out, so a run with no mode and no sources shows just "Run
    /// xxxxxxxx".
    /// </summary>
    public string DiagnosticsSummary => string.Join(
        " · ",
        new[]
        {
            $"Run {Extraction.Id.ToString("N")[..8]}",
            string.IsNullOrWhiteSpace(Extraction.Mode) ? null : $"mode {Extraction.Mode}",
            Extraction.SourceParts.Count == 0 ? null : "sources " + string.Join(", ", Extraction.SourceParts),
        }.Where(part => part is not null));

    private bool HasKindResult => HasSummary || HasMermaid || HasPerformanceResult;

    /// <summary>
    /// The chart comes from the result's "mermaid" field, or else from the markdown with any
    /// ```mermaid fence removed.
    /// </summary>
    private string? ReadMermaidDefinition()
    {
        // Only a string JSON value is taken. A number or an object falls through to the markdown,
        // but an empty string is returned as it is.
        if (Extraction.Result?["mermaid"] is JsonValue value && value.TryGetValue<string>(out var definition))
        {
            return definition;
        }

        var markdown = Extraction.ResultMarkdown?.Trim() ?? string.Empty;
        // Example: "```mermaid\ngraph TD\nA-->B\n```" cuts after the first newline and before the
        // last fence, which yields "graph TD\nA-->B\n".
        if (markdown.StartsWith("```", StringComparison.Ordinal))
        {
            var firstLineEnd = markdown.IndexOf('\n');
            var fenceEnd = markdown.LastIndexOf("```", StringComparison.Ordinal);
            // fenceEnd must lie past the first line, so a lone opening fence, or one with no
            // newline, yields an empty definition and HasMermaid turns false.
            return firstLineEnd > 0 && fenceEnd > firstLineEnd ? markdown[(firstLineEnd + 1)..fenceEnd] : string.Empty;
        }

        // Markdown without a fence is taken whole as the chart definition.
        return markdown;
    }
}
