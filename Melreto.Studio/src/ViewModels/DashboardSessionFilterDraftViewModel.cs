/*
 * Holds an editable draft of the dashboard session filter. The constructor loads app and platform
 * chip options, the tag query, a date range and a duration range from a criteria object, and
 * clamps each into the given available bounds. The setters keep start ≤ end and min ≤ max by
 * clamping, and raise notifications for the derived summary strings. Reset returns every choice to
 * the unfiltered state. TryBuildCriteria turns the draft back into criteria, writing null for a
 * date or duration range that still spans the full bounds.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Melreto.Studio.Mvvm;

namespace Melreto.Studio.ViewModels;

internal sealed class DashboardSessionFilterDraftViewModel : BaseViewModel
{
    /// <summary>
    /// Lower bound of the duration range in minutes; duration values are clamped between this and
    /// durationMaximumLimitMinutes.
    /// </summary>
    private const double DurationMinimumLimit = 0d;
    /// <summary>
    /// The available bounds are stored as midnight of their day and never change after
    /// construction; every date the user picks is clamped into them.
    /// </summary>
    private readonly DateTime availableEndDate;
    private readonly DateTime availableStartDate;
    private string tagsQuery = string.Empty;
    private DateTime startDate = DateTime.Today;
    private DateTime endDate = DateTime.Today;
    /// <summary>
    /// Starts at 60, but the constructor replaces it with the positive multiple of 5 returned by
    /// NormalizeDurationMaximum.
    /// </summary>
    private double durationMaximumLimitMinutes = 60d;
    private double selectedMinDurationMinutes;
    private double selectedMaxDurationMinutes = 60d;

    public DashboardSessionFilterDraftViewModel(
        DashboardSessionFilterCriteria criteria,
        IEnumerable<KnownAppDefinition> knownApps,
        double durationMaximumMinutes,
        DateOnly availableStartDate,
        DateOnly availableEndDate)
    {
        ArgumentNullException.ThrowIfNull(criteria);
        ArgumentNullException.ThrowIfNull(knownApps);

        // An inverted pair of bounds collapses to the start day, so later clamping always has a
        // non-empty range.
        this.availableStartDate = availableStartDate.ToDateTime(TimeOnly.MinValue);
        this.availableEndDate = availableEndDate.ToDateTime(TimeOnly.MinValue);
        if (this.availableEndDate < this.availableStartDate)
        {
            this.availableEndDate = this.availableStartDate;
        }

        // Ordinal set, so app ids match case-sensitively, using the same comparer as the lookup
        // below.
        var selectedAppIds = new HashSet<string>(criteria.AppIds, StringComparer.Ordinal);
        // Apps with blank ids are dropped. When several apps share an id, the last one in the
        // input wins, so ToDictionary cannot throw on a duplicate key.
        var knownAppLookup = knownApps
            .Where(static app => !string.IsNullOrWhiteSpace(app.AppId))
            .GroupBy(static app => app.AppId, StringComparer.Ordinal)
            .Select(static group => group.Last())
            .ToDictionary(static app => app.AppId, StringComparer.Ordinal);

        // Options are ordered case-insensitively by display name, which falls back to the id when
        // the name is blank, with the id as tie-breaker.
        foreach (var app in knownAppLookup.Values
            .OrderBy(app => string.IsNullOrWhiteSpace(app.Name) ? app.AppId : app.Name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(app => app.AppId, StringComparer.OrdinalIgnoreCase))
        {
            AvailableApps.Add(new ChipOptionViewModel(
                app.AppId,
                string.IsNullOrWhiteSpace(app.Name) ? app.AppId : app.Name,
                app.IconGlyph,
                selectedAppIds.Contains(app.AppId),
                app.IconImagePath));
        }

        // Ids that the criteria selects but that are absent from the known apps are still listed
        // after the known ones. They are labelled by id, use a fixed glyph and start selected, so
        // the saved selection survives.
        foreach (var appId in selectedAppIds
            .Where(appId => !knownAppLookup.ContainsKey(appId))
            .OrderBy(static appId => appId, StringComparer.OrdinalIgnoreCase))
        {
            AvailableApps.Add(new ChipOptionViewModel(
                appId,
                appId,
                "\uE1E0",
                isSelected: true));
        }

        // Platform keys match case-insensitively. Chips follow the order of
        // SessionPlatformCatalog.All, and criteria keys not in that catalog get no chip.
        var selectedPlatformKeys = new HashSet<string>(criteria.PlatformKeys, StringComparer.OrdinalIgnoreCase);
        foreach (var platform in SessionPlatformCatalog.All)
        {
            AvailablePlatforms.Add(new ChipOptionViewModel(
                platform.Key,
                platform.Label,
                platform.Glyph,
                selectedPlatformKeys.Contains(platform.Key)));
        }

        TagsQuery = criteria.TagsQuery;
        // A missing date falls back to the available bound. Either way the value is clamped into
        // the available range, and an end before the start is then pulled up to the start.
        startDate = NormalizeDate(criteria.StartDate?.ToDateTime(TimeOnly.MinValue) ?? this.availableStartDate);
        endDate = NormalizeDate(criteria.EndDate?.ToDateTime(TimeOnly.MinValue) ?? this.availableEndDate);
        if (endDate < startDate)
        {
            endDate = startDate;
        }

        // This must run before the two lines below, because NormalizeDurationValue clamps against
        // the limit. Passing the saved maximum keeps a saved value above the available maximum
        // inside the range.
        durationMaximumLimitMinutes = NormalizeDurationMaximum(
            durationMaximumMinutes,
            criteria.MaxDurationMinutes);
        // Missing bounds mean the full range; e.g. limit 60 with a saved min of 12.4 and no max
        // gives 12 to 60.
        selectedMinDurationMinutes = NormalizeDurationValue(criteria.MinDurationMinutes ?? DurationMinimumLimitMinutes);
        selectedMaxDurationMinutes = NormalizeDurationValue(criteria.MaxDurationMinutes ?? durationMaximumLimitMinutes);
        if (selectedMaxDurationMinutes < selectedMinDurationMinutes)
        {
            selectedMaxDurationMinutes = selectedMinDurationMinutes;
        }
    }

    public ObservableCollection<ChipOptionViewModel> AvailableApps { get; } = [];

    public ObservableCollection<ChipOptionViewModel> AvailablePlatforms { get; } = [];

    public string TagsQuery
    {
        get => tagsQuery;
        set
        {
            // Ordinal comparison, so a change of letter case alone still notifies.
            if (string.Equals(tagsQuery, value, StringComparison.Ordinal))
            {
                return;
            }

            tagsQuery = value;
            OnPropertyChanged(nameof(TagsQuery));
        }
    }

    public DateTime AvailableStartDate => availableStartDate;

    public DateTime AvailableEndDate => availableEndDate;

    public DateTime StartDate
    {
        get => startDate;
        set
        {
            if (DateTime.Equals(startDate, value))
            {
                return;
            }

            // UpdateDateRange may clamp the assigned value and, when the start passes the end,
            // drags the end forward to it; it raises StartDate and EndDate itself when a field
            // changes.
            UpdateDateRange(value, endDate, keepStartValue: true);
            OnPropertyChanged(nameof(DateRangeSelectionSummary));
            OnPropertyChanged(nameof(HasDateRangeFilter));
            OnPropertyChanged(nameof(StartDate));
        }
    }

    public DateTime EndDate
    {
        get => endDate;
        set
        {
            if (DateTime.Equals(endDate, value))
            {
                return;
            }

            // Mirror of StartDate: an end before the start pulls the start back to it.
            UpdateDateRange(startDate, value, keepStartValue: false);
            OnPropertyChanged(nameof(DateRangeSelectionSummary));
            OnPropertyChanged(nameof(HasDateRangeFilter));
            OnPropertyChanged(nameof(EndDate));
        }
    }

    public double DurationMinimumLimitMinutes => DurationMinimumLimit;

    public double DurationMaximumLimitMinutes => durationMaximumLimitMinutes;

    public double SelectedMinDurationMinutes
    {
        get => selectedMinDurationMinutes;
        set
        {
            // Compares the raw assigned value, so an out-of-range number still goes through the
            // clamping below.
            if (selectedMinDurationMinutes == value)
            {
                return;
            }

            // Rounds to whole minutes, clamps to the limits, then caps at the current maximum;
            // e.g. with max 30, assigning 42.6 gives 43 and then 30.
            var normalizedValue = NormalizeDurationValue(value);
            if (normalizedValue > selectedMaxDurationMinutes)
            {
                normalizedValue = selectedMaxDurationMinutes;
            }

            if (SetProperty(ref selectedMinDurationMinutes, normalizedValue))
            {
                NotifyDurationStateChanged();
            }

            OnPropertyChanged(nameof(SelectedMinDurationDisplay));
            OnPropertyChanged(nameof(DurationSelectionSummary));
            OnPropertyChanged(nameof(HasDurationFilter));
        }
    }

    public double SelectedMaxDurationMinutes
    {
        get => selectedMaxDurationMinutes;
        set
        {
            if (selectedMaxDurationMinutes == value)
            {
                return;
            }

            // Rounded and clamped the same way, then raised to the current minimum so the range
            // never inverts.
            var normalizedValue = NormalizeDurationValue(value);
            if (normalizedValue < selectedMinDurationMinutes)
            {
                normalizedValue = selectedMinDurationMinutes;
            }

            if (SetProperty(ref selectedMaxDurationMinutes, normalizedValue))
            {
                NotifyDurationStateChanged();
            }

            OnPropertyChanged(nameof(SelectedMaxDurationDisplay));
            OnPropertyChanged(nameof(DurationSelectionSummary));
            OnPropertyChanged(nameof(HasDurationFilter));
        }
    }

    public string SelectedMinDurationDisplay
        => DashboardSessionFilterCriteria.FormatMinutes(SelectedMinDurationMinutes);

    public string SelectedMaxDurationDisplay
        => DashboardSessionFilterCriteria.FormatMinutes(SelectedMaxDurationMinutes);

    /// <summary>
    /// Shows the dates only when the range is narrower than the available bounds.
    /// </summary>
    public string DateRangeSelectionSummary
        => HasDateRangeFilter
            ? $"{StartDate:yyyy-MM-dd} to {EndDate:yyyy-MM-dd}"
            : "Any date";

    public string DurationSelectionSummary
        => HasDurationFilter
            ? $"{SelectedMinDurationDisplay} to {SelectedMaxDurationDisplay}"
            : "Any duration";

    /// <summary>
    /// Clears every chip and the tag query, widens the dates to the full available range and resets
    /// both durations to their limits.
    /// </summary>
    public void Reset()
    {
        foreach (var option in AvailableApps)
        {
            option.IsSelected = false;
        }

        foreach (var option in AvailablePlatforms)
        {
            option.IsSelected = false;
        }

        TagsQuery = string.Empty;
        UpdateDateRange(AvailableStartDate, AvailableEndDate, keepStartValue: true);
        // Fields are written directly, bypassing the setters' clamping against each other, and the
        // notifications are then raised by hand.
        selectedMinDurationMinutes = DurationMinimumLimitMinutes;
        selectedMaxDurationMinutes = DurationMaximumLimitMinutes;
        OnPropertyChanged(nameof(SelectedMinDurationMinutes));
        OnPropertyChanged(nameof(SelectedMaxDurationMinutes));
        NotifyDurationStateChanged();
    }

    /// <summary>
    /// Selections are deduplicated with the same comparers used when loading them, and tags are
    /// trimmed. A date or duration range that still covers the full bounds becomes null, which
    /// means no filter.
    /// </summary>
    public bool TryBuildCriteria(
        out DashboardSessionFilterCriteria criteria,
        out string? errorMessage)
    {
        // Out parameters get their defaults first because every return path must assign them.
        criteria = DashboardSessionFilterCriteria.None;
        errorMessage = null;

        if (StartDate.Date > EndDate.Date)
        {
            errorMessage = "The start date must be on or before the end date.";
            return false;
        }

        criteria = new DashboardSessionFilterCriteria
        {
            AppIds = [.. AvailableApps
                .Where(static option => option.IsSelected)
                .Select(static option => option.Value)
                .Distinct(StringComparer.Ordinal)],
            PlatformKeys = [.. AvailablePlatforms
                .Where(static option => option.IsSelected)
                .Select(static option => option.Value)
                .Distinct(StringComparer.OrdinalIgnoreCase)],
            TagsQuery = TagsQuery.Trim(),
            StartDate = HasDateRangeFilter
                ? DateOnly.FromDateTime(StartDate.Date)
                : null,
            EndDate = HasDateRangeFilter
                ? DateOnly.FromDateTime(EndDate.Date)
                : null,
            MinDurationMinutes = HasDurationFilter
                ? SelectedMinDurationMinutes
                : null,
            MaxDurationMinutes = HasDurationFilter
                ? SelectedMaxDurationMinutes
                : null
        };
        return true;
    }

    /// <summary>
    /// True only when the range has been narrowed at either end; the full available range counts as
    /// no filter.
    /// </summary>
    private bool HasDateRangeFilter
        => StartDate.Date > AvailableStartDate.Date
            || EndDate.Date < AvailableEndDate.Date;

    /// <summary>
    /// The 0.001 tolerance treats near-equal doubles as untouched limits.
    /// </summary>
    private bool HasDurationFilter
        => Math.Abs(SelectedMinDurationMinutes - DurationMinimumLimitMinutes) > 0.001
            || Math.Abs(SelectedMaxDurationMinutes - DurationMaximumLimitMinutes) > 0.001;

    private void NotifyDateStateChanged()
    {
        OnPropertyChanged(nameof(DateRangeSelectionSummary));
    }

    private void NotifyDurationStateChanged()
    {
        OnPropertyChanged(nameof(SelectedMinDurationDisplay));
        OnPropertyChanged(nameof(SelectedMaxDurationDisplay));
        OnPropertyChanged(nameof(DurationSelectionSummary));
    }

    /// <summary>
    /// Takes the larger of the available and saved maximum and rounds it up to a multiple of 5,
    /// using 60 when it is not positive; e.g. 42 and 57 give 57, ceiling(11.4) = 12, so 60.
    /// </summary>
    private static double NormalizeDurationMaximum(
        double availableMaximumMinutes,
        double? requestedMaximumMinutes)
    {
        var inclusiveMaximumMinutes = Math.Max(
            availableMaximumMinutes,
            requestedMaximumMinutes ?? 0d);

        return inclusiveMaximumMinutes <= 0d
            ? 60d
            : Math.Ceiling(inclusiveMaximumMinutes / 5d) * 5d;
    }

    /// <summary>
    /// Drops the time of day, then clamps into the available dates.
    /// </summary>
    private DateTime NormalizeDate(DateTime value)
    {
        var normalizedValue = value.Date;
        if (normalizedValue < AvailableStartDate.Date)
        {
            return AvailableStartDate.Date;
        }

        return normalizedValue > AvailableEndDate.Date
            ? AvailableEndDate.Date
            : normalizedValue;
    }

    /// <summary>
    /// Clamps both proposed dates and resolves an inversion in favour of the side being edited. It
    /// then stores both, and raises the summary only if a field actually changed. E.g. with the end
    /// on day 10, assigning a start on day 15 with keepStartValue moves the end to day 15.
    /// </summary>
    private void UpdateDateRange(
        DateTime proposedStartDate,
        DateTime proposedEndDate,
        bool keepStartValue)
    {
        var normalizedStartDate = NormalizeDate(proposedStartDate);
        var normalizedEndDate = NormalizeDate(proposedEndDate);
        if (normalizedStartDate > normalizedEndDate)
        {
            if (keepStartValue)
            {
                normalizedEndDate = normalizedStartDate;
            }
            else
            {
                normalizedStartDate = normalizedEndDate;
            }
        }

        var changedStartDate = SetProperty(ref startDate, normalizedStartDate, nameof(StartDate));
        var changedEndDate = SetProperty(ref endDate, normalizedEndDate, nameof(EndDate));
        if (changedStartDate || changedEndDate)
        {
            NotifyDateStateChanged();
        }
    }

    private double NormalizeDurationValue(double value)
    {
        // Math.Round rounds midpoints to even by default, so 2.5 becomes 2 and 3.5 becomes 4,
        // before clamping to the limits.
        var normalizedValue = Math.Round(value);
        return normalizedValue < DurationMinimumLimitMinutes
            ? DurationMinimumLimitMinutes
            : normalizedValue > DurationMaximumLimitMinutes
                ? DurationMaximumLimitMinutes
                : normalizedValue;
    }
}
