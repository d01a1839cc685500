/*
 * A tappable tab item that shows an icon and a title, changes its look when selected, and raises
 * SectionRequested with its Section when tapped. TitleText, IconGlyph and IsSelected share one
 * change callback that re-runs ApplyState, which rewrites every visual part, so the order in which
 * they are set makes no difference. A tap does not change IsSelected itself; the view only reports
 * the request.
 */
using Melreto.Studio.Pages.WorkspacePanels;

namespace Melreto.Studio.Controls;

internal sealed partial class DashboardSessionDetailTabItemView : ContentView
{
    /// <summary>
    /// This property has no change callback because nothing on screen depends on it. It is read
    /// only when the tab is tapped, and it defaults to Logs.
    /// </summary>
    public static readonly BindableProperty SectionProperty =
        BindableProperty.Create(
            nameof(Section),
            typeof(DashboardSessionDetailSection),
            typeof(DashboardSessionDetailTabItemView),
            defaultValue: DashboardSessionDetailSection.Logs);

    public static readonly BindableProperty TitleTextProperty =
        BindableProperty.Create(
            nameof(TitleText),
            typeof(string),
            typeof(DashboardSessionDetailTabItemView),
            defaultValue: string.Empty,
            propertyChanged: HandleStatePropertyChanged);

    public static readonly BindableProperty IconGlyphProperty =
        BindableProperty.Create(
            nameof(IconGlyph),
            typeof(string),
            typeof(DashboardSessionDetailTabItemView),
            defaultValue: string.Empty,
            propertyChanged: HandleStatePropertyChanged);

    public static readonly BindableProperty IsSelectedProperty =
        BindableProperty.Create(
            nameof(IsSelected),
            typeof(bool),
            typeof(DashboardSessionDetailTabItemView),
            defaultValue: false,
            propertyChanged: HandleStatePropertyChanged);

    public DashboardSessionDetailTabItemView()
    {
        // This must run before ApplyState, which writes to iconLabel, titleLabel and indicator.
        // The explicit ApplyState call draws the default values, because change callbacks do not
        // fire for defaults.
        InitializeComponent();
        ApplyState();
    }

    public event EventHandler<DashboardSessionDetailSectionRequestedEventArgs>? SectionRequested;

    public DashboardSessionDetailSection Section
    {
        get => (DashboardSessionDetailSection)GetValue(SectionProperty);
        set => SetValue(SectionProperty, value);
    }

    public string TitleText
    {
        get => (string)GetValue(TitleTextProperty);
        set => SetValue(TitleTextProperty, value);
    }

    public string IconGlyph
    {
        get => (string)GetValue(IconGlyphProperty);
        set => SetValue(IconGlyphProperty, value);
    }

    public bool IsSelected
    {
        get => (bool)GetValue(IsSelectedProperty);
        set => SetValue(IsSelectedProperty, value);
    }

    private static void HandleStatePropertyChanged(BindableObject bindable, object oldValue, object newValue)
    {
        ((DashboardSessionDetailTabItemView)bindable).ApplyState();
    }

    private void ApplyState()
    {
        iconLabel.Text = IconGlyph;
        titleLabel.Text = TitleText;

        titleLabel.FontFamily = "Outfit";
        titleLabel.FontAttributes = IsSelected
            ? FontAttributes.Bold
            : FontAttributes.None;

        indicator.IsVisible = IsSelected;

        // SetDynamicResource ties the color to a resource key, so the icon and title follow later
        // changes to Accent or TextMuted. A fixed color would not follow them.
        iconLabel.SetDynamicResource(
            Label.TextColorProperty,
            IsSelected ? "Accent" : "TextMuted");

        titleLabel.SetDynamicResource(
            Label.TextColorProperty,
            IsSelected ? "Accent" : "TextMuted");
    }

    private void HandleTabTapped(object? sender, TappedEventArgs args)
    {
        // With no subscribers, nothing happens.
        SectionRequested?.Invoke(
            this,
            new DashboardSessionDetailSectionRequestedEventArgs(Section));
    }
}
