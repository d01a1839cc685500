/*
 * Backs a session properties sheet. The outer model holds a dashboard and a session and builds
 * three child sheet models from that session. The custom properties model turns the session's
 * custom properties JSON into grouped display sections that can be searched. It subscribes to the
 * session's PropertyChanged in its constructor and rebuilds on change, then reapplies the current
 * search so the filter survives new data. Disposing the outer model unhooks that subscription.
 */
using Melreto.Studio.Mvvm;
using Melreto.Studio.ViewModels;
using Microsoft.Maui.ApplicationModel;
using System.ComponentModel;
using System.Text.Json.Nodes;

namespace Melreto.Studio.Pages;

internal sealed class SessionPropertiesSheetViewModel : BaseViewModel, IDisposable
{
    private string autosaveStatusText = "Name, tags, and notes save automatically.";

    public SessionPropertiesSheetViewModel(DashboardViewModel dashboard, SessionViewModel session)
    {
        Dashboard = dashboard ?? throw new ArgumentNullException(nameof(dashboard));
        Session = session ?? throw new ArgumentNullException(nameof(session));
        // The status text is copied from the session once, at construction.
        AutosaveStatusText = Session.MetadataEditStatusText;
        DeviceProperties = new DevicePropertiesSheetViewModel(Session);
        CustomProperties = new CustomPropertiesSheetViewModel(Session);
        ArchiveBreakdown = new SessionArchiveBreakdownSheetViewModel(Session);
    }

    public DashboardViewModel Dashboard { get; }

    public SessionViewModel Session { get; }

    public DevicePropertiesSheetViewModel DeviceProperties { get; }

    public CustomPropertiesSheetViewModel CustomProperties { get; }

    public SessionArchiveBreakdownSheetViewModel ArchiveBreakdown { get; }

    public string AutosaveStatusText
    {
        get => autosaveStatusText;
        set
        {
            if (string.Equals(autosaveStatusText, value, StringComparison.Ordinal))
            {
                return;
            }

            autosaveStatusText = value;
            OnPropertyChanged(nameof(AutosaveStatusText));
        }
    }

    /// <summary>
    /// Removes the custom properties sheet's handler from the session's PropertyChanged event.
    /// Until this runs, the session's event holds a reference to that child model, so callers
    /// should dispose when the sheet closes.
    /// </summary>
    public void Dispose() => CustomProperties.Dispose();
}

internal sealed class CustomPropertiesSheetViewModel : BaseViewModel, IDisposable
{
    private readonly SessionViewModel session;
    private bool isDisposed;
    private IReadOnlyList<DevicePropertiesSectionItem> allSections = [];
    private IReadOnlyList<DevicePropertiesSectionItem> sections = [];
    private string searchText = string.Empty;
    private string emptyStateText = "No custom properties match your search.";

    public CustomPropertiesSheetViewModel(SessionViewModel session)
    {
        this.session = session ?? throw new ArgumentNullException(nameof(session));
        this.session.PropertyChanged += SessionOnPropertyChanged;
        RebuildSections();
    }

    public IReadOnlyList<DevicePropertiesSectionItem> Sections
    {
        get => sections;
        private set
        {
            // Comparison is by reference, so any new list instance raises notifications even if
            // its contents are equal. HasNoVisibleSections and ResultSummary are raised with it
            // because both read Sections.
            if (ReferenceEquals(sections, value))
            {
                return;
            }

            sections = value;
            OnPropertyChanged(nameof(HasNoVisibleSections));
            OnPropertyChanged(nameof(ResultSummary));
            OnPropertyChanged(nameof(Sections));
        }
    }

    public string SearchText
    {
        get => searchText;
        private set
        {
            if (string.Equals(searchText, value, StringComparison.Ordinal))
            {
                return;
            }

            searchText = value;
            OnPropertyChanged(nameof(HasSearchText));
            OnPropertyChanged(nameof(ResultSummary));
            OnPropertyChanged(nameof(SearchText));
        }
    }

    public string EmptyStateText
    {
        get => emptyStateText;
        private set
        {
            if (string.Equals(emptyStateText, value, StringComparison.Ordinal))
            {
                return;
            }

            emptyStateText = value;
            OnPropertyChanged(nameof(EmptyStateText));
        }
    }

    public bool HasAnySections => allSections.Count > 0;

    public bool HasNoVisibleSections => Sections.Count == 0;

    public bool HasSearchText => !string.IsNullOrWhiteSpace(SearchText);

    public string ResultSummary => BuildResultSummary();

    public void ApplySearch(string? searchText)
    {
        // A null query becomes empty and surrounding whitespace is trimmed, so "  " acts as no
        // search.
        var normalizedSearchText = searchText?.Trim() ?? string.Empty;
        SearchText = normalizedSearchText;
        // Filtering always starts from allSections rather than the current Sections, so widening a
        // query brings back hidden groups.
        Sections = DevicePropertiesSheetViewModel.FilterSections(allSections, normalizedSearchText);
        // The empty-state text separates "nothing captured" from "nothing matched". With zero
        // groups, any query shows the first message.
        EmptyStateText = allSections.Count == 0
            ? "No custom properties have been captured for this session."
            : "No custom properties match your search.";
    }

    public void Dispose()
    {
        if (isDisposed)
        {
            return;
        }

        session.PropertyChanged -= SessionOnPropertyChanged;
        isDisposed = true;
    }

    private void SessionOnPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // An empty or null property name means every property may have changed, so that also
        // forces a rebuild.
        if (string.IsNullOrEmpty(e.PropertyName) ||
            string.Equals(e.PropertyName, nameof(SessionViewModel.CustomProperties), StringComparison.Ordinal))
        {
            RebuildSections();
        }
    }

    private void RebuildSections()
    {
        allSections = BuildSections(session.CustomProperties);
        // Reapplying the stored SearchText keeps the user's filter after the data changes.
        // HasAnySections has no setter, so it is raised here by hand.
        ApplySearch(SearchText);
        OnPropertyChanged(nameof(HasAnySections));
    }

    private string BuildResultSummary()
    {
        if (allSections.Count == 0)
        {
            return "No custom properties available.";
        }

        // Group count uses the visible Sections only when searching. Entry count always sums the
        // rows of the visible Sections.
        var groupCount = Sections.Count;
        var entryCount = Sections.Sum(section => section.Rows.Count);
        if (!HasSearchText)
        {
            return $"{allSections.Count} group{(allSections.Count == 1 ? string.Empty : "s")} | {entryCount} propert{(entryCount == 1 ? "y" : "ies")}";
        }

        // Example: a search leaving 2 groups holding 1 row in total gives "2 matching groups | 1
        // visible property".
        return $"{groupCount} matching group{(groupCount == 1 ? string.Empty : "s")} | {entryCount} visible propert{(entryCount == 1 ? "y" : "ies")}";
    }

    private static IReadOnlyList<DevicePropertiesSectionItem> BuildSections(JsonObject? customProperties)
    {
        // Each top-level key is a group name whose value must be a JSON object. Other values and
        // blank keys are skipped.
        if (customProperties is null || customProperties.Count == 0)
        {
            return [];
        }

        List<DevicePropertiesSectionItem> sections = [];

        foreach (var property in customProperties)
        {
            var key = property.Key.Trim();
            if (string.IsNullOrWhiteSpace(key) ||
                property.Value is not JsonObject namespaceProperties)
            {
                continue;
            }

            // Only leaf values become rows. Nested objects and arrays are dropped, and keys are
            // trimmed for display.
            var rows = namespaceProperties
                .Where(item => !string.IsNullOrWhiteSpace(item.Key) && item.Value is not JsonObject && item.Value is not JsonArray)
                .Select(item => DevicePropertiesSheetViewModel.CreateDisplayRow(
                    item.Key.Trim(),
                    FormatCustomPropertyValue(item.Value),
                    string.Empty))
                .ToArray();

            // Groups with no displayable rows are left out, so they add to neither HasAnySections
            // nor the counts.
            if (rows.Length == 0)
            {
                continue;
            }

            sections.Add(DevicePropertiesSheetViewModel.CreateDisplaySection(
                key,
                $"{rows.Length} custom propert{(rows.Length == 1 ? "y" : "ies")}",
                rows,
                string.Empty));
        }

        return sections;
    }

    private static string FormatCustomPropertyValue(JsonNode? value)
    {
        // A JSON null in the source reaches here as a null node and is shown as the text null.
        if (value is null)
        {
            return "null";
        }

        // String values are shown without JSON quotes, so "abc" displays as abc. Numbers and
        // booleans fall through to ToJsonString, so 42 becomes "42" and true becomes "true".
        if (value is JsonValue jsonValue && jsonValue.TryGetValue<string>(out var stringValue))
        {
            return stringValue;
        }

        return value.ToJsonString();
    }
}
