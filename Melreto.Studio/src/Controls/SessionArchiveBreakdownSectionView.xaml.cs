using Melreto.Studio.ViewModels;

namespace Melreto.Studio.Controls;

/// <summary>
/// A session folder's size by storage group: the pie, its legend, the total and a summary line.
/// </summary>
internal sealed partial class SessionArchiveBreakdownSectionView : ContentView
{
    /// <summary>
    /// Every property uses the shared Create helper, so a change to any one of them reapplies all
    /// four.
    /// </summary>
    public static readonly BindableProperty ItemsProperty = Create<IReadOnlyList<SessionArchiveBreakdownItemViewModel>>(nameof(Items), []);
    public static readonly BindableProperty TotalDisplayProperty = Create(nameof(TotalDisplay), string.Empty);
    public static readonly BindableProperty SummaryProperty = Create(nameof(Summary), string.Empty);
    public static readonly BindableProperty ShowTitleProperty = Create(nameof(ShowTitle), true);

    public SessionArchiveBreakdownSectionView()
    {
        InitializeComponent();
    }

    public IReadOnlyList<SessionArchiveBreakdownItemViewModel> Items { get => (IReadOnlyList<SessionArchiveBreakdownItemViewModel>)GetValue(ItemsProperty); set => SetValue(ItemsProperty, value); }

    public string TotalDisplay { get => (string)GetValue(TotalDisplayProperty); set => SetValue(TotalDisplayProperty, value); }

    public string Summary { get => (string)GetValue(SummaryProperty); set => SetValue(SummaryProperty, value); }

    public bool ShowTitle { get => (bool)GetValue(ShowTitleProperty); set => SetValue(ShowTitleProperty, value); }

    /// <summary>
    /// Nothing calls this from the constructor, so the named elements keep their XAML values until
    /// a property first changes.
    /// </summary>
    private void ApplyState()
    {
        titleLabel.IsVisible = ShowTitle;
        totalLabel.Text = TotalDisplay;
        summaryLabel.Text = Summary;
        // The chart gets an empty list in place of null. The legend is given Items as it is.
        breakdownChart.Items = Items ?? [];
        BindableLayout.SetItemsSource(itemsHost, Items);
    }

    private static BindableProperty Create<T>(string name, T defaultValue) =>
        BindableProperty.Create(name, typeof(T), typeof(SessionArchiveBreakdownSectionView), defaultValue, propertyChanged: (bindable, _, _) => ((SessionArchiveBreakdownSectionView)bindable).ApplyState());
}
