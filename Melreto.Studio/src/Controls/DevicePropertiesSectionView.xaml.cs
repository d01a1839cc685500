/*
 * Shows property groups under a search box. Each of the five bindable properties calls ApplyState
 * when it changes, and ApplyState pushes all of them into the named controls. Typing stores the
 * text in SearchText and raises SearchTextChanged, and the host is expected to set filtered
 * Sections, a summary and the empty state back.
 */
using Melreto.Studio.Pages;

namespace Melreto.Studio.Controls;

/// <summary>
/// Groups of property rows under a search box; typing raises SearchTextChanged for the host to
/// filter the groups it passes back in.
/// </summary>
internal sealed partial class DevicePropertiesSectionView : ContentView
{
    /// <summary>
    /// Create wires each property to ApplyState; Sections defaults to an empty list, so the layout
    /// never gets a null source by default.
    /// </summary>
    public static readonly BindableProperty SectionsProperty = Create<IReadOnlyList<DevicePropertiesSectionItem>>(nameof(Sections), []);
    public static readonly BindableProperty ResultSummaryProperty = Create(nameof(ResultSummary), string.Empty);
    public static readonly BindableProperty EmptyStateTextProperty = Create(nameof(EmptyStateText), string.Empty);
    public static readonly BindableProperty HasNoVisibleSectionsProperty = Create(nameof(HasNoVisibleSections), false);
    public static readonly BindableProperty SearchTextProperty = Create(nameof(SearchText), string.Empty);

    public DevicePropertiesSectionView()
    {
        InitializeComponent();
    }

    public event EventHandler? SearchTextChanged;

    public IReadOnlyList<DevicePropertiesSectionItem> Sections { get => (IReadOnlyList<DevicePropertiesSectionItem>)GetValue(SectionsProperty); set => SetValue(SectionsProperty, value); }

    public string ResultSummary { get => (string)GetValue(ResultSummaryProperty); set => SetValue(ResultSummaryProperty, value); }

    public string EmptyStateText { get => (string)GetValue(EmptyStateTextProperty); set => SetValue(EmptyStateTextProperty, value); }

    public bool HasNoVisibleSections { get => (bool)GetValue(HasNoVisibleSectionsProperty); set => SetValue(HasNoVisibleSectionsProperty, value); }

    public string SearchText { get => (string)GetValue(SearchTextProperty); set => SetValue(SearchTextProperty, value); }

    private void SearchEntryOnTextChanged(object? sender, TextChangedEventArgs e)
    {
        // Skips the echo when ApplyState writes SearchText into the entry: host sets "abc", the
        // entry's TextChanged reports "abc", it equals SearchText, so no event is raised.
        if (!string.Equals(SearchText, e.NewTextValue, StringComparison.Ordinal))
        {
            // Setting SearchText here runs ApplyState, which finds the entry already holding that
            // text and leaves it alone.
            SearchText = e.NewTextValue ?? string.Empty;
            SearchTextChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Runs for a change to any of the five properties and rewrites every control each time.
    /// </summary>
    private void ApplyState()
    {
        BindableLayout.SetItemsSource(sectionsHost, Sections);
        resultSummaryLabel.Text = ResultSummary;
        emptyStateLabel.Text = EmptyStateText;
        emptyStateLabel.IsVisible = HasNoVisibleSections;
        // A null entry text counts as empty, and the entry is only written when it differs, which
        // avoids a TextChanged loop.
        if (!string.Equals(searchEntry.Text ?? string.Empty, SearchText, StringComparison.Ordinal))
        {
            searchEntry.Text = SearchText;
        }
    }

    private static BindableProperty Create<T>(string name, T defaultValue) =>
        BindableProperty.Create(name, typeof(T), typeof(DevicePropertiesSectionView), defaultValue, propertyChanged: (bindable, _, _) => ((DevicePropertiesSectionView)bindable).ApplyState());
}
