/*
 * Holds the session details part of the view model: bindable text and flag properties, the
 * metadata editing state, pure static helpers that turn session records into display text, archive
 * size breakdown helpers and the state of content loading. Each property setter returns early when
 * the new value equals the old one, so an unchanged assignment raises no PropertyChanged. Flags
 * such as HasFlowChart have no setter of their own, so the property they are computed from raises
 * them. Edited name, tags and notes are normalized and then compared with the persisted text to
 * decide whether a save is possible. The breakdown helpers share one set of claimed file paths, so
 * a file is counted once.
 */
using System.Collections.ObjectModel;
using Melreto.Pairing.Models;

using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

using SkiaSharp;

using Melreto.Studio.Mvvm;
using System.Collections;

namespace Melreto.Studio.ViewModels;

internal sealed partial class SessionViewModel : BaseViewModel
{
    /// <summary>
    /// Ordinal comparison means a change of letter case alone still counts as a new value.
    /// HasCustomProperties is raised first because it is computed from this text.
    /// </summary>
    public string CustomPropertiesDisplayText
    {
        get;
        private set
        {
            if (string.Equals(field, value, StringComparison.Ordinal))
            {
                return;
            }
            field = value;
            OnPropertyChanged(nameof(HasCustomProperties));
            OnPropertyChanged();
        }
    }

    public bool HasCustomProperties => !string.IsNullOrWhiteSpace(CustomPropertiesDisplayText);

    /// <summary>
    /// The device profile texts follow the same pattern as the other properties: a private setter,
    /// ordinal equality, and a notification only for the property itself.
    /// </summary>
    public string DeviceProfileSummary
    {
        get;
        private set
        {
            if (string.Equals(field, value, StringComparison.Ordinal))
            {
                return;
            }
            field = value;
            OnPropertyChanged();
        }
    }

    public string DeviceProfileAppDetails
    {
        get;
        private set
        {
            if (string.Equals(field, value, StringComparison.Ordinal))
            {
                return;
            }
            field = value;
            OnPropertyChanged();
        }
    }

    public string DeviceProfileDeviceDetails
    {
        get;
        private set
        {
            if (string.Equals(field, value, StringComparison.Ordinal))
            {
                return;
            }
            field = value;
            OnPropertyChanged();
        }
    }

    public string DeviceProfileRuntimeDetails
    {
        get;
        private set
        {
            if (string.Equals(field, value, StringComparison.Ordinal))
            {
                return;
            }
            field = value;
            OnPropertyChanged();
        }
    }

    public string DeviceProfileHardwareDetails
    {
        get;
        private set
        {
            if (string.Equals(field, value, StringComparison.Ordinal))
            {
                return;
            }
            field = value;
            OnPropertyChanged();
        }
    }

    public string DeviceProfileEnvironmentDetails
    {
        get;
        private set
        {
            if (string.Equals(field, value, StringComparison.Ordinal))
            {
                return;
            }
            field = value;
            OnPropertyChanged();
        }
    }

    public string OperatingSystemDisplay
    {
        get;
        private set
        {
            if (string.Equals(field, value, StringComparison.Ordinal))
            {
                return;
            }
            field = value;
            OnPropertyChanged();
        }
    }

    public string OperatingSystemFilterValue
    {
        get;
        private set
        {
            if (string.Equals(field, value, StringComparison.Ordinal))
            {
                return;
            }
            field = value;
            OnPropertyChanged();
        }
    }

    public string PlatformKey
    {
        get;
        private set
        {
            if (string.Equals(field, value, StringComparison.Ordinal))
            {
                return;
            }
            field = value;
            OnPropertyChanged();
        }
    }

    public string PlatformGlyph
    {
        get;
        private set
        {
            if (string.Equals(field, value, StringComparison.Ordinal))
            {
                return;
            }
            field = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// HasSessionTags reads Count each time it is asked.
    /// </summary>
    public ObservableCollection<string> SessionTags { get; } = new();

    public bool HasSessionTags => SessionTags.Count > 0;

    /// <summary>
    /// These persisted texts are the baselines that CanSaveMetadata compares the edited values
    /// against.
    /// </summary>
    public string SavedNameText => persistedNameText;

    public string SessionTagsDisplay => persistedTagsText;

    public string SavedNotesText => persistedNotesText;

    /// <summary>
    /// Both the edit permission and the status message depend on IsReadOnlyReplay alone.
    /// </summary>
    public bool CanEditMetadata => !IsReadOnlyReplay;

    public string MetadataEditStatusText => IsReadOnlyReplay
        ? "Read-only cloud replay. Name, tags, notes, and annotations cannot be edited."
        : "Name, tags, and notes save automatically.";

    /// <summary>
    /// Each editable setter also raises CanSaveMetadata, because that flag reads all three edited
    /// texts.
    /// </summary>
    public string EditableNameText
    {
        get;
        set
        {
            if (string.Equals(field, value, StringComparison.Ordinal))
            {
                return;
            }
            field = value;
            OnPropertyChanged(nameof(CanSaveMetadata));
            OnPropertyChanged();
        }
    }

    public string EditableTagsText
    {
        get;
        set
        {
            if (string.Equals(field, value, StringComparison.Ordinal))
            {
                return;
            }
            field = value;
            OnPropertyChanged(nameof(CanSaveMetadata));
            OnPropertyChanged();
        }
    }

    public string EditableNotesText
    {
        get;
        set
        {
            if (string.Equals(field, value, StringComparison.Ordinal))
            {
                return;
            }
            field = value;
            OnPropertyChanged(nameof(CanSaveMetadata));
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Example: persisted name "Login flow" and edited "  Login flow  " trim to the same value, so
    /// there is no change. Edited tags "b;a;B" normalize to "b, a", which differs from a persisted
    /// "a, b" because order is kept. Whitespace-only notes normalize to null and then to empty. The
    /// flag is true only when editing is allowed and at least one normalized value differs.
    /// </summary>
    public bool CanSaveMetadata => CanEditMetadata
        && (!string.Equals(NormalizeSessionName(EditableNameText) ?? string.Empty, persistedNameText, StringComparison.Ordinal)
            || !string.Equals(NormalizeTagsText(EditableTagsText), persistedTagsText, StringComparison.Ordinal)
            || !string.Equals(NormalizeNotes(EditableNotesText) ?? string.Empty, persistedNotesText, StringComparison.Ordinal));

    /// <summary>
    /// HasSavedAnalysis is computed from this text, so it is raised with it.
    /// </summary>
    public string LatestAnalysisText
    {
        get;
        private set
        {
            if (string.Equals(field, value, StringComparison.Ordinal))
            {
                return;
            }
            field = value;
            OnPropertyChanged(nameof(HasSavedAnalysis));
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Compared with object.Equals, so assigning the same instance raises nothing.
    /// </summary>
    public HtmlWebViewSource? LatestAnalysisSource
    {
        get;
        private set
        {
            if (Equals(field, value))
            {
                return;
            }
            field = value;
            OnPropertyChanged();
        }
    }

    public string LatestAnalysisSummary
    {
        get;
        private set
        {
            if (string.Equals(field, value, StringComparison.Ordinal))
            {
                return;
            }
            field = value;
            OnPropertyChanged();
        }
    }

    public bool HasSavedAnalysis => !string.IsNullOrWhiteSpace(LatestAnalysisText);

    public string LatestFlowChartSummary
    {
        get;
        private set
        {
            if (string.Equals(field, value, StringComparison.Ordinal))
            {
                return;
            }
            field = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Setting the Mermaid text also raises HasFlowChart, which reports whether that text is
    /// non-blank.
    /// </summary>
    public string LatestFlowChartMermaid
    {
        get;
        private set
        {
            if (string.Equals(field, value, StringComparison.Ordinal))
            {
                return;
            }
            field = value;
            OnPropertyChanged(nameof(HasFlowChart));
            OnPropertyChanged();
        }
    }

    public HtmlWebViewSource? LatestFlowChartSource
    {
        get;
        private set
        {
            if (Equals(field, value))
            {
                return;
            }
            field = value;
            OnPropertyChanged();
        }
    }

    public bool HasFlowChart => !string.IsNullOrWhiteSpace(LatestFlowChartMermaid);

    /// <summary>
    /// Builds text such as "Saved &lt;agent&gt; general at &lt;local time&gt;." A null CompletedUtc
    /// gives "In progress" as the time, and this can appear together with "Failed".
    /// </summary>
    private static string BuildAnalysisSummary(SessionAnalysisRecord analysis)
    {
        var status = analysis.Success ? "Saved" : "Failed";
        var timestamp = analysis.CompletedUtc?.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss zzz") ?? "In progress";
        return $"{status} {analysis.AgentId} {SessionAnalysisKind.ToDisplayName(analysis.AnalysisKind).ToLowerInvariant()} at {timestamp}.";
    }

    /// <summary>
    /// A negative duration is clamped to zero. Hours use TotalHours, so 25h30m prints as "25h 30m"
    /// rather than wrapping at a day. 65m30s gives "1h 5m" and 90s gives "1m 30s". Rounding happens
    /// only in the last branch, so 59.6s becomes "60s" because it was below one minute before it
    /// was rounded.
    /// </summary>
    private static string BuildDurationDisplay(TimeSpan duration)
    {
        var normalized = duration < TimeSpan.Zero ? TimeSpan.Zero : duration;
        if (normalized.TotalHours >= 1)
        {
            return $"{(int)normalized.TotalHours}h {normalized.Minutes}m";
        }

        if (normalized.TotalMinutes >= 1)
        {
            return $"{(int)normalized.TotalMinutes}m {normalized.Seconds}s";
        }

        return $"{Math.Max(0, (int)Math.Round(normalized.TotalSeconds))}s";
    }

    /// <summary>
    /// Gives text such as "Today at 14:05 | 1m 30s". When the duration text is blank, JoinNonEmpty
    /// drops it and only the date text is left.
    /// </summary>
    private static string BuildSessionListTimestampText(DateTimeOffset createdUtc, string durationDisplay)
    {
        var createdLocal = createdUtc.ToLocalTime();
        var primaryText = BuildSessionListRecordedAtText(createdLocal, DateTimeOffset.Now.ToLocalTime().Date);
        return JoinNonEmpty(primaryText, durationDisplay) ?? primaryText;
    }

    /// <summary>
    /// Brand, model and product are trimmed and joined after a case-insensitive de-duplication, so
    /// "Pixel 8" and "pixel 8" appear once. A virtual label is appended in parentheses unless it is
    /// blank or already appears inside the device label. When there is no device label, the virtual
    /// label stands alone.
    /// </summary>
    private static string BuildSessionListDeviceText(DeviceProfile? device)
    {
        var deviceLabel = JoinDistinctNonEmpty(device?.Brand, device?.Model, device?.Product) ?? string.Empty;
        var virtualLabel = BuildSessionListVirtualDeviceText(device);
        if (string.IsNullOrWhiteSpace(virtualLabel) || deviceLabel.Contains(virtualLabel, StringComparison.OrdinalIgnoreCase))
        {
            return deviceLabel;
        }

        return string.IsNullOrWhiteSpace(deviceLabel)
            ? virtualLabel
            : deviceLabel + " (" + virtualLabel + ")";
    }

    /// <summary>
    /// Returns empty for null, for empty text and for the exact text "Physical device", so physical
    /// devices get no suffix.
    /// </summary>
    private static string BuildSessionListVirtualDeviceText(DeviceProfile? device)
    {
        var label = SessionDeviceProfileSummaryBuilder.FormatVirtualDevice(device);
        return label is null or "Physical device" or { Length: 0 } ? string.Empty : label;
    }

    /// <summary>
    /// Compares calendar dates in local time. A capture at 23:50 on the previous day gives
    /// "Yesterday at 23:50". Older dates, and any date after today, fall through to the "yyyy-MM-dd
    /// at HH:mm" form.
    /// </summary>
    private static string BuildSessionListRecordedAtText(DateTimeOffset recordedLocal, DateTime todayLocal)
    {
        var timeText = recordedLocal.ToString("HH:mm");
        var date = recordedLocal.Date;
        if (date == todayLocal)
        {
            return "Today at " + timeText;
        }

        if (date == todayLocal.AddDays(-1))
        {
            return "Yesterday at " + timeText;
        }

        return recordedLocal.ToString("yyyy-MM-dd") + " at " + timeText;
    }

    /// <summary>
    /// Example output: "1080x2400 PNG captured at &lt;local time&gt;.", with the format
    /// upper-cased.
    /// </summary>
    private static string BuildSessionImageSummary(SessionImageFrame? frame)
    {
        if (frame is null)
        {
            return "No session images captured.";
        }

        return $"{frame.Width}x{frame.Height} {frame.Format.ToUpperInvariant()} captured at {frame.CapturedAtUtc.ToLocalTime():yyyy-MM-dd HH:mm:ss zzz}.";
    }

    /// <summary>
    /// The kind is normalized before an ordinal comparison, so only the normalized value "General"
    /// matches.
    /// </summary>
    private static bool IsGeneralAnalysis(SessionAnalysisRecord analysis)
        => string.Equals(SessionAnalysisKind.Normalize(analysis.AnalysisKind), "General", StringComparison.Ordinal);

    /// <summary>
    /// Splits every raw entry and de-duplicates without regard to case, keeping the first spelling
    /// and the order of first appearance. ["UI; login", "ui,Checkout"] gives ["UI", "login",
    /// "Checkout"]. Null input gives an empty array.
    /// </summary>
    private static string[] ParseTags(IEnumerable<string>? rawTags)
    {
        if (rawTags is null)
        {
            return [];
        }

        var tags = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var normalized = new List<string>();
        foreach (var rawTag in rawTags)
        {
            foreach (var tag in SplitTags(rawTag))
            {
                if (tags.Add(tag))
                {
                    normalized.Add(tag);
                }
            }
        }

        return normalized.ToArray();
    }

    /// <summary>
    /// Wraps one string so that it takes the same split and de-duplication path. Null gives an
    /// empty array.
    /// </summary>
    private static string[] ParseTags(string? rawTags)
        => ParseTags(rawTags is null ? null : new[] { rawTags });

    /// <summary>
    /// Separators are comma, semicolon, CR and LF. Entries are trimmed and empty ones dropped, so
    /// "a,,\r\n b" yields "a" and "b".
    /// </summary>
    private static IEnumerable<string> SplitTags(string? rawTags)
    {
        if (string.IsNullOrWhiteSpace(rawTags))
        {
            yield break;
        }

        foreach (var tag in rawTags.Split([',', ';', '\r', '\n'], StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            if (!string.IsNullOrWhiteSpace(tag))
            {
                yield return tag;
            }
        }
    }

    /// <summary>
    /// Gives the canonical ", " form that is compared with persisted tags, so "a;b" and "a, b"
    /// compare equal while "b, a" does not.
    /// </summary>
    private static string NormalizeTagsText(string? rawTags)
        => string.Join(", ", ParseTags(rawTags));

    /// <summary>
    /// Blank input gives null, which callers turn into empty text for comparison.
    /// </summary>
    private static string? NormalizeSessionName(string? name)
        => string.IsNullOrWhiteSpace(name) ? null : name.Trim();

    private static string? NormalizeNotes(string? notes)
        => string.IsNullOrWhiteSpace(notes) ? null : notes.Trim();

    /// <summary>
    /// Trims the values, drops blank ones and joins the rest with " | ". Returns null when nothing
    /// remains.
    /// </summary>
    private static string? JoinNonEmpty(params string?[] values)
    {
        var filtered = values
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => value!.Trim())
            .ToArray();
        return filtered.Length == 0 ? null : string.Join(" | ", filtered);
    }

    /// <summary>
    /// Like JoinNonEmpty, but it joins with ", " and drops later duplicates without regard to case
    /// after trimming.
    /// </summary>
    private static string? JoinDistinctNonEmpty(params string?[] values)
    {
        var filtered = values
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => value!.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        return filtered.Length == 0 ? null : string.Join(", ", filtered);
    }

    /// <summary>
    /// Frame ids are trimmed and then de-duplicated case-sensitively, unlike tags. " f1", "f1" and
    /// "F1" give "`f1`, `F1`". Returns "not recorded" when no geometry has an id.
    /// </summary>
    private static string BuildAnnotationScreenshotFrameSummary(SessionAnnotation annotation)
    {
        var frameIds = annotation.Geometry
            .Select(geometry => geometry.FrameId)
            .Where(frameId => !string.IsNullOrWhiteSpace(frameId))
            .Select(frameId => frameId.Trim())
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        return frameIds.Length == 0
            ? "not recorded"
            : string.Join(", ", frameIds.Select(frameId => $"`{frameId}`"));
    }

    /// <summary>
    /// TryGetFileSizeBytes returns 0 for a missing file, for a path that is already claimed and on
    /// error, so such files add no entry. Because the set of claimed paths is shared, the first
    /// label to claim a file gets its bytes, and the order of calls decides who that is.
    /// </summary>
    private static void AddBreakdownFile(
        ICollection<SessionArchiveBreakdownEntry> entries,
        ISet<string> knownPaths,
        string label,
        string filePath)
    {
        var byteCount = TryGetFileSizeBytes(filePath, knownPaths);
        if (byteCount <= 0)
        {
            return;
        }

        entries.Add(new SessionArchiveBreakdownEntry(label, byteCount));
    }

    /// <summary>
    /// Adds one combined entry for the label and skips it when the total is zero, for example when
    /// every file was already claimed.
    /// </summary>
    private static void AddBreakdownFiles(
        ICollection<SessionArchiveBreakdownEntry> entries,
        ISet<string> knownPaths,
        string label,
        IEnumerable<string> filePaths)
    {
        long byteCount = 0;
        foreach (var filePath in filePaths)
        {
            byteCount += TryGetFileSizeBytes(filePath, knownPaths);
        }

        if (byteCount <= 0)
        {
            return;
        }

        entries.Add(new SessionArchiveBreakdownEntry(label, byteCount));
    }

    /// <summary>
    /// Missing directories are skipped. Paths are collected into an array before any size lookup,
    /// so an enumeration error drops the whole directory without claiming any of its files. Errors
    /// are swallowed.
    /// </summary>
    private static void AddBreakdownDirectory(
        ICollection<SessionArchiveBreakdownEntry> entries,
        ISet<string> knownPaths,
        string label,
        string directoryPath)
    {
        if (!Directory.Exists(directoryPath))
        {
            return;
        }

        try
        {
            var filePaths = Directory.EnumerateFiles(directoryPath, "*", SearchOption.AllDirectories).ToArray();
            AddBreakdownFiles(entries, knownPaths, label, filePaths);
        }
        catch
        {
        }
    }

    /// <summary>
    /// The path is made absolute before the set check, so a relative and an absolute form of one
    /// file count once. The path is claimed before its length is read, so a failure while reading
    /// still leaves it claimed and returns 0.
    /// </summary>
    private static long TryGetFileSizeBytes(string filePath, ISet<string> knownPaths)
    {
        try
        {
            if (!File.Exists(filePath))
            {
                return 0;
            }

            var normalizedPath = Path.GetFullPath(filePath);
            if (!knownPaths.Add(normalizedPath))
            {
                return 0;
            }

            return Math.Max(0, new FileInfo(normalizedPath).Length);
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Unlike the breakdown helpers, this sums every file without de-duplication. Any failure while
    /// enumerating or reading returns 0 for the whole directory.
    /// </summary>
    private static long GetDirectorySizeBytes(string directoryPath)
    {
        if (!Directory.Exists(directoryPath))
        {
            return 0;
        }

        try
        {
            return Directory.EnumerateFiles(directoryPath, "*", SearchOption.AllDirectories)
                .Sum(filePath => Math.Max(0, new FileInfo(filePath).Length));
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Cycles through the palette by remainder: with a palette of six, index 7 uses entry 1. The
    /// index must not be negative, because C# keeps the sign of the remainder.
    /// </summary>
    private static Color ResolveArchiveBreakdownColor(int index)
        => Color.FromArgb(ArchiveBreakdownPalette[index % ArchiveBreakdownPalette.Length]);

    /// <summary>
    /// Builds "key=value" parts in a fixed order joined with "; ". Depth and child count appear
    /// only when positive. Bounds use the "0.####" format, so 0.5 prints as "0.5" and 0.123456 as
    /// "0.1235". Gives "not recorded" when the target is null or every part is blank.
    /// </summary>
    private static string BuildAnnotationTargetPromptSummary(SessionAnnotation annotation)
    {
        var target = annotation.Target;
        if (target is null)
        {
            return "not recorded";
        }

        var parts = new List<string>();
        AddPromptPart(parts, "kind", target.Kind);
        AddPromptPart(parts, "targetId", target.TargetId);
        AddPromptPart(parts, "visualTreeSnapshotId", target.VisualTreeSnapshotId);
        AddPromptPart(parts, "type", target.Type);
        AddPromptPart(parts, "elementKind", target.ElementKind);
        AddPromptPart(parts, "label", target.Label);
        AddPromptPart(parts, "automationId", target.AutomationId);
        if (target.Depth > 0)
        {
            parts.Add($"depth={target.Depth}");
        }

        if (target.ChildCount > 0)
        {
            parts.Add($"childCount={target.ChildCount}");
        }

        var bounds = target.NormalizedBounds;
        if (bounds is not null)
        {
            parts.Add($"normalizedBounds=x {bounds.X:0.####}, y {bounds.Y:0.####}, width {bounds.Width:0.####}, height {bounds.Height:0.####}");
        }

        return parts.Count == 0 ? "not recorded" : string.Join("; ", parts);
    }

    /// <summary>
    /// A shorter display variant with fewer keys and "w"/"h" bounds. It gives empty text instead of
    /// "not recorded".
    /// </summary>
    private static string BuildAnnotationTargetDisplaySummary(SessionAnnotationTarget? target)
    {
        if (target is null)
        {
            return string.Empty;
        }

        var parts = new List<string>();
        AddPromptPart(parts, "target", target.Label);
        AddPromptPart(parts, "kind", target.Kind);
        AddPromptPart(parts, "type", target.Type);
        AddPromptPart(parts, "visualTreeSnapshotId", target.VisualTreeSnapshotId);
        var bounds = target.NormalizedBounds;
        if (bounds is not null)
        {
            parts.Add($"bounds x {bounds.X:0.####}, y {bounds.Y:0.####}, w {bounds.Width:0.####}, h {bounds.Height:0.####}");
        }

        return parts.Count == 0 ? string.Empty : string.Join("; ", parts);
    }

    /// <summary>
    /// Wraps the trimmed value in backticks. Blank input gives "not recorded".
    /// </summary>
    private static string FormatPromptValue(string? value)
        => string.IsNullOrWhiteSpace(value) ? "not recorded" : "`" + value.Trim() + "`";

    /// <summary>
    /// Blank values are skipped so the summaries hold only recorded fields. The value is trimmed
    /// before "label=value" is added.
    /// </summary>
    private static void AddPromptPart(ICollection<string> parts, string label, string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        parts.Add(label + "=" + value.Trim());
    }

    /// <summary>
    /// Same rule as AddPromptPart, but lines take the form "label: value".
    /// </summary>
    private static void AddClipboardLine(ICollection<string> lines, string label, string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        lines.Add(label + ": " + value.Trim());
    }

    /// <summary>
    /// Clears and then refills. Items are enumerated after the clear, so a lazy query over the same
    /// collection would yield nothing.
    /// </summary>
    private static void ReplaceCollection<T>(ICollection<T> collection, IEnumerable<T> items)
    {
        collection.Clear();
        foreach (var item in items)
        {
            collection.Add(item);
        }
    }

    /// <summary>
    /// The status is trimmed once. Null gives "Status: Unknown", but a whitespace-only status
    /// becomes empty, which gives the title "Session Summary" and the line "Status: ". Lines are
    /// joined with Environment.NewLine.
    /// </summary>
    private static SessionSummaryMarker BuildSummaryMarker(AppSessionSnapshot snapshot)
    {
        var status = snapshot.Status?.Trim();
        var title = string.IsNullOrWhiteSpace(status)
            ? "Session Summary"
            : "Session Summary: " + status;
        var message = new List<string>
        {
            "Status: " + (status ?? "Unknown"),
            "Remote: " + snapshot.RemoteAddress,
            "Source: " + BuildSessionSourceDisplay(snapshot.IsHistorical, snapshot.ReplaySource),
            "Started: " + snapshot.CreatedUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss zzz"),
            "Updated: " + snapshot.LastUpdatedUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss zzz"),
        };
        // Replay source detail is added only when it is non-blank.
        if (!string.IsNullOrWhiteSpace(snapshot.ReplaySource?.Detail))
        {
            message.Add("Replay source: " + snapshot.ReplaySource.Detail.Trim());
        }

        // This line appears only when at least one image was captured.
        if (snapshot.Images.Count > 0)
        {
            message.Add("Capture snapshots: Active");
        }

        if (!string.IsNullOrWhiteSpace(snapshot.ConfigId))
        {
            message.Add("Config: " + snapshot.ConfigId);
        }

        // The tone is chosen in this order: a status containing "error" in any case gives Danger,
        // then a session that DetermineIsLive does not report as live gives Warning, and otherwise
        // Success. Each tone has its own glyph.
        if ((status?.Contains("error", StringComparison.OrdinalIgnoreCase) ?? false))
        {
            return new SessionSummaryMarker(
                SessionSummaryMarkerTone.Danger,
                "\uE4E2",
                title,
                string.Join(Environment.NewLine, message));
        }

        if (!DetermineIsLive(snapshot))
        {
            return new SessionSummaryMarker(
                SessionSummaryMarkerTone.Warning,
                "\uE1B6",
                title,
                string.Join(Environment.NewLine, message));
        }

        return new SessionSummaryMarker(
            SessionSummaryMarkerTone.Success,
            "\uE1B0",
            title,
            string.Join(Environment.NewLine, message));
    }

    /// <summary>
    /// Order of precedence: a non-blank display name, then the "cloud" kind in any case, then the
    /// historical flag. A replay source of some other kind with no name falls through to "Restored
    /// capture" or "Live session".
    /// </summary>
    private static string BuildSessionSourceDisplay(bool isHistorical, SessionReplaySource? replaySource)
    {
        if (replaySource is not null)
        {
            if (!string.IsNullOrWhiteSpace(replaySource.DisplayName))
            {
                return replaySource.DisplayName.Trim();
            }

            if (string.Equals(replaySource.Kind, "cloud", StringComparison.OrdinalIgnoreCase))
            {
                return "Cloud replay";
            }
        }

        return isHistorical ? "Restored capture" : "Live session";
    }

    /// <summary>
    /// Each load flag raises ShowSessionContentLoadProgress as well, which is true while loading or
    /// after a fault.
    /// </summary>
    public bool IsSessionContentLoaded
    {
        get;
        private set
        {
            if (field == value)
            {
                return;
            }

            field = value;
            OnPropertyChanged(nameof(ShowSessionContentLoadProgress));
            OnPropertyChanged();
        }
    }

    public bool IsSessionContentLoading
    {
        get;
        private set
        {
            if (field == value)
            {
                return;
            }

            field = value;
            OnPropertyChanged(nameof(ShowSessionContentLoadProgress));
            OnPropertyChanged();
        }
    }

    public bool IsSessionContentLoadFaulted
    {
        get;
        private set
        {
            if (field == value)
            {
                return;
            }

            field = value;
            OnPropertyChanged(nameof(ShowSessionContentLoadProgress));
            OnPropertyChanged();
        }
    }

    public string SessionContentLoadStageText
    {
        get;
        private set
        {
            if (string.Equals(field, value, StringComparison.Ordinal))
            {
                return;
            }

            field = value;
            OnPropertyChanged();
        }
    }

    public string SessionContentLoadStatusText
    {
        get;
        private set
        {
            if (string.Equals(field, value, StringComparison.Ordinal))
            {
                return;
            }

            field = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Exact double equality gates the notification. The percentage text is raised with it because
    /// FormatProgressPercent derives that text from this value.
    /// </summary>
    public double SessionContentLoadOverallProgress
    {
        get;
        private set
        {
            if (field == value)
            {
                return;
            }

            field = value;
            OnPropertyChanged(nameof(SessionContentLoadOverallProgressText));
            OnPropertyChanged();
        }
    }

    public double SessionContentLoadStageProgress
    {
        get;
        private set
        {
            if (field == value)
            {
                return;
            }

            field = value;
            OnPropertyChanged(nameof(SessionContentLoadStageProgressText));
            OnPropertyChanged();
        }
    }

    public string SessionContentLoadOverallProgressText => FormatProgressPercent(SessionContentLoadOverallProgress);

    public string SessionContentLoadStageProgressText => FormatProgressPercent(SessionContentLoadStageProgress);

    public bool ShowSessionContentLoadProgress => IsSessionContentLoading || IsSessionContentLoadFaulted;

    /// <summary>
    /// Resets to the "Header" stage with zero progress and clears any earlier fault before
    /// notifying. IsSessionContentLoaded is left unchanged here.
    /// </summary>
    public void BeginSessionContentLoading()
    {
        IsSessionContentLoading = true;
        IsSessionContentLoadFaulted = false;
        SessionContentLoadStageText = "Header";
        SessionContentLoadStatusText = "Loading session header...";
        SessionContentLoadOverallProgress = 0;
        SessionContentLoadStageProgress = 0;
        NotifySessionContentLoadStateChanged();
    }
}
