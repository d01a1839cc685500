/*
 * Turns a session's device profile into display sections once, at construction, and keeps that
 * full list; each search filters it into the visible Sections, whose setter raises the summary and
 * empty-state notifications. The profile comes from the stored JSON text when there is any,
 * otherwise from serialising the profile object. Top-level scalars are gathered into a leading
 * General section, and each top-level object becomes a section whose nested objects are flattened
 * into labelled rows.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Melreto.Studio.Mvvm;
using Melreto.Studio.ViewModels;

namespace Melreto.Studio.Pages;

/// <summary>
/// The device profile a session received, as searchable sections: one per top-level group of the
/// profile (app, device, runtime...), with nested values flattened into "a › b" rows.
/// </summary>
internal sealed class DevicePropertiesSheetViewModel : BaseViewModel
{
    /// <summary>
    /// Never changes after construction; every search starts from it, so clearing the search
    /// restores all sections.
    /// </summary>
    private readonly IReadOnlyList<DevicePropertiesSectionItem> allSections;
    private IReadOnlyList<DevicePropertiesSectionItem> sections = [];
    private string searchText = string.Empty;

    public DevicePropertiesSheetViewModel(SessionViewModel session)
    {
        Session = session ?? throw new ArgumentNullException(nameof(session));
        allSections = BuildSections(session);
        // Runs with no text so that Sections starts as the full list and its change notifications
        // are raised once.
        ApplySearch(null);
    }

    public SessionViewModel Session { get; }

    public IReadOnlyList<DevicePropertiesSectionItem> Sections
    {
        get => sections;
        private set
        {
            sections = value;
            OnPropertyChanged(nameof(HasNoVisibleSections));
            OnPropertyChanged(nameof(ResultSummary));
            OnPropertyChanged(nameof(Sections));
        }
    }

    public string SearchText
    {
        get => searchText;
        private set => SetProperty(ref searchText, value);
    }

    public bool HasNoVisibleSections => Sections.Count == 0;

    public string EmptyStateText => allSections.Count == 0
        ? "No device properties were captured for this session."
        : "No device properties match your search.";

    public string ResultSummary
    {
        get
        {
            // Counts rows across the visible sections: sections with 3 and 1 rows give "2 sections
            // | 4 properties", or "2 matching sections | 4 visible properties" while a search is
            // active.
            var rowCount = Sections.Sum(section => section.Rows.Count);
            return string.IsNullOrWhiteSpace(SearchText)
                ? $"{Sections.Count} section{(Sections.Count == 1 ? string.Empty : "s")} | {rowCount} propert{(rowCount == 1 ? "y" : "ies")}"
                : $"{Sections.Count} matching section{(Sections.Count == 1 ? string.Empty : "s")} | {rowCount} visible propert{(rowCount == 1 ? "y" : "ies")}";
        }
    }

    public void ApplySearch(string? searchText)
    {
        SearchText = searchText?.Trim() ?? string.Empty;
        Sections = FilterSections(allSections, SearchText);
    }

    /// <summary>
    /// A section whose title matches keeps all its rows; otherwise only rows whose label or value
    /// contains the text stay, and sections left empty are dropped. Matching ignores case.
    /// </summary>
    public static IReadOnlyList<DevicePropertiesSectionItem> FilterSections(
        IReadOnlyList<DevicePropertiesSectionItem> sections,
        string? searchText)
    {
        if (string.IsNullOrWhiteSpace(searchText))
        {
            return sections;
        }

        var term = searchText.Trim();
        // Filtered sections are new copies made with with, so the full list is left as it was;
        // searching "mem" keeps a "Memory" section whole but keeps only rows such as "Total
        // memory" in a "Device" section.
        return sections
            .Select(section => Contains(section.Title, term)
                ? section
                : section with { Rows = section.Rows.Where(row => Contains(row.Label, term) || Contains(row.Value, term)).ToArray() })
            .Where(section => section.Rows.Count > 0)
            .ToArray();
    }

    /// <summary>
    /// A blank value is shown as "Not captured", so no row appears empty.
    /// </summary>
    public static DevicePropertiesRowItem CreateDisplayRow(string label, string value, string detail)
        => new(label, string.IsNullOrWhiteSpace(value) ? "Not captured" : value, detail);

    public static DevicePropertiesSectionItem CreateDisplaySection(
        string title,
        string subtitle,
        IReadOnlyList<DevicePropertiesRowItem> rows,
        string detail)
        => new(title, subtitle, rows, detail);

    private static IReadOnlyList<DevicePropertiesSectionItem> BuildSections(SessionViewModel session)
    {
        JsonObject? profile;
        try
        {
            // Stored JSON text wins over the profile object; text that parses to something other
            // than an object, such as an array, gives null and so no sections.
            profile = !string.IsNullOrWhiteSpace(session.DeviceProfileJson)
                ? JsonNode.Parse(session.DeviceProfileJson) as JsonObject
                : JsonSerializer.SerializeToNode(session.DeviceProfile) as JsonObject;
        }
        catch (JsonException)
        {
            // Unparseable text is shown as a single raw row instead of failing the sheet.
            return [CreateDisplaySection("Raw profile", "Not valid JSON", [CreateDisplayRow("Payload", session.DeviceProfileJson ?? string.Empty, string.Empty)], string.Empty)];
        }

        if (profile is null)
        {
            return [];
        }

        var general = new List<DevicePropertiesRowItem>();
        var result = new List<DevicePropertiesSectionItem>();
        foreach (var (key, value) in profile)
        {
            if (value is JsonObject group)
            {
                var rows = new List<DevicePropertiesRowItem>();
                AddRows(rows, string.Empty, group);
                // A group that is empty or holds only nulls adds no section.
                if (rows.Count > 0)
                {
                    result.Add(CreateDisplaySection(Humanize(key), $"{rows.Count} propert{(rows.Count == 1 ? "y" : "ies")}", rows, string.Empty));
                }
            }
            else if (value is not null)
            {
                general.Add(CreateDisplayRow(Humanize(key), FormatValue(value), string.Empty));
            }
        }

        if (general.Count > 0)
        {
            // General goes first although its rows were collected alongside the other sections.
            result.Insert(0, CreateDisplaySection("General", $"{general.Count} propert{(general.Count == 1 ? "y" : "ies")}", general, string.Empty));
        }

        return result;
    }

    private static void AddRows(List<DevicePropertiesRowItem> rows, string prefix, JsonObject group)
    {
        foreach (var (key, value) in group)
        {
            // Labels build up along the path, so {"battery":{"health":{"level":80}}} inside a
            // group gives the row "Battery › Health › Level" with the value 80.
            var label = prefix.Length == 0 ? Humanize(key) : $"{prefix} › {Humanize(key)}";
            if (value is JsonObject nested)
            {
                AddRows(rows, label, nested);
            }
            else if (value is not null)
            {
                rows.Add(CreateDisplayRow(label, FormatValue(value), string.Empty));
            }
        }
    }

    /// <summary>
    /// Strings without quotes, arrays of scalars as a comma list, anything else as JSON.
    /// </summary>
    private static string FormatValue(JsonNode value) => value switch
    {
        JsonValue scalar when scalar.TryGetValue<string>(out var text) => text,
        JsonArray array when array.All(item => item is JsonValue) => string.Join(", ", array.Select(item => item is JsonValue v && v.TryGetValue<string>(out var s) ? s : item?.ToJsonString())),
        _ => value.ToJsonString()
    };

    /// <summary>
    /// "osVersion" or "os_version" becomes "Os version".
    /// </summary>
    private static string Humanize(string key)
    {
        // The look-around inserts a space before a capital that follows a lowercase letter or
        // digit, so "cpuCount" becomes "cpu Count", which is lowercased and then capitalised as
        // "Cpu count"; a run of capitals such as "OSVersion" becomes "Osversion".
        var words = System.Text.RegularExpressions.Regex.Replace(key.Replace('_', ' '), "(?<=[a-z0-9])(?=[A-Z])", " ").Trim().ToLowerInvariant();
        // A key made only of underscores trims to nothing, so the raw key is returned unchanged.
        return words.Length == 0 ? key : char.ToUpper(words[0], CultureInfo.InvariantCulture) + words[1..];
    }

    private static bool Contains(string? value, string term)
        => value?.Contains(term, StringComparison.OrdinalIgnoreCase) == true;
}

/// <summary>
/// A titled group of property rows in the device and custom property sheets.
/// </summary>
internal sealed record DevicePropertiesSectionItem(
    string Title,
    string Subtitle,
    IReadOnlyList<DevicePropertiesRowItem> Rows,
    string Detail);

internal sealed record DevicePropertiesRowItem(string Label, string Value, string Detail);
