/*
 * Holds the dashboard's session filter as an immutable record and turns it into UI text.
 * HasAnyFilter and ActiveFilterCount check the same seven properties. BuildSummary uses
 * HasAnyFilter to return early, then builds one text part for each filter group that is set.
 * Duration bounds are formatted by FormatMinutes, and platform keys are mapped to labels through
 * SessionPlatformCatalog.
 */
using Melreto.Studio.Services;

namespace Melreto.Studio.ViewModels;

/// <summary>Filter values for Dashboard session analytics (apps, platforms, tags, dates, duration).</summary>
internal sealed record DashboardSessionFilterCriteria
{
    /// <summary>
    /// Shared instance with every property at its default, so HasAnyFilter is false and the summary
    /// reads "Showing all sessions."
    /// </summary>
    public static DashboardSessionFilterCriteria None { get; } = new();

    public IReadOnlyList<string> AppIds { get; init; } = [];

    public IReadOnlyList<string> PlatformKeys { get; init; } = [];

    /// <summary>
    /// Whitespace-only text counts as no tag filter in every check below.
    /// </summary>
    public string TagsQuery { get; init; } = string.Empty;

    public DateOnly? StartDate { get; init; }

    public DateOnly? EndDate { get; init; }

    public double? MinDurationMinutes { get; init; }

    public double? MaxDurationMinutes { get; init; }

    public bool HasAnyFilter =>
        AppIds.Count > 0
        || PlatformKeys.Count > 0
        || !string.IsNullOrWhiteSpace(TagsQuery)
        || StartDate.HasValue
        || EndDate.HasValue
        || MinDurationMinutes.HasValue
        || MaxDurationMinutes.HasValue;

    /// <summary>
    /// Counts groups rather than properties, so the result is between 0 and 5. Start and end date
    /// together add one, as do min and max duration; for example, both dates plus one app gives 2.
    /// </summary>
    public int ActiveFilterCount
    {
        get
        {
            var count = 0;
            if (AppIds.Count > 0)
            {
                count++;
            }

            if (PlatformKeys.Count > 0)
            {
                count++;
            }

            if (!string.IsNullOrWhiteSpace(TagsQuery))
            {
                count++;
            }

            if (StartDate.HasValue || EndDate.HasValue)
            {
                count++;
            }

            if (MinDurationMinutes.HasValue || MaxDurationMinutes.HasValue)
            {
                count++;
            }

            return count;
        }
    }

    public string BuildSummary()
    {
        if (!HasAnyFilter)
        {
            return "Showing all sessions.";
        }

        // Parts are added in a fixed order (apps, platforms, date, duration, tags), whatever order
        // the filters were set in.
        var parts = new List<string>();
        if (AppIds.Count > 0)
        {
            parts.Add(AppIds.Count == 1 ? $"App: {AppIds[0]}" : $"Apps: {AppIds.Count} selected");
        }

        if (PlatformKeys.Count > 0)
        {
            // Duplicates are removed after keys are mapped to labels, so two keys with the same
            // label produce the singular "Platform: X" form.
            var labels = PlatformKeys.Select(SessionPlatformCatalog.LabelForKey).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            parts.Add(labels.Length == 1 ? $"Platform: {labels[0]}" : "Platforms: " + string.Join(", ", labels));
        }

        if (StartDate.HasValue || EndDate.HasValue)
        {
            if (StartDate.HasValue && EndDate.HasValue)
            {
                parts.Add($"Date: {StartDate:yyyy-MM-dd} to {EndDate:yyyy-MM-dd}");
            }
            else if (StartDate.HasValue)
            {
                parts.Add($"Date: from {StartDate:yyyy-MM-dd}");
            }
            else
            {
                parts.Add($"Date: through {EndDate:yyyy-MM-dd}");
            }
        }

        if (MinDurationMinutes.HasValue || MaxDurationMinutes.HasValue)
        {
            if (MinDurationMinutes.HasValue && MaxDurationMinutes.HasValue)
            {
                parts.Add($"Duration: {FormatMinutes(MinDurationMinutes.Value)} to {FormatMinutes(MaxDurationMinutes.Value)}");
            }
            else if (MinDurationMinutes.HasValue)
            {
                parts.Add($"Duration: at least {FormatMinutes(MinDurationMinutes.Value)}");
            }
            else
            {
                // Reached only when Max is set, because the outer check needs one of the two
                // bounds and Min is absent here.
                parts.Add($"Duration: up to {FormatMinutes(MaxDurationMinutes!.Value)}");
            }
        }

        if (!string.IsNullOrWhiteSpace(TagsQuery))
        {
            parts.Add($"Tags: {TagsQuery}");
        }

        return string.Join(" · ", parts);
    }

    /// <summary>
    /// Picks the unit by size and shows at most one decimal: 90 gives "1.5h", 5.5 gives "5.5m", and
    /// 0.5 becomes 30 seconds, giving "30s".
    /// </summary>
    internal static string FormatMinutes(double minutes)
    {
        if (minutes >= 60)
        {
            return $"{minutes / 60:0.#}h";
        }

        if (minutes >= 1)
        {
            return $"{minutes:0.#}m";
        }

        return $"{TimeSpan.FromMinutes(minutes).TotalSeconds:0.#}s";
    }
}
