using System;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Melreto.Studio.Pages.WorkspacePanels;

namespace Melreto.Studio.Controls;

/// <summary>
/// Shared session detail tab strip reused by dashboard and executed-session workspaces so the workspace can keep switching panels inside the content column.
/// </summary>
internal sealed partial class DashboardSessionDetailTabStripView : ContentView
{
    /// <summary>
    /// Both properties share one change handler that reapplies the whole strip state.
    /// </summary>
    public static readonly BindableProperty SelectedSectionProperty = BindableProperty.Create(
        nameof(SelectedSection),
        typeof(DashboardSessionDetailSection),
        typeof(DashboardSessionDetailTabStripView),
        DashboardSessionDetailSection.Logs,
        propertyChanged: HandleStatePropertyChanged);

    public static readonly BindableProperty IsAnalysisAllowedProperty = BindableProperty.Create(
        nameof(IsAnalysisAllowed),
        typeof(bool),
        typeof(DashboardSessionDetailTabStripView),
        true,
        propertyChanged: HandleStatePropertyChanged);

    public DashboardSessionDetailTabStripView()
    {
        InitializeComponent();
        // Applied once after InitializeComponent so the default Logs selection and analysis
        // visibility show before any property changes; the named views are null before that call.
        ApplyState();
    }

    /// <summary>
    /// Raised when the user taps one of the right-side workspace panel tabs.
    /// </summary>
    public event EventHandler<DashboardSessionDetailSectionRequestedEventArgs>? SectionRequested;

    /// <summary>
    /// Selects the currently visible workspace panel.
    /// </summary>
    public DashboardSessionDetailSection SelectedSection
    {
        get => (DashboardSessionDetailSection)GetValue(SelectedSectionProperty);
        set => SetValue(SelectedSectionProperty, value);
    }

    /// <summary>
    /// Gets or sets whether the analysis tab and column should be visible.
    /// </summary>
    public bool IsAnalysisAllowed
    {
        get => (bool)GetValue(IsAnalysisAllowedProperty);
        set => SetValue(IsAnalysisAllowedProperty, value);
    }

    private static void HandleStatePropertyChanged(BindableObject bindable, object oldValue, object newValue)
    {
        ((DashboardSessionDetailTabStripView)bindable).ApplyState();
    }

    private void ApplyState()
    {
        // A zero-width column is required as well as hiding the tab, because a star column still
        // takes an equal share, leaving a blank sixth of the strip.
        analysisColumn.Width = IsAnalysisAllowed
            ? new GridLength(1, GridUnitType.Star)
            : new GridLength(0);
        analysisTabView.IsVisible = IsAnalysisAllowed;

        // Each tab's highlight is recomputed on every change, so exactly one tab matching
        // SelectedSection is marked, even if it is the hidden Analysis tab.
        ApplyTabState(DashboardSessionDetailSection.Logs, logsTabView);
        ApplyTabState(DashboardSessionDetailSection.Analysis, analysisTabView);
        ApplyTabState(DashboardSessionDetailSection.Annotations, annotationsTabView);
        ApplyTabState(DashboardSessionDetailSection.VisualTrees, visualTreesTabView);
        ApplyTabState(DashboardSessionDetailSection.Artifacts, artifactsTabView);
        ApplyTabState(DashboardSessionDetailSection.Attachments, attachmentsTabView);
    }

    private void ApplyTabState(DashboardSessionDetailSection section, DashboardSessionDetailTabItemView tabView)
    {
        tabView.IsSelected = SelectedSection == section;
    }

    private void HandleTabSectionRequested(object? sender, DashboardSessionDetailSectionRequestedEventArgs e)
    {
        // Re-raised with this strip as sender and the original arguments; SelectedSection is not
        // changed here, so the workspace must set it back to move the highlight.
        SectionRequested?.Invoke(this, e);
    }
}
