/*
 * Builds a read-only text viewer from a request: the constructor runs the request through
 * StructuredTextFormatter, splits the formatted display text into lines and derives labels, a
 * subtitle and a source summary once. ApplySearch is the only way to change state after
 * construction. It filters the cached lines into VisibleText and VisibleLineCount. The private
 * setters raise change notifications for the computed properties that read them, so bound views
 * stay consistent. Copying can yield either the filtered view or the untouched original request
 * text.
 */
using Melreto.Studio.Features.StructuredText;
using Melreto.Studio.Mvvm;

namespace Melreto.Studio.Pages;

/// <summary>Presents selected text content in a readable, searchable viewer.</summary>
internal sealed class StructuredTextViewerViewModel : BaseViewModel
{
    private readonly string originalText;
    private readonly string displayText;
    /// <summary>
    /// Cached once so each search scans the same formatted lines without splitting again.
    /// </summary>
    private readonly IReadOnlyList<string> displayLines;

    private string searchText = string.Empty;
    private string visibleText = string.Empty;
    private int visibleLineCount;

    public StructuredTextViewerViewModel(StructuredTextViewerRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        var format = StructuredTextFormatter.Format(request);
        originalText = request.Text ?? string.Empty;
        displayText = format.DisplayText ?? string.Empty;
        displayLines = SplitLines(displayText);
        Title = string.IsNullOrWhiteSpace(request.Title) ? "Text Viewer" : request.Title.Trim();
        Subtitle = string.IsNullOrWhiteSpace(request.Subtitle) ? BuildSubtitle(request) : request.Subtitle.Trim();
        Kind = format.Kind;
        FormatLabel = CreateFormatLabel(format.Kind);
        FormattingMessage = string.IsNullOrWhiteSpace(format.FormattingMessage) ? "Raw text" : format.FormattingMessage;
        SourcePath = request.SourcePath?.Trim() ?? string.Empty;
        // Counts formatted display lines, not lines of the original text, so pretty printing can
        // raise the count.
        SourceSummary = BuildSourceSummary(displayLines.Count, request.ByteSize, format.WasFormatted);
        IconGlyph = CreateIconGlyph(format.Kind);

        // Seeds VisibleText and VisibleLineCount with the full text so the view is filled before
        // any search.
        ApplySearch(null);
    }

    public string Title { get; }

    public string Subtitle { get; }

    public StructuredTextKind Kind { get; }

    public string FormatLabel { get; }

    public string FormattingMessage { get; }

    public string SourceSummary { get; }

    public string SourcePath { get; }

    public string IconGlyph { get; }

    public string SearchText
    {
        get => searchText;
        private set
        {
            // Ordinal comparison skips notifications when the trimmed term is unchanged.
            if (string.Equals(searchText, value, StringComparison.Ordinal))
                return;

            searchText = value;
            // HasSearchText, ResultSummary and EmptyStateText are computed from searchText, so
            // they are re-raised whenever it changes.
            OnPropertyChanged(nameof(HasSearchText));
            OnPropertyChanged(nameof(ResultSummary));
            OnPropertyChanged(nameof(EmptyStateText));
            OnPropertyChanged(nameof(SearchText));
        }
    }

    public string VisibleText
    {
        get => visibleText;
        private set
        {
            if (string.Equals(visibleText, value, StringComparison.Ordinal))
                return;

            visibleText = value;
            OnPropertyChanged(nameof(HasNoVisibleText));
            OnPropertyChanged(nameof(VisibleText));
        }
    }

    public int VisibleLineCount
    {
        get => visibleLineCount;
        private set
        {
            if (visibleLineCount == value)
                return;

            visibleLineCount = value;
            OnPropertyChanged(nameof(ResultSummary));
            OnPropertyChanged(nameof(VisibleLineCount));
        }
    }

    public int LineCount => displayLines.Count;

    public bool HasSearchText => !string.IsNullOrWhiteSpace(SearchText);

    public bool HasNoVisibleText => string.IsNullOrEmpty(VisibleText);

    public bool HasSourcePath => !string.IsNullOrWhiteSpace(SourcePath);

    public string ResultSummary => BuildResultSummary();

    public string EmptyStateText
    {
        get
        {
            if (!HasSearchText)
                return "The selected text is empty.";

            return "Try a different search term.";
        }
    }

    public void ApplySearch(string? searchText)
    {
        // Null or whitespace-only input trims to empty and restores the full text.
        SearchText = searchText?.Trim() ?? string.Empty;

        if (SearchText.Length == 0)
        {
            VisibleText = displayText;
            VisibleLineCount = displayLines.Count;
            return;
        }

        var matches = new List<string>();
        for (var index = 0; index < displayLines.Count; index++)
        {
            var line = displayLines[index];
            // Case-insensitive substring match, so "err" matches "Error".
            if (line.Contains(SearchText, StringComparison.OrdinalIgnoreCase))
            {
                // Prefixes the 1-based line number right-aligned to width 5, e.g. index 41 becomes
                // "   42: …".
                matches.Add($"{index + 1,5}: {line}");
            }
        }

        VisibleText = string.Join(Environment.NewLine, matches);
        VisibleLineCount = matches.Count;
    }

    public string BuildVisibleClipboardText() => VisibleText;

    /// <summary>
    /// Returns the request's text as given, not the formatted display text.
    /// </summary>
    public string BuildOriginalClipboardText() => originalText;

    private string BuildResultSummary()
    {
        // Checked first so empty content reads "0 lines" even while a search term is set.
        if (LineCount == 0)
            return "0 lines";

        if (!HasSearchText)
            return $"{LineCount:N0} line{(LineCount == 1 ? string.Empty : "s")}";

        // E.g. 3 of 120 lines matching gives "3 matching lines of 120".
        return $"{VisibleLineCount:N0} matching line{(VisibleLineCount == 1 ? string.Empty : "s")} of {LineCount:N0}";
    }

    private static string BuildSubtitle(StructuredTextViewerRequest request)
    {
        if (!string.IsNullOrWhiteSpace(request.FileName))
            return request.FileName.Trim();

        if (!string.IsNullOrWhiteSpace(request.MimeType))
            return request.MimeType.Trim();

        return "Structured text preview";
    }

    private static string BuildSourceSummary(int lineCount, long? byteSize, bool wasFormatted)
    {
        var parts = new List<string>
        {
            $"{lineCount:N0} line{(lineCount == 1 ? string.Empty : "s")}"
        };

        if (byteSize is not null)
            parts.Add(FormatBytes(byteSize.Value));

        if (wasFormatted)
            parts.Add("pretty printed");

        // E.g. "12 lines | 1.5 KB | pretty printed"; the size and flag parts are omitted when
        // absent.
        return string.Join(" | ", parts);
    }

    private static string CreateFormatLabel(StructuredTextKind kind) => kind switch
    {
        StructuredTextKind.Json => "JSON",
        StructuredTextKind.Markdown => "Markdown",
        StructuredTextKind.Csv => "CSV",
        StructuredTextKind.Xml => "XML",
        _ => "Text"
    };

    /// <summary>
    /// Each known kind maps to its own glyph string, and any other kind falls back to a default
    /// glyph.
    /// </summary>
    private static string CreateIconGlyph(StructuredTextKind kind) => kind switch
    {
        StructuredTextKind.Json => "\uE860",
        StructuredTextKind.Xml => "\uE67C",
        StructuredTextKind.Csv => "\uE230",
        StructuredTextKind.Markdown => "\uE0A8",
        _ => "\uE23A"
    };

    private static IReadOnlyList<string> SplitLines(string text)
    {
        if (string.IsNullOrEmpty(text))
            return [];

        // Normalises \r\n and other line endings first, so "a\r\nb\n" splits into "a", "b" and a
        // trailing empty line, giving 3 lines.
        return text
            .ReplaceLineEndings("\n")
            .Split('\n');
    }

    /// <summary>
    /// 1023 stays "1,023 B", 1536 gives "1.5 KB", 5242880 gives "5.0 MB"; anything at 1 MB or more
    /// stays in MB.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        if (bytes < 1024)
            return $"{bytes:N0} B";

        double value = bytes / 1024.0;
        if (value < 1024)
            return $"{value:N1} KB";

        return $"{value / 1024.0:N1} MB";
    }
}
