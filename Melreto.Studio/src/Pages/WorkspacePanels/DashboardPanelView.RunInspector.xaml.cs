/*
 * Connects the run inspector's bindable properties to the visual tree tool's view model, reached
 * through the path Tools.VisualTree on whatever BindingContext the inspector has. Each property
 * gets one binding, and every path comes from VisualTreePath. Most bindings only carry view model
 * state into the inspector. Four bindings also write the inspector's edits back: status, busy
 * flag, search text and selected property.
 */
using Microsoft.Maui.Controls;

namespace Melreto.Studio.Pages.WorkspacePanels;

internal sealed partial class DashboardPanelView : PanelViewBase
{
    /// <summary>
    /// Each SetBinding here has no explicit source, so it resolves against RunInspectorView's
    /// BindingContext. If the view model behind the Tools path changes, the binding re-resolves
    /// without calling this method again.
    /// </summary>
    private void BindRunInspectorView()
    {
        // Calls that pass no mode use BindingMode.Default, which takes whatever default mode each
        // inspector property declares.
        RunInspectorView.SetBinding(RunInspectorView.IsCurrentPageRootScopeProperty, VisualTreePath(nameof(ViewModels.VisualTreeToolViewModel.IsCurrentPageRootScope)));
        RunInspectorView.SetBinding(RunInspectorView.IsRootPageRootScopeProperty, VisualTreePath(nameof(ViewModels.VisualTreeToolViewModel.IsRootPageRootScope)));
        RunInspectorView.SetBinding(RunInspectorView.IsWindowRootScopeProperty, VisualTreePath(nameof(ViewModels.VisualTreeToolViewModel.IsWindowRootScope)));
        // TwoWay lets the inspector set Status and IsBusy as well as show them, so the view model
        // sees the change.
        RunInspectorView.SetBinding(RunInspectorView.StatusProperty, VisualTreePath(nameof(ViewModels.VisualTreeToolViewModel.Status)), BindingMode.TwoWay);
        RunInspectorView.SetBinding(RunInspectorView.IsBusyProperty, VisualTreePath(nameof(ViewModels.VisualTreeToolViewModel.IsBusy)), BindingMode.TwoWay);
        RunInspectorView.SetBinding(RunInspectorView.AnnotationSelectionDisplayNameProperty, VisualTreePath(nameof(ViewModels.VisualTreeToolViewModel.AnnotationSelectionDisplayName)));
        RunInspectorView.SetBinding(RunInspectorView.AnnotationSelectionDetailSummaryProperty, VisualTreePath(nameof(ViewModels.VisualTreeToolViewModel.AnnotationSelectionDetailSummary)));
        RunInspectorView.SetBinding(RunInspectorView.HasElementAnnotationSelectionProperty, VisualTreePath(nameof(ViewModels.VisualTreeToolViewModel.HasElementAnnotationSelection)));
        RunInspectorView.SetBinding(RunInspectorView.AnnotationSelectionTargetSummaryProperty, VisualTreePath(nameof(ViewModels.VisualTreeToolViewModel.AnnotationSelectionTargetSummary)));
        RunInspectorView.SetBinding(RunInspectorView.HasAnnotationSelectionProperty, VisualTreePath(nameof(ViewModels.VisualTreeToolViewModel.HasAnnotationSelection)));
        RunInspectorView.SetBinding(RunInspectorView.EditableTargetIdentitySummaryProperty, VisualTreePath(nameof(ViewModels.VisualTreeToolViewModel.EditableTargetIdentitySummary)));
        RunInspectorView.SetBinding(RunInspectorView.RuntimePropertiesDetailTitleProperty, VisualTreePath(nameof(ViewModels.VisualTreeToolViewModel.RuntimePropertiesDetailTitle)));
        RunInspectorView.SetBinding(RunInspectorView.RuntimePropertiesSearchPlaceholderProperty, VisualTreePath(nameof(ViewModels.VisualTreeToolViewModel.RuntimePropertiesSearchPlaceholder)));
        RunInspectorView.SetBinding(RunInspectorView.RuntimePropertiesEmptyTextProperty, VisualTreePath(nameof(ViewModels.VisualTreeToolViewModel.RuntimePropertiesEmptyText)));
        RunInspectorView.SetBinding(RunInspectorView.RuntimePropertyUnavailableTextProperty, VisualTreePath(nameof(ViewModels.VisualTreeToolViewModel.RuntimePropertyUnavailableText)));
        RunInspectorView.SetBinding(RunInspectorView.IsRuntimePropertyInspectionAvailableProperty, VisualTreePath(nameof(ViewModels.VisualTreeToolViewModel.IsRuntimePropertyInspectionAvailable)));
        // TwoWay sends the typed search text to the view model, which is expected to filter the
        // BindableProperties list bound below.
        RunInspectorView.SetBinding(RunInspectorView.BindablePropertySearchTextProperty, VisualTreePath(nameof(ViewModels.VisualTreeToolViewModel.BindablePropertySearchText)), BindingMode.TwoWay);
        RunInspectorView.SetBinding(RunInspectorView.BindablePropertiesProperty, VisualTreePath(nameof(ViewModels.VisualTreeToolViewModel.BindableProperties)));
        // TwoWay reports the user's pick back, which the CanRead and CanSet flags that follow can
        // then reflect.
        RunInspectorView.SetBinding(RunInspectorView.SelectedBindablePropertyProperty, VisualTreePath(nameof(ViewModels.VisualTreeToolViewModel.SelectedBindableProperty)), BindingMode.TwoWay);
        RunInspectorView.SetBinding(RunInspectorView.CanInspectSelectedNodeProperty, VisualTreePath(nameof(ViewModels.VisualTreeToolViewModel.CanInspectSelectedNode)));
        RunInspectorView.SetBinding(RunInspectorView.CanReadBindablePropertyProperty, VisualTreePath(nameof(ViewModels.VisualTreeToolViewModel.CanReadBindableProperty)));
        RunInspectorView.SetBinding(RunInspectorView.CanSetBindablePropertyProperty, VisualTreePath(nameof(ViewModels.VisualTreeToolViewModel.CanSetBindableProperty)));
    }

    /// <summary>
    /// nameof ties each path segment to a declared member, so renaming a view model property breaks
    /// the build instead of leaving the binding silently empty.
    /// </summary>
    private static string VisualTreePath(string propertyName)
    {
        // For example, propertyName "Status" gives the path "Tools.VisualTree.Status".
        return $"{nameof(ViewModels.WorkspaceViewModel.Tools)}.{nameof(ViewModels.ToolsViewModel.VisualTree)}.{propertyName}";
    }
}
