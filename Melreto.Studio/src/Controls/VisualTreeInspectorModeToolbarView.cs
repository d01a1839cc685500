/*
 * Keeps two mode buttons, a status label and a busy indicator in step with three bindable
 * properties, and turns button clicks into events. Any change to any of the three properties
 * reruns ApplyState, which restyles both buttons and refreshes the label and indicator. Clicks
 * never change IsRegionSelectionEnabled themselves, so the highlighted button moves only when that
 * property is set.
 */
using Microsoft.Maui.Controls.Shapes;

namespace Melreto.Studio.Controls;

/// <summary>
/// A focused toolbar that switches between element and region annotation inspection modes.
/// </summary>
internal sealed partial class VisualTreeInspectorModeToolbarView
{
    public static readonly BindableProperty IsRegionSelectionEnabledProperty =
        BindableProperty.Create(
            nameof(IsRegionSelectionEnabled),
            typeof(bool),
            typeof(VisualTreeInspectorModeToolbarView),
            false,
            propertyChanged: HandleStatePropertyChanged);

    public static readonly BindableProperty StatusProperty =
        BindableProperty.Create(
            nameof(Status),
            typeof(string),
            typeof(VisualTreeInspectorModeToolbarView),
            string.Empty,
            propertyChanged: HandleStatePropertyChanged);

    public static readonly BindableProperty IsBusyProperty =
        BindableProperty.Create(
            nameof(IsBusy),
            typeof(bool),
            typeof(VisualTreeInspectorModeToolbarView),
            false,
            propertyChanged: HandleStatePropertyChanged);

    public VisualTreeInspectorModeToolbarView()
    {
        InitializeComponent();
        // Must follow InitializeComponent because it touches the named child controls; property
        // defaults do not fire propertyChanged, so without this call the initial styling would not
        // be applied.
        ApplyState();
    }

    public event EventHandler? ElementModeRequested;
    public event EventHandler? RegionModeRequested;

    public bool IsRegionSelectionEnabled
    {
        get => (bool)GetValue(IsRegionSelectionEnabledProperty);
        set => SetValue(IsRegionSelectionEnabledProperty, value);
    }

    public string Status
    {
        get => (string)GetValue(StatusProperty);
        set => SetValue(StatusProperty, value);
    }

    public bool IsBusy
    {
        get => (bool)GetValue(IsBusyProperty);
        set => SetValue(IsBusyProperty, value);
    }

    /// <summary>
    /// Shared by all three properties, so changing any one of them reapplies the whole visual
    /// state.
    /// </summary>
    private static void HandleStatePropertyChanged(BindableObject bindable, object? oldValue, object? newValue)
    {
        ((VisualTreeInspectorModeToolbarView)bindable).ApplyState();
    }

    private void ApplyState()
    {
        // Exactly one button is highlighted: the element button when the flag is false, the region
        // button when it is true.
        ApplyModeButtonState(elementModeButton, isSelected: !IsRegionSelectionEnabled);
        ApplyModeButtonState(regionModeButton, isSelected: IsRegionSelectionEnabled);
        // A null Status is shown as an empty label.
        statusLabel.Text = Status ?? string.Empty;
        busyIndicator.IsRunning = IsBusy;
        busyIndicator.IsVisible = IsBusy;
    }

    private static void ApplyModeButtonState(TextButtonView button, bool isSelected)
    {
        button.TextFontFamily = "Outfit";
        button.TextFontAttributes = isSelected ? FontAttributes.Bold : FontAttributes.None;
        // Dynamic resources let the colors follow runtime changes to the named theme resources.
        button.SetDynamicResource(
            VisualElement.BackgroundColorProperty,
            isSelected ? "SelectionBackground" : "ActionBackground");
        button.SetDynamicResource(
            Border.StrokeProperty,
            isSelected ? "SelectionBorder" : "ActionBorder");
        button.SetDynamicResource(TextButtonView.TextColorProperty, "TextEnabled");
    }

    private void HandleElementModeButtonClicked(object sender, EventArgs e)
    {
        // Only a request; the selected mode stays unchanged until IsRegionSelectionEnabled is set.
        ElementModeRequested?.Invoke(this, EventArgs.Empty);
    }

    private void HandleRegionModeButtonClicked(object sender, EventArgs e)
    {
        RegionModeRequested?.Invoke(this, EventArgs.Empty);
    }
}
