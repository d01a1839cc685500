/*
 * Converts dashboard session filter criteria to and from the string dictionary used as route
 * arguments. BuildArguments writes only the criteria that are set, under fixed keys, together with
 * an optional action. Lists are joined with commas, dates are written as yyyy-MM-dd and durations
 * use the invariant culture. Parse reverses this, and its helpers treat a missing, blank or
 * unparsable value as unset. GetAction reads the action key on its own, and Parse ignores it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Melreto.Studio.ViewModels;

namespace Melreto.Studio.Navigation;

internal static class DashboardFilterRouteParameters
{
    /// <summary>
    /// These strings become query keys in built links and are the keys Parse looks up, so renaming
    /// one changes both sides.
    /// </summary>
    private const string FilterActionKey = "filterAction";
    private const string FilterAppIdsKey = "filterAppIds";
    private const string FilterPlatformKeysKey = "filterPlatformKeys";
    private const string FilterTagsKey = "filterTags";
    private const string FilterStartDateKey = "filterStartDate";
    private const string FilterEndDateKey = "filterEndDate";
    private const string FilterMinDurationMinutesKey = "filterMinDurationMinutes";
    private const string FilterMaxDurationMinutesKey = "filterMaxDurationMinutes";

    public static IReadOnlyDictionary<string, string> BuildArguments(
        DashboardSessionFilterCriteria criteria,
        DashboardFilterRouteAction action = DashboardFilterRouteAction.None)
    {
        ArgumentNullException.ThrowIfNull(criteria);

        var arguments = new Dictionary<string, string>(StringComparer.Ordinal);

        if (criteria.AppIds.Count > 0)
        {
            // ParseList splits this back on commas, trims and removes duplicates, so an AppIds
            // value of ["a", " b", "a"] returns as ["a", "b"].
            arguments[FilterAppIdsKey] = string.Join(",", criteria.AppIds);
        }

        if (criteria.PlatformKeys.Count > 0)
        {
            arguments[FilterPlatformKeysKey] = string.Join(",", criteria.PlatformKeys);
        }

        if (!string.IsNullOrWhiteSpace(criteria.TagsQuery))
        {
            arguments[FilterTagsKey] = criteria.TagsQuery.Trim();
        }

        if (criteria.StartDate.HasValue)
        {
            // This format is the same pattern TryParseDate demands with TryParseExact, so dates
            // survive the round trip regardless of the current culture.
            arguments[FilterStartDateKey] = criteria.StartDate.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        if (criteria.EndDate.HasValue)
        {
            arguments[FilterEndDateKey] = criteria.EndDate.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        if (criteria.MinDurationMinutes.HasValue)
        {
            // The invariant culture keeps '.' as the decimal separator, so 12.5 becomes "12.5" and
            // TryParseDouble reads it back with the same culture.
            arguments[FilterMinDurationMinutesKey] = criteria.MinDurationMinutes.Value.ToString(CultureInfo.InvariantCulture);
        }

        if (criteria.MaxDurationMinutes.HasValue)
        {
            arguments[FilterMaxDurationMinutesKey] = criteria.MaxDurationMinutes.Value.ToString(CultureInfo.InvariantCulture);
        }

        // None writes no key, which GetAction also reads as None. Any other value outside Apply
        // and Clear writes an empty string, and GetAction treats that as None too.
        if (action != DashboardFilterRouteAction.None)
        {
            arguments[FilterActionKey] = action switch
            {
                DashboardFilterRouteAction.Apply => "apply",
                DashboardFilterRouteAction.Clear => "clear",
                _ => string.Empty
            };
        }

        return arguments;
    }

    public static DashboardSessionFilterCriteria Parse(IReadOnlyDictionary<string, string>? arguments)
    {
        // Null or empty arguments return the shared None criteria. Otherwise every field is parsed
        // on its own, so a dictionary holding only the action key yields criteria with all fields
        // unset.
        if (arguments is null || arguments.Count == 0)
        {
            return DashboardSessionFilterCriteria.None;
        }

        return new DashboardSessionFilterCriteria
        {
            AppIds = ParseList(arguments, FilterAppIdsKey, StringComparer.Ordinal),
            PlatformKeys = ParseList(arguments, FilterPlatformKeysKey, StringComparer.OrdinalIgnoreCase),
            TagsQuery = GetValue(arguments, FilterTagsKey),
            StartDate = TryParseDate(arguments, FilterStartDateKey),
            EndDate = TryParseDate(arguments, FilterEndDateKey),
            MinDurationMinutes = TryParseDouble(arguments, FilterMinDurationMinutesKey),
            MaxDurationMinutes = TryParseDouble(arguments, FilterMaxDurationMinutesKey)
        };
    }

    public static DashboardFilterRouteAction GetAction(IReadOnlyDictionary<string, string>? arguments)
    {
        if (arguments is null || !arguments.TryGetValue(FilterActionKey, out var value) || string.IsNullOrWhiteSpace(value))
        {
            return DashboardFilterRouteAction.None;
        }

        // The value is trimmed and lowercased before matching, so " Apply " gives Apply, and any
        // unknown word gives None rather than throwing.
        return value.Trim().ToLowerInvariant() switch
        {
            "apply" => DashboardFilterRouteAction.Apply,
            "clear" => DashboardFilterRouteAction.Clear,
            _ => DashboardFilterRouteAction.None
        };
    }

    private static string GetValue(IReadOnlyDictionary<string, string> arguments, string key)
    {
        if (!arguments.TryGetValue(key, out var value) || string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        return value.Trim();
    }

    private static IReadOnlyList<string> ParseList(IReadOnlyDictionary<string, string> arguments, string key, StringComparer comparer)
    {
        if (!arguments.TryGetValue(key, out var value) || string.IsNullOrWhiteSpace(value))
        {
            return Array.Empty<string>();
        }

        // The split options trim each entry and drop empty ones, so ",a,,b," gives ["a", "b"].
        // Distinct keeps the first occurrence of each entry, in the input order.
        return value
            .Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Where(entry => !string.IsNullOrWhiteSpace(entry))
            .Distinct(comparer)
            .ToArray();
    }

    private static DateOnly? TryParseDate(IReadOnlyDictionary<string, string> arguments, string key)
    {
        if (!arguments.TryGetValue(key, out var value) || string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        // Only an exact four-digit year, two-digit month and two-digit day are accepted. Any other
        // shape gives null instead of an exception.
        return DateOnly.TryParseExact(value.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var result)
            ? result
            : null;
    }

    private static double? TryParseDouble(IReadOnlyDictionary<string, string> arguments, string key)
    {
        if (!arguments.TryGetValue(key, out var value) || string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        // NumberStyles.Float accepts a sign, a decimal point and an exponent but no thousands
        // separators, so "1e2" gives 100 and "1,000" gives null. No range check is applied, so
        // negative values pass through.
        return double.TryParse(value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var result)
            ? result
            : null;
    }
}
