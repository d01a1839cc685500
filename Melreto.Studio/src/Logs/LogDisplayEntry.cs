/*
 * Turns a raw LogEntry into a display row. The first constructor parses the message once: when it
 * matches one of two Android log layouts, the level, tag and text come from the line, and blank
 * source and tag become defaults. The copy constructor reuses a parsed row under a new Index and
 * keeps SourceIndex, so rows can be renumbered without parsing again. Timestamp text is built on
 * demand for the chosen format, and the same values feed both the tab-separated and JSON clipboard
 * forms, with JSON also carrying the unparsed raw fields.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Melreto.Studio.Logs;

internal sealed partial class LogDisplayEntry
{
    private const string DefaultSource = "Session";
    /// <summary>
    /// Tried first on every message, for lines such as "W/Net(42): timeout", where the pid in
    /// parentheses is optional.
    /// </summary>
    private static readonly Regex CompactAndroidLogRegex = CreateCompactAndroidLogRegex();
    /// <summary>
    /// Tried only when the compact form fails; it expects an optional month-day prefix, a time,
    /// pid, tid, level letter and tag before the colon.
    /// </summary>
    private static readonly Regex ThreadTimeAndroidLogRegex = CreateThreadTimeAndroidLogRegex();
    /// <summary>
    /// Camel-case names and indentation apply only to the JSON clipboard text.
    /// </summary>
    private static readonly JsonSerializerOptions ClipboardJsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true
    };

    public LogDisplayEntry(LogEntry entry, int index)
    {
        Entry = entry;
        Index = index;
        SourceIndex = index;

        // Parse runs once here; the copy constructor reuses these results instead.
        var parsed = Parse(entry);
        TimestampUtc = entry.TimestampUtc;
        Priority = parsed.Priority;
        LevelText = FormatLevelText(parsed.Priority);
        Source = parsed.Source;
        Tag = parsed.Tag;
        Message = parsed.Message;
    }

    /// <summary>
    /// Every parsed value comes from source and only Index changes, so SourceIndex keeps the
    /// position the row had when it was first built.
    /// </summary>
    public LogDisplayEntry(LogDisplayEntry source, int index)
    {
        ArgumentNullException.ThrowIfNull(source);

        Entry = source.Entry;
        Index = index;
        SourceIndex = source.SourceIndex;
        TimestampUtc = source.TimestampUtc;
        Priority = source.Priority;
        LevelText = source.LevelText;
        Source = source.Source;
        Tag = source.Tag;
        Message = source.Message;
    }

    internal LogEntry Entry { get; }

    public int Index { get; }

    public int SourceIndex { get; }

    public DateTimeOffset TimestampUtc { get; }

    public LogPriority Priority { get; }

    public string LevelText { get; }

    public string Source { get; }

    public string Tag { get; }

    public string Message { get; }

    /// <summary>
    /// Any format other than Utc or Elapsed falls through to local time, and neither clock format
    /// includes a date.
    /// </summary>
    public string GetTimestampText(LogTimeFormat timeFormat, DateTimeOffset startUtc)
        => timeFormat switch
        {
            LogTimeFormat.Utc => TimestampUtc.ToString("HH:mm:ss.fff 'UTC'"),
            LogTimeFormat.Elapsed => FormatElapsed(startUtc),
            _ => TimestampUtc.ToLocalTime().ToString("HH:mm:ss.fff")
        };

    /// <summary>
    /// A tab inside the message is not escaped, so it adds an extra column to the pasted row.
    /// </summary>
    public string BuildClipboardText(LogTimeFormat timeFormat, DateTimeOffset startUtc)
        => string.Join(
            '\t',
            GetTimestampText(timeFormat, startUtc),
            LevelText,
            Source,
            Tag,
            Message);

    /// <summary>
    /// Priority is written as the enum name, while the Raw fields come straight from the entry, so
    /// a parsed Android line still appears whole in RawMessage.
    /// </summary>
    public string BuildClipboardJson(LogTimeFormat timeFormat, DateTimeOffset startUtc)
    {
        var payload = new LogEntryClipboardPayload
        {
            Index = Index,
            SourceIndex = SourceIndex,
            TimestampUtc = TimestampUtc,
            TimestampText = GetTimestampText(timeFormat, startUtc),
            Priority = Priority.ToString(),
            LevelText = LevelText,
            Source = Source,
            Tag = Tag,
            Message = Message,
            RawSource = Entry.Source,
            RawTag = Entry.Tag,
            RawMessage = Entry.Message,
            EventId = Entry.EventId,
            ProcessId = Entry.ProcessId,
            ThreadId = Entry.ThreadId
        };

        return JsonSerializer.Serialize(payload, ClipboardJsonOptions);
    }

    private string FormatElapsed(DateTimeOffset startUtc)
    {
        // For example, a start of 10:00:00 and an entry at 10:01:02.5 give "00:01:02.500"; the hh
        // format shows only the hours part of the span, so whole days are not shown.
        var delta = TimestampUtc - startUtc;
        // Entries stamped before the start show as zero rather than negative.
        if (delta < TimeSpan.Zero)
        {
            delta = TimeSpan.Zero;
        }

        return delta.ToString(@"hh\:mm\:ss\.fff");
    }

    /// <summary>
    /// An Android log line in the message gives the level, tag and text; any other line keeps its
    /// own tag and text at Info.
    /// </summary>
    private static ParsedEntry Parse(LogEntry entry)
    {
        // These are the values kept when no Android layout matches, with a null tag or message
        // turned into an empty string.
        var priority = LogPriority.Info;
        var tag = entry.Tag ?? string.Empty;
        var message = entry.Message ?? string.Empty;
        // The return value is not used; a match simply overwrites the three ref values, so
        // "E/Net(42): timeout" gives Error, "Net" and "timeout".
        TryParseAndroidLog(entry.Message, ref priority, ref tag, ref message);
        return new ParsedEntry(priority, NormalizeSource(entry.Source), NormalizeTag(tag), message);
    }

    private static bool TryParseAndroidLog(
        string? rawMessage,
        ref LogPriority priority,
        ref string tag,
        ref string message)
    {
        if (string.IsNullOrWhiteSpace(rawMessage))
        {
            return false;
        }

        var compactMatch = CompactAndroidLogRegex.Match(rawMessage);
        if (compactMatch.Success)
        {
            // Both patterns admit only the letters VDIWEF, so this mapping cannot produce Unknown
            // here.
            priority = MapPriority(compactMatch.Groups["priority"].Value);
            tag = compactMatch.Groups["tag"].Value.Trim();
            message = compactMatch.Groups["message"].Value.Trim();
            return true;
        }

        // For example, "12:00:00.123 100 200 D Ui: shown" gives Debug, "Ui" and "shown".
        var threadTimeMatch = ThreadTimeAndroidLogRegex.Match(rawMessage);
        if (threadTimeMatch.Success)
        {
            priority = MapPriority(threadTimeMatch.Groups["priority"].Value);
            tag = threadTimeMatch.Groups["tag"].Value.Trim();
            message = threadTimeMatch.Groups["message"].Value.Trim();
            return true;
        }

        return false;
    }

    private static string NormalizeSource(string? source)
        => string.IsNullOrWhiteSpace(source)
            ? DefaultSource
            : source.Trim();

    /// <summary>
    /// This also covers a tag left empty after trimming a regex match.
    /// </summary>
    private static string NormalizeTag(string? tag)
        => string.IsNullOrWhiteSpace(tag)
            ? "General"
            : tag.Trim();

    private static bool IsTokenCharacter(char value)
        => char.IsLetterOrDigit(value) || value == '-' || value == '.' || value == '_';

    /// <summary>
    /// Info, and any value not listed here, shows as "INFO".
    /// </summary>
    private static string FormatLevelText(LogPriority priority)
        => priority switch
        {
            LogPriority.Verbose => "VERBOSE",
            LogPriority.Debug => "DEBUG",
            LogPriority.Warn => "WARN",
            LogPriority.Error => "ERROR",
            LogPriority.Fatal => "FATAL",
            LogPriority.Unknown => "UNKNOWN",
            _ => "INFO"
        };

    /// <summary>
    /// The letter is trimmed and upper-cased first, so "w" maps to Warn.
    /// </summary>
    private static LogPriority MapPriority(string value)
        => value.Trim().ToUpperInvariant() switch
        {
            "V" => LogPriority.Verbose,
            "D" => LogPriority.Debug,
            "I" => LogPriority.Info,
            "W" => LogPriority.Warn,
            "E" => LogPriority.Error,
            "F" => LogPriority.Fatal,
            _ => LogPriority.Unknown
        };

    /// <summary>
    /// The lazy tag stops before the first '(' or ':', so "I/Act(9): x" gives the tag "Act" rather
    /// than "Act(9)".
    /// </summary>
    [GeneratedRegex(@"^(?<priority>[VDIWEF])/(?<tag>[^(:]+?)(?:\((?<pid>\d+)\))?:\s*(?<message>.*)$", RegexOptions.CultureInvariant)]
    private static partial Regex CreateCompactAndroidLogRegex();

    /// <summary>
    /// The tag runs up to the first colon, so any later colons stay in the message.
    /// </summary>
    [GeneratedRegex(@"^(?:\d{2}-\d{2}\s+)?\d{2}:\d{2}:\d{2}(?:\.\d+)?\s+(?<pid>\d+)\s+(?<tid>\d+)\s+(?<priority>[VDIWEF])\s+(?<tag>[^:]+):\s*(?<message>.*)$", RegexOptions.CultureInvariant)]
    private static partial Regex CreateThreadTimeAndroidLogRegex();

    /// <summary>
    /// Carries Parse's results until the constructor copies them into the properties.
    /// </summary>
    private sealed record ParsedEntry(
        LogPriority Priority,
        string Source,
        string Tag,
        string Message);

    /// <summary>
    /// Sets the JSON shape of a copied row; with the camel-case policy, for example, SourceIndex is
    /// written as "sourceIndex".
    /// </summary>
    private sealed record LogEntryClipboardPayload
    {
        public required int Index { get; init; }

        public required int SourceIndex { get; init; }

        public required DateTimeOffset TimestampUtc { get; init; }

        public required string TimestampText { get; init; }

        public required string Priority { get; init; }

        public required string LevelText { get; init; }

        public required string Source { get; init; }

        public required string Tag { get; init; }

        public required string Message { get; init; }

        public required string RawSource { get; init; }

        public required string RawTag { get; init; }

        public required string RawMessage { get; init; }

        public string? EventId { get; init; }

        public int? ProcessId { get; init; }

        public int? ThreadId { get; init; }
    }
}
