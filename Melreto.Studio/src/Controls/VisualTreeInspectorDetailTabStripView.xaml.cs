/*
 * Shows a two-tab strip that highlights the selected detail section and reports taps as section
 * requests without changing the selection itself. Any change to SelectedSection, including through
 * its two-way binding, restyles both tab borders. Taps only raise SectionRequested, so the owner
 * must set SelectedSection for the highlight to move.
 */
using Melreto.Studio.Pages.WorkspacePanels;

namespace Melreto.Studio.Controls;

/// <summary>
/// Renders the compact annotation/properties toggle above the right sidebar detail pane.
/// </summary>
internal sealed partial class VisualTreeInspectorDetailTabStripView : ContentView
{
    /// <summary>
    /// Identifies the <see cref="SelectedSection"/> bindable property.
    /// </summary>
    public static readonly BindableProperty SelectedSectionProperty =
        BindableProperty.Create(
            nameof(SelectedSection),
            typeof(LiveVisualTreeDetailSection),
            typeof(VisualTreeInspectorDetailTabStripView),
            defaultValue: LiveVisualTreeDetailSection.Annotation,
            defaultBindingMode: BindingMode.TwoWay,
            propertyChanged: HandleStatePropertyChanged);

    /// <summary>
    /// Initializes a new detail-tab strip instance.
    /// </summary>
    public VisualTreeInspectorDetailTabStripView()
    {
        InitializeComponent();
        // This runs once after InitializeComponent because the default value never fires
        // propertyChanged, and the borders only exist once InitializeComponent has run.
        ApplyState();
    }

    /// <summary>
    /// Raised when the user requests a different detail-pane section.
    /// </summary>
    public event EventHandler<VisualTreeInspectorDetailSectionRequestedEventArgs>? SectionRequested;

    /// <summary>
    /// Gets or sets the selected right-sidebar detail section.
    /// </summary>
    public LiveVisualTreeDetailSection SelectedSection
    {
        get => (LiveVisualTreeDetailSection)GetValue(SelectedSectionProperty);
        set => SetValue(SelectedSectionProperty, value);
    }

    private static void HandleStatePropertyChanged(BindableObject bindable, object? oldValue, object? newValue)
    {
        ((VisualTreeInspectorDetailTabStripView)bindable).ApplyState();
    }

    private void ApplyState()
    {
        // Each tab is compared on its own, so a section value other than these two leaves both
        // tabs unselected.
        ApplyTabState(annotationTabBorder, SelectedSection == LiveVisualTreeDetailSection.Annotation);
        ApplyTabState(propertiesTabBorder, SelectedSection == LiveVisualTreeDetailSection.Properties);
    }

    private static void ApplyTabState(Border border, bool isSelected)
    {
        // SetDynamicResource ties the border to resource keys rather than fixed colors, so
        // swapping the resource dictionary later recolors it without calling ApplyState again.
        border.SetDynamicResource(
            BackgroundColorProperty,
            isSelected ? "SelectionBackground" : "PanelBackground");
        border.SetDynamicResource(
            Border.StrokeProperty,
            isSelected ? "SelectionBorder" : "PanelBorder");
    }

    private void RequestSection(LiveVisualTreeDetailSection section)
    {
        // Tapping the tab that is already selected still raises the event. With no subscribers,
        // the tap does nothing.
        SectionRequested?.Invoke(
            this,
            new VisualTreeInspectorDetailSectionRequestedEventArgs(section));
    }

    private void HandleAnnotationTabTapped(object? sender, TappedEventArgs e)
    {
        RequestSection(LiveVisualTreeDetailSection.Annotation);
    }

    private void HandlePropertiesTabTapped(object? sender, TappedEventArgs e)
    {
        RequestSection(LiveVisualTreeDetailSection.Properties);
    }
}
