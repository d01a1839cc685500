/*
 * Holds an editable draft of a session log filter: tag chips, a minimum priority level and a
 * start/end window in whole seconds from the log start. The constructor seeds the draft from
 * existing criteria and the log source, then clamps it to a time range measured from the logs.
 * User edits go through the property setters and chip toggles, which raise change notices for the
 * derived summary strings. TryBuildCriteria turns the draft back into criteria, leaving out any
 * part that still covers the full range.
 */
using System.Collections.ObjectModel;
using Melreto.Studio.Logs;
using Melreto.Studio.Mvvm;
using Melreto.Studio.Utilities;
using Melreto.Studio.ViewModels;

namespace Melreto.Studio.Pages;

internal sealed class SessionLogFilterDraftViewModel : BaseViewModel
{
    private const double TimeMinimumLimit = 0;
    /// <summary>
    /// Shared option with a null priority, meaning no level restriction; the constructor falls back
    /// to it and Reset restores it.
    /// </summary>
    private static readonly LogPriorityFilterOption AnyLevelOption = new(
        "Any level",
        null);

    private LogPriorityFilterOption _selectedMinimumLevelOption = AnyLevelOption;
    private double _selectedStartSeconds;
    private double _selectedEndSeconds;

    /// <summary>
    /// Order matters here: TimeMaximumLimitSeconds must be assigned before the seconds are
    /// normalized, because NormalizeSeconds clamps to it and would otherwise clamp everything to 0.
    /// </summary>
    public SessionLogFilterDraftViewModel(SessionViewModel? session, ILogSource? logSource, LogFilterCriteria criteria)
    {
        ArgumentNullException.ThrowIfNull(criteria);

        Session = session;
        LogSource = logSource;
        MinimumLevelOptions = new[]
        {
            AnyLevelOption,
            new LogPriorityFilterOption("Verbose and above", LogPriority.Verbose),
            new LogPriorityFilterOption("Debug and above", LogPriority.Debug),
            new LogPriorityFilterOption("Info and above", LogPriority.Info),
            new LogPriorityFilterOption("Warning and above", LogPriority.Warn),
            new LogPriorityFilterOption("Error and above", LogPriority.Error),
            new LogPriorityFilterOption("Fatal only", LogPriority.Fatal)
        };
        TimeMaximumLimitSeconds = ResolveTimeMaximumLimitSeconds(logSource, criteria);

        ObservableCollectionSync.Replace(AvailableTags, BuildAvailableTags(logSource, criteria));
        // Match on priority only, so criteria whose MinimumPriority has no option in the list fall
        // back to the any-level option.
        SelectedMinimumLevelOption = MinimumLevelOptions.FirstOrDefault(option => option.MinimumPriority == criteria.MinimumPriority)
                                     ?? AnyLevelOption;
        SelectedStartSeconds = NormalizeSeconds(criteria.StartOffset?.TotalSeconds ?? TimeMinimumLimit);
        SelectedEndSeconds = NormalizeSeconds(criteria.EndOffset?.TotalSeconds ?? TimeMaximumLimitSeconds);
        // Keeps the window from being inverted, e.g. stored start 90 and end 30 become 90 to 90.
        if (SelectedEndSeconds < SelectedStartSeconds)
            SelectedEndSeconds = SelectedStartSeconds;
    }

    public SessionViewModel? Session { get; }

    public ILogSource? LogSource { get; }

    public string SessionTitle => Session?.TabTitle ?? "Current session";

    public ObservableCollection<ChipOptionViewModel> AvailableTags { get; } = new();

    public IReadOnlyList<LogPriorityFilterOption> MinimumLevelOptions { get; }

    public double TimeMinimumLimitSeconds => TimeMinimumLimit;

    public double TimeMaximumLimitSeconds { get; }

    public string TagsSelectionSummary => BuildTagsSelectionSummary();

    public LogPriorityFilterOption SelectedMinimumLevelOption
    {
        get => _selectedMinimumLevelOption;
        set
        {
            // Records compare by value, so assigning an equal option with the same label and
            // priority raises no notices.
            if (_selectedMinimumLevelOption == value)
                return;

            _selectedMinimumLevelOption = value;
            OnPropertyChanged(nameof(FilterSummary));
            OnPropertyChanged(nameof(SelectedMinimumLevelOption));
        }
    }

    public double SelectedStartSeconds
    {
        get => _selectedStartSeconds;
        set
        {
            if (_selectedStartSeconds == value)
                return;

            _selectedStartSeconds = value;
            // The summary properties are computed on read and have no storage of their own, so
            // each one is raised here by name.
            OnPropertyChanged(nameof(FilterSummary));
            OnPropertyChanged(nameof(SelectedStartTimeDisplay));
            OnPropertyChanged(nameof(TimeRangeSelectionSummary));
            OnPropertyChanged(nameof(HasTimeRangeFilter));
            OnPropertyChanged(nameof(SelectedStartSeconds));
        }
    }

    public double SelectedEndSeconds
    {
        get => _selectedEndSeconds;
        set
        {
            if (_selectedEndSeconds == value)
                return;

            _selectedEndSeconds = value;
            OnPropertyChanged(nameof(FilterSummary));
            OnPropertyChanged(nameof(SelectedEndTimeDisplay));
            OnPropertyChanged(nameof(TimeRangeSelectionSummary));
            OnPropertyChanged(nameof(HasTimeRangeFilter));
            OnPropertyChanged(nameof(SelectedEndSeconds));
        }
    }

    public string SelectedStartTimeDisplay => FormatSeconds(SelectedStartSeconds);

    public string SelectedEndTimeDisplay => FormatSeconds(SelectedEndSeconds);

    public string TimeRangeSelectionSummary => HasTimeRangeFilter
        ? $"{SelectedStartTimeDisplay} to {SelectedEndTimeDisplay}"
        : $"Any time across {FormatSeconds(TimeMaximumLimitSeconds)}.";

    public string FilterSummary => BuildFilterSummary();

    public void Reset()
    {
        // Setting IsSelected in this loop does not refresh the tag summaries;
        // NotifyTagSelectionChanged raises them once the reset is complete.
        foreach (var option in AvailableTags)
            option.IsSelected = false;

        SelectedMinimumLevelOption = AnyLevelOption;
        SelectedStartSeconds = TimeMinimumLimitSeconds;
        SelectedEndSeconds = TimeMaximumLimitSeconds;
        NotifyTagSelectionChanged();
    }

    public bool TryBuildCriteria(out LogFilterCriteria criteria, out string? errorMessage)
    {
        // On failure the out values are LogFilterCriteria.None and the message.
        criteria = LogFilterCriteria.None;
        errorMessage = null;

        if (SelectedStartSeconds > SelectedEndSeconds)
        {
            errorMessage = "The start time must be on or before the end time.";
            return false;
        }

        // Tags are de-duplicated and sorted ignoring case, so the query text does not depend on
        // chip order. A bound at its limit becomes null. Example with max 120: a window of 0 to 90
        // gives StartOffset null and EndOffset 90s; a window of 0 to 120 gives no time filter at
        // all.
        criteria = new LogFilterCriteria
        {
            TagsQuery = string.Join(", ", AvailableTags
                .Where(option => option.IsSelected)
                .Select(option => option.Value)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(tag => tag, StringComparer.OrdinalIgnoreCase)),
            MinimumPriority = SelectedMinimumLevelOption.MinimumPriority,
            StartOffset = HasTimeRangeFilter && SelectedStartSeconds > TimeMinimumLimitSeconds
                ? TimeSpan.FromSeconds(SelectedStartSeconds)
                : null,
            EndOffset = HasTimeRangeFilter && SelectedEndSeconds < TimeMaximumLimitSeconds
                ? TimeSpan.FromSeconds(SelectedEndSeconds)
                : null
        };

        return true;
    }

    private string BuildFilterSummary()
    {
        var parts = new List<string>();

        var selectedTags = AvailableTags
            .Where(option => option.IsSelected)
            .Select(option => option.Value)
            .ToArray();
        // One tag is shown by name; several are shown only as a count.
        if (selectedTags.Length > 0)
            parts.Add(selectedTags.Length == 1
                ? $"Tag: {selectedTags[0]}"
                : $"Tags: {selectedTags.Length} selected");

        if (SelectedMinimumLevelOption.MinimumPriority is not null)
            parts.Add($"Level: {SelectedMinimumLevelOption.Label}");

        if (HasTimeRangeFilter)
            parts.Add($"Time: {SelectedStartTimeDisplay} to {SelectedEndTimeDisplay}");

        return parts.Count == 0
            ? "Showing all log entries."
            : string.Join(" | ", parts.Where(part => !string.IsNullOrWhiteSpace(part)));
    }

    private string BuildTagsSelectionSummary()
    {
        if (AvailableTags.Count == 0)
            return "No tags are available in this log set.";

        var selectedCount = AvailableTags.Count(option => option.IsSelected);
        return selectedCount == 0
            ? "Select one or more captured tags."
            : $"{selectedCount} of {AvailableTags.Count} tags selected.";
    }

    /// <summary>
    /// A 0.001 tolerance allows for floating-point error when comparing doubles against the limits,
    /// so values that land on a limit count as unfiltered.
    /// </summary>
    private bool HasTimeRangeFilter =>
        Math.Abs(SelectedStartSeconds - TimeMinimumLimitSeconds) > 0.001 ||
        Math.Abs(SelectedEndSeconds - TimeMaximumLimitSeconds) > 0.001;

    /// <summary>
    /// Given to every chip as its select action. The toggle happens here, and the summaries are
    /// then refreshed.
    /// </summary>
    private void HandleTagToggled(ChipOptionViewModel option)
    {
        option.IsSelected = !option.IsSelected;
        NotifyTagSelectionChanged();
    }

    private void NotifyTagSelectionChanged()
    {
        OnPropertyChanged(nameof(TagsSelectionSummary));
        OnPropertyChanged(nameof(FilterSummary));
    }

    private double NormalizeSeconds(double seconds)
    {
        // Rounds to whole seconds with Math.Round's default to-even midpoint rule (2.5 gives 2,
        // 3.5 gives 4), then clamps to 0..max. With max 120, 130.4 gives 120 and -5 gives 0.
        return Math.Min(Math.Max(TimeMinimumLimitSeconds, Math.Round(seconds)), TimeMaximumLimitSeconds);
    }

    /// <summary>
    /// Chips are marked selected when their tag appears, ignoring case, in the comma-separated
    /// TagsQuery. Query terms that match no tag in the logs are dropped.
    /// </summary>
    private IReadOnlyList<ChipOptionViewModel> BuildAvailableTags(ILogSource? logSource, LogFilterCriteria criteria)
    {
        if (logSource is null)
            return Array.Empty<ChipOptionViewModel>();

        var selectedTerms = ParseTerms(criteria.TagsQuery).ToHashSet(StringComparer.OrdinalIgnoreCase);
        return BuildTagCandidates(logSource.Logs)
            .Select(candidate => new ChipOptionViewModel(
                value: candidate.Tag,
                label: candidate.Tag,
                isSelected: selectedTerms.Contains(candidate.Tag),
                isAvailable: true,
                selectAction: HandleTagToggled))
            .ToArray();
    }

    private static IReadOnlyList<LogTagOptionCandidate> BuildTagCandidates(IReadOnlyList<LogDisplayEntry> logs)
    {
        // Tags are grouped ignoring case. A later assignment to an existing key keeps the stored
        // candidate's Tag, so the casing seen first is the one shown.
        var candidatesByTag = new Dictionary<string, LogTagOptionCandidate>(StringComparer.OrdinalIgnoreCase);
        foreach (var log in logs)
        {
            // Blank or missing tags are counted under "General"; other tags are trimmed, so "Net "
            // and "net" share one chip.
            var tag = string.IsNullOrWhiteSpace(log.Tag) ? "General" : log.Tag.Trim();
            if (string.IsNullOrWhiteSpace(tag))
                continue;

            if (candidatesByTag.TryGetValue(tag, out var existing))
                candidatesByTag[tag] = existing with { Count = existing.Count + 1 };
            else
                candidatesByTag[tag] = new LogTagOptionCandidate(tag, 1);
        }

        return candidatesByTag.Values
            .OrderBy(candidate => candidate.Tag, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    private static IEnumerable<string> ParseTerms(string query)
    {
        // "a, ,b," yields "a" and "b": entries are trimmed and empty ones are removed.
        return query
            .Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Where(term => !string.IsNullOrWhiteSpace(term));
    }

    /// <summary>
    /// The limit is the latest of the criteria offsets and each log's offset from StartUtc, rounded
    /// up to a whole second and at least 1. A last log at 87.2s gives 88; no logs and no offsets
    /// give 1. Logs stamped before StartUtc have negative offsets and do not lower the limit below
    /// 0.
    /// </summary>
    private static double ResolveTimeMaximumLimitSeconds(ILogSource? logSource, LogFilterCriteria criteria)
    {
        var maxSeconds = Math.Max(
            criteria.EndOffset?.TotalSeconds ?? 0,
            criteria.StartOffset?.TotalSeconds ?? 0);
        if (logSource is not null && logSource.Count > 0)
        {
            foreach (var log in logSource.Logs)
                maxSeconds = Math.Max(maxSeconds, (log.TimestampUtc - logSource.StartUtc).TotalSeconds);
        }

        return Math.Max(1, Math.Ceiling(maxSeconds));
    }

    private static string FormatSeconds(double seconds)
    {
        // 3725 gives "1:02:05", 125 gives "2:05", and 45 gives "45s".
        if (seconds >= 3600d)
            return TimeSpan.FromSeconds(seconds).ToString(@"h\:mm\:ss");
        if (seconds >= 60d)
            return TimeSpan.FromSeconds(seconds).ToString(@"m\:ss");

        return $"{seconds:0}s";
    }
}

/// <summary>
/// A null MinimumPriority means every level passes.
/// </summary>
internal sealed record LogPriorityFilterOption(string Label, LogPriority? MinimumPriority);

/// <summary>
/// Count is the number of log entries found with this tag.
/// </summary>
internal sealed record LogTagOptionCandidate(string Tag, int Count);
