/*
 * Renders a status card with a Wi-Fi name row, a version label and a two-segment light/dark theme
 * switch. All four bindable properties share one change callback that redraws the whole card from
 * the current values. Tapping a segment only raises ThemeToggleRequested; the view never changes
 * IsDarkThemeSelected itself, so a subscriber must update the bound value for the segments to
 * restyle.
 */
using Microsoft.Maui.Controls;
using System;

namespace Melreto.Studio.Controls;

internal sealed partial class WorkspaceStatusCardView : ContentView
{
    /// <summary>
    /// Each property routes changes to HandleStatePropertyChanged, so changing any one of them
    /// reapplies every visual, not just its own.
    /// </summary>
    public static readonly BindableProperty WifiNameProperty =
        BindableProperty.Create(
            nameof(WifiName),
            typeof(string),
            typeof(WorkspaceStatusCardView),
            string.Empty,
            BindingMode.OneWay,
            propertyChanged: HandleStatePropertyChanged);

    public static readonly BindableProperty HasWifiNameProperty =
        BindableProperty.Create(
            nameof(HasWifiName),
            typeof(bool),
            typeof(WorkspaceStatusCardView),
            false,
            BindingMode.OneWay,
            propertyChanged: HandleStatePropertyChanged);

    public static readonly BindableProperty StudioVersionDisplayProperty =
        BindableProperty.Create(
            nameof(StudioVersionDisplay),
            typeof(string),
            typeof(WorkspaceStatusCardView),
            string.Empty,
            BindingMode.OneWay,
            propertyChanged: HandleStatePropertyChanged);

    public static readonly BindableProperty IsDarkThemeSelectedProperty =
        BindableProperty.Create(
            nameof(IsDarkThemeSelected),
            typeof(bool),
            typeof(WorkspaceStatusCardView),
            false,
            BindingMode.OneWay,
            propertyChanged: HandleStatePropertyChanged);

    public WorkspaceStatusCardView()
    {
        // ApplyState uses the named elements that InitializeComponent creates, so it must run
        // after it; this call also shows the default values.
        InitializeComponent();
        ApplyState();
    }

    public event EventHandler? ThemeToggleRequested;

    public string WifiName
    {
        get => (string)GetValue(WifiNameProperty);
        set => SetValue(WifiNameProperty, value);
    }

    public bool HasWifiName
    {
        get => (bool)GetValue(HasWifiNameProperty);
        set => SetValue(HasWifiNameProperty, value);
    }

    public string StudioVersionDisplay
    {
        get => (string)GetValue(StudioVersionDisplayProperty);
        set => SetValue(StudioVersionDisplayProperty, value);
    }

    public bool IsDarkThemeSelected
    {
        get => (bool)GetValue(IsDarkThemeSelectedProperty);
        set => SetValue(IsDarkThemeSelectedProperty, value);
    }

    private static void HandleStatePropertyChanged(BindableObject bindable, object? oldValue, object? newValue)
        => ((WorkspaceStatusCardView)bindable).ApplyState();

    private void ApplyState()
    {
        // The coalesce covers a binding that pushes null into the string property.
        wifiNameLabel.Text = WifiName ?? string.Empty;
        wifiNameRow.IsVisible = HasWifiName;

        studioVersionLabel.Text = StudioVersionDisplay ?? string.Empty;

        // The two segments get opposite flags, so exactly one is styled as selected at any time.
        ApplyThemeSegment(lightThemeSegment, !IsDarkThemeSelected, lightThemeIconLabel, lightThemeTextLabel);
        ApplyThemeSegment(darkThemeSegment, IsDarkThemeSelected, darkThemeIconLabel, darkThemeTextLabel);

        // The selected segment describes the current state, while the other describes the action a
        // tap would take.
        SemanticProperties.SetDescription(lightThemeSegment, IsDarkThemeSelected ? "Switch to the light Studio theme." : "Light Studio theme is selected.");
        SemanticProperties.SetDescription(darkThemeSegment, IsDarkThemeSelected ? "Dark Studio theme is selected." : "Switch to the dark Studio theme.");
    }

    private static void ApplyThemeSegment(Border segment, bool isSelected, params Label[] labels)
    {
        // Dynamic resources keep colors linked to the resource keys, so replacing the resource
        // values restyles the segment without another ApplyState.
        segment.SetDynamicResource(
            VisualElement.BackgroundColorProperty,
            isSelected ? "SidebarToggleSelectedBackground" : "Transparent");

        // Index 0 is treated as the icon label: it uses the icon font and is never bold. Later
        // labels use the text font and are bold only when selected, so a selected dark segment
        // gives icon None and text Bold.
        for (var index = 0; index < labels.Length; index++)
        {
            var label = labels[index];
            label.SetDynamicResource(
                Label.TextColorProperty,
                isSelected ? "SidebarToggleSelectedForeground" : "SidebarToggleForeground");
            label.FontFamily = index == 0 ? "PhosphorLight" : "Outfit";
            label.FontAttributes = index == 0
                ? FontAttributes.None
                : isSelected ? FontAttributes.Bold : FontAttributes.None;
        }
    }

    private void LightThemeSegmentOnTapped(object? sender, TappedEventArgs e)
    {
        // A tap on the segment that is already selected raises nothing.
        if (IsDarkThemeSelected)
        {
            ThemeToggleRequested?.Invoke(this, EventArgs.Empty);
        }
    }

    private void DarkThemeSegmentOnTapped(object? sender, TappedEventArgs e)
    {
        if (!IsDarkThemeSelected)
        {
            ThemeToggleRequested?.Invoke(this, EventArgs.Empty);
        }
    }
}
