/*
 * Builds the dashboard panel and handles its teardown. Each constructor loads the XAML and resets
 * the metadata autosave status. It then applies the sidebar, session-detail and live visual tree
 * inspector state before binding a view model. The section flags all read one shared field, so
 * that field alone decides which detail pane reports as visible. When the panel disappears, any
 * pending session metadata autosave is flushed for the observed dashboard and session.
 */
using System.IO.Compression;
using AdbBridge = Melreto.Adb.AdbBridge;
using AdbDevice = Melreto.Adb.AdbDevice;
using SimCtlBridge = Melreto.SimCtl.SimCtlBridge;
using SimCtlDevice = Melreto.SimCtl.SimCtlDevice;
using Melreto.Studio.Mvvm;
using Melreto.Studio.Services;
using Melreto.Studio.ViewModels;
using Melreto.Studio.Pages;
using Microsoft.Maui.Dispatching;
using SkiaSharp;
using Svg.Skia;
namespace Melreto.Studio.Pages.WorkspacePanels;
internal sealed partial class DashboardPanelView : PanelViewBase
{
    private static readonly TimeSpan screenshotGeometryAnnotationDuration =
        TimeSpan.FromSeconds(2);
    private static readonly TimeSpan SessionMetadataAutosaveDelay =
        TimeSpan.FromMilliseconds(600);
    public string SessionMetadataAutosaveStatusText { get; private set; } = DefaultSessionMetadataAutosaveStatus;
    /// <summary>
    /// Starts on Logs, and each Is...Selected property compares against this one field, so at most
    /// one of the three shown here is true at a time.
    /// </summary>
    private DashboardSessionDetailSection selectedSessionDetailSection = DashboardSessionDetailSection.Logs;
    private string liveVisualTreeAnnotationDefaultLabel = string.Empty;
    public bool IsVisualTreesDetailSelected =>
        selectedSessionDetailSection == DashboardSessionDetailSection.VisualTrees;
    public bool IsArtifactsDetailSelected =>
        selectedSessionDetailSection == DashboardSessionDetailSection.Artifacts;
    public bool IsAttachmentsDetailSelected =>
        selectedSessionDetailSection == DashboardSessionDetailSection.Attachments;
    /// <summary>
    /// Each Visible property simply mirrors its Selected counterpart.
    /// </summary>
    public bool IsAnnotationsDetailVisible => IsAnnotationsDetailSelected;
    public bool IsAnalysisDetailVisible => IsAnalysisDetailSelected;
    public bool IsLogsDetailVisible => IsLogsDetailSelected;
    public bool IsVisualTreesDetailVisible => IsVisualTreesDetailSelected;
    public bool IsArtifactsDetailVisible => IsArtifactsDetailSelected;
    public bool IsAttachmentsDetailVisible => IsAttachmentsDetailSelected;

    public DashboardPanelView()
        : this(true, null)
    {
    }

    internal DashboardPanelView(WorkspaceViewModel workspaceViewModel)
        : this(false, workspaceViewModel)
    {
    }

    /// <summary>
    /// With bindViewModel true the view binds with no argument. With false, a null
    /// workspaceViewModel throws ArgumentNullException, but only after the UI state above has
    /// already been applied.
    /// </summary>
    private DashboardPanelView(bool bindViewModel, WorkspaceViewModel? workspaceViewModel)
    {
        InitializeComponent();
        SetSessionMetadataAutosaveStatus(DefaultSessionMetadataAutosaveStatus);
        ApplyDashboardSidebarCollapseState();
        ApplySessionDetailState();
        ApplyLiveVisualTreeInspectorState();

        if (bindViewModel)
        {
            this.BindViewModel();
        }
        else
        {
            this.BindViewModel(workspaceViewModel ?? throw new ArgumentNullException(nameof(workspaceViewModel)));
        }
    }

    public override void Disappearing()
    {
        base.Disappearing();
        // The returned task is discarded, so Disappearing does not wait for the save to finish.
        // dispatchUiState is passed as false for a panel that is going away.
        _ = FlushSessionMetadataAutosaveAsync(
            observedDashboard,
            observedSession,
            dispatchUiState: false);
    }
}
