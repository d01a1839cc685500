/*
 * Drives the session detail side of the dashboard panel. It watches the WorkspaceViewModel's
 * dashboard for property changes and, on each change, re-applies the shown session, the sidebar
 * mode, the visible detail section and the live inspector. Switching sessions first saves the
 * previous session's pending name, tags and notes. Edits typed in the panel are delayed, then
 * saved through the dashboard. Most handlers act on the dashboard's selected session and do
 * nothing when none is selected. They report outcomes with a toast, and use dialogs for
 * confirmations and failures.
 */
using System.ComponentModel;
using Melreto.Host;
using Melreto.Infrastructure.IOC;
using Melreto.Studio.Controls;
using Melreto.Studio.Navigation;
using Melreto.Studio.Pages.ToolProviders;
using Melreto.Studio.Routing;
using Melreto.Studio.Services;
using Melreto.Studio.Utilities;
using Melreto.Studio.ViewModels;
using Microsoft.Maui.ApplicationModel.DataTransfer;

namespace Melreto.Studio.Pages.WorkspacePanels;

/// <summary>
/// The session detail of the dashboard: which section shows, the selected session it follows,
/// the autosave of its name, tags and notes, and the actions of its header, cards and sections.
/// </summary>
internal sealed partial class DashboardPanelView
{
    private const string TimelineActionAddAnnotation = "Add Annotation";
    private const string TimelineActionExtractSession = "Extract Session";
    private const string TimelineTrimRemoveSelected = "Remove Selected";
    private const string TimelineTrimKeepSelected = "Keep Selected";
    /// <summary>
    /// The action sheet returns the label that was tapped, and the handlers match it against these
    /// constants. Each label is therefore both the button text and the key that identifies the
    /// choice.
    /// </summary>
    private const string TelemetryAnalysisCreateAnnotationAction = "Create Annotation";
    private const string TelemetryAnalysisCopyPromptAction = "Copy Investigation Prompt";
    private const string DefaultSessionMetadataAutosaveStatus = "Name, tags, and notes save automatically.";
    private const double ExpandedDashboardSidebarWidth = 340;
    private const double DashboardSidebarSpacing = 0;
    private bool isDashboardSidebarCollapsed;
    private bool isRefreshingSharedSessions;
    private bool isManagingSharedSession;
    private bool isOpeningSharedSession;
    /// <summary>
    /// Set once the run inspector has been bound, so BindRunInspectorView runs at most once for
    /// this view.
    /// </summary>
    private bool isRunInspectorViewBound;
    /// <summary>
    /// The dashboard whose PropertyChanged is subscribed. It is kept so the handler can be removed
    /// when the binding context changes.
    /// </summary>
    private DashboardViewModel? observedDashboard;
    /// <summary>
    /// The session last shown. Comparing against it tells ApplyObservedDashboardState when the
    /// selection has changed.
    /// </summary>
    private SessionViewModel? observedSession;
    /// <summary>
    /// Holds the delay for the latest metadata edit in the panel, and is null when no save is
    /// waiting.
    /// </summary>
    private CancellationTokenSource? pendingSessionMetadataAutosave;

    /// <summary>
    /// Runs the Shift+Delete menu command of the workspace on the selected sessions.
    /// </summary>
    public Task DeleteSelectedSessionsFromShortcutAsync() => DeleteSelectedSessionsAsync();

    protected override void OnBindingContextChanged()
    {
        base.OnBindingContextChanged();
        // A binding context that is null or not a WorkspaceViewModel gives no dashboard. That
        // drops the subscription and leads to the empty state.
        var dashboard = (BindingContext as WorkspaceViewModel)?.Dashboard;
        // Re-binding the same dashboard keeps the existing subscription and skips re-applying
        // state.
        if (ReferenceEquals(observedDashboard, dashboard))
        {
            return;
        }

        if (observedDashboard is not null)
        {
            // Unsubscribing from the old dashboard stops its changes from driving this view after
            // the switch.
            observedDashboard.PropertyChanged -= ObservedDashboardOnPropertyChanged;
        }

        observedDashboard = dashboard;
        if (dashboard is not null)
        {
            dashboard.PropertyChanged += ObservedDashboardOnPropertyChanged;
        }

        ApplyObservedDashboardState();
    }

    /// <summary>
    /// Any property change re-applies the whole state, whichever property was named.
    /// </summary>
    private void ObservedDashboardOnPropertyChanged(object? sender, PropertyChangedEventArgs e) => ApplyObservedDashboardState();

    /// <summary>
    /// A newly selected session first saves the edits still pending for the previous one.
    /// </summary>
    private void ApplyObservedDashboardState()
    {
        var session = observedDashboard?.SelectedSession;
        if (!ReferenceEquals(observedSession, session))
        {
            // The flush gets the old session. dispatchUiState false keeps its result off the
            // status label, which is about to show the new session's text. The flush is not
            // awaited, but it completes synchronously.
            _ = FlushSessionMetadataAutosaveAsync(observedDashboard, observedSession, dispatchUiState: false);
            observedSession = session;
            // Shows the new session's own edit status, or the default hint when no session is
            // selected.
            SetSessionMetadataAutosaveStatus(session?.MetadataEditStatusText ?? DefaultSessionMetadataAutosaveStatus);
        }

        var isTeamMode = observedDashboard?.IsTeamSessionsMode == true;
        // Team mode is on only when IsTeamSessionsMode is true. A null dashboard falls back to the
        // local sidebar.
        sessionSidebarModeSelector.Mode = isTeamMode ? DashboardSessionSidebarMode.Team : DashboardSessionSidebarMode.Local;
        teamSessionsSidebar.IsVisible = isTeamMode;
        ApplySessionDetailState();
        ApplyLiveVisualTreeInspectorState();
    }

    private void SelectSessionDetailSection(DashboardSessionDetailSection section)
    {
        selectedSessionDetailSection = section;
        ApplySessionDetailState();
        // Opening Analysis starts loading the session's AI read state without waiting for it.
        if (section == DashboardSessionDetailSection.Analysis && ViewModel.Dashboard.SelectedSession is { } session)
        {
            _ = ViewModel.Dashboard.LoadSessionAiReadStateAsync(session);
        }

        // Attachments load only for sessions synced to the cloud for analysis. For other sessions
        // the section opens without a load.
        if (section == DashboardSessionDetailSection.Attachments && ViewModel.Dashboard.SelectedSession is { IsCloudSyncedForAnalysis: true } shared)
        {
            _ = ViewModel.Dashboard.LoadSessionAttachmentsAsync(shared);
        }
    }

    private void AttachmentsOnSelectionChanged(object? sender, SelectionChangedEventArgs e) =>
        ViewModel.Dashboard.SelectedSession?.SelectAttachment(e.CurrentSelection.FirstOrDefault() as SessionAttachmentViewModel);

    private async void ChooseAttachmentFileButtonOnClicked(object? sender, EventArgs e)
    {
        // Needs both a selected session and a picked path. A cancelled picker leaves the draft
        // unchanged.
        if (ViewModel.Dashboard.SelectedSession is { } session && await StudioPickerService.PickFileAsync("Choose an attachment") is { } path)
        {
            session.SetAttachmentDraftFile(path);
        }
    }

    private async void AddAttachmentButtonOnClicked(object? sender, EventArgs e)
    {
        if (ViewModel.Dashboard.SelectedSession is { } session)
        {
            // The add's result message becomes a toast whether the add succeeded or failed.
            await ShowContextActionToastAsync((await ViewModel.Dashboard.AddSessionAttachmentAsync(session)).Message);
        }
    }

    private async void OpenAttachmentButtonOnClicked(object? sender, EventArgs e)
    {
        if (ViewModel.Dashboard.SelectedSession is { SelectedAttachment: { } attachment } session)
        {
            var result = await ViewModel.Dashboard.DownloadSessionAttachmentAsync(session, attachment);
            // The result's Message is used as the path to open. If the download fails or the path
            // cannot be opened, that same Message is shown in the alert.
            if (!result.IsSuccess || !await StudioPickerService.OpenPathAsync(result.Message))
            {
                await DisplayAlertAsync("Unable to Open Attachment", result.Message, "OK");
            }
        }
    }

    private async void DeleteAttachmentButtonOnClicked(object? sender, EventArgs e)
    {
        // Deleting needs a selected attachment and the user's confirmation. Cancel leaves the
        // attachment in place.
        if (ViewModel.Dashboard.SelectedSession is { SelectedAttachment: { } attachment } session
            && await DisplayAlertAsync("Delete Attachment", $"Delete the attachment \"{attachment.Name}\" for the whole team?", "Delete", "Cancel"))
        {
            await ShowContextActionToastAsync((await ViewModel.Dashboard.DeleteSessionAttachmentAsync(session, attachment)).Message);
        }
    }

    private async void AnalysisRequestOnRunRequested(object? sender, EventArgs e)
    {
        if (ViewModel.Dashboard.SelectedSession is { } session)
        {
            // Success and failure both end in a toast of the result message, with no alert.
            var result = await ViewModel.Dashboard.RunSessionAiExtractionAsync(session);
            await ShowContextActionToastAsync(result.Message);
        }
    }

    private async void AnalysisHistoryOnArchiveRunRequested(object? sender, DashboardSessionAnalysisRunRequestedEventArgs e)
    {
        if (ViewModel.Dashboard.SelectedSession is { } session)
        {
            // The run to archive comes from the event, not from any selection.
            var result = await ViewModel.Dashboard.ArchiveSessionAiExtractionAsync(session, e.Run);
            await ShowContextActionToastAsync(result.Message);
        }
    }

    /// <summary>
    /// Shows the detail of the selected session with only its chosen section, or the empty state.
    /// </summary>
    private void ApplySessionDetailState()
    {
        var session = observedDashboard?.SelectedSession;
        // Exactly one of the empty state and the detail host is visible, depending on whether a
        // session is selected.
        dashboardEmptyStateHost.IsVisible = session is null;
        sessionDetailHost.IsVisible = session is not null;
        sessionDetailTabStrip.SelectedSection = selectedSessionDetailSection;
        // Analysis is allowed only for a selected session that is not live. With no session
        // selected it is off.
        sessionDetailTabStrip.IsAnalysisAllowed = session is { IsLive: false };
        logsDetailView.IsVisible = IsLogsDetailVisible;
        annotationsDetailView.IsVisible = IsAnnotationsDetailVisible;
        analysisDetailView.IsVisible = IsAnalysisDetailVisible;
        visualTreesDetailView.IsVisible = IsVisualTreesDetailVisible;
        artifactsDetailView.IsVisible = IsArtifactsDetailVisible;
        // Live artifacts show only for a live session. Stored snapshots stay in the same artifacts
        // view either way.
        artifactsDetailView.IsLiveArtifactsVisible = session is { IsLive: true };
        if (session is { IsLive: true })
        {
            // The live artifacts view is built for the first live session and reused afterwards,
            // since ??= assigns only when the content is still null.
            artifactsDetailView.LiveArtifactsContent ??= new ArtifactToolProviderView(ViewModel.Tools.Artifacts);
        }

        attachmentsDetailView.IsVisible = IsAttachmentsDetailVisible;
    }

    private void LiveViewHeaderOnInspectorRequested(object? sender, EventArgs e) =>
        liveViewHeader.IsInspectorVisible = !liveViewHeader.IsInspectorVisible;

    private async void LiveViewHeaderOnRefreshRequested(object? sender, EventArgs e)
    {
        // First picks the connected app that matches the selected session. The visual tree
        // refreshes only if that succeeds; otherwise the toast shows the selection failure's
        // message.
        var selected = await ViewModel.Tools.SelectConnectedAppBySessionIdAsync(ViewModel.Dashboard.SelectedSession?.SessionId);
        await ShowContextActionToastAsync((selected.IsSuccess ? await ViewModel.Tools.VisualTree.RefreshTreeAsync() : selected).Message);
    }

    private async void LiveViewHeaderOnMoreRequested(object? sender, EventArgs e)
    {
        // The sheet is offered only for sessions that can be force disconnected. Only the
        // Disconnect choice acts; Cancel or dismissal does nothing.
        if (ViewModel.Dashboard.SelectedSession is { CanForceDisconnect: true } session
            && await DialogsService.ActionSheetAsync(session.DisplayTitle, "Cancel", null, buttons: ["Disconnect"]) == "Disconnect")
        {
            await ShowContextActionToastAsync(Resolver.Resolve<ISessionDataSource>().ForceDisconnectSession(session.SessionId).Message);
        }
    }

    /// <summary>
    /// The live inspector shows for a live session, bound to the visual tree tool on first use.
    /// </summary>
    private void ApplyLiveVisualTreeInspectorState()
    {
        // A missing dashboard or session counts as not live.
        var isLive = observedDashboard?.SelectedSession?.IsLive == true;
        if (isLive && !isRunInspectorViewBound)
        {
            // Binding happens the first time a live session shows and is never undone. After that,
            // only visibility changes.
            BindRunInspectorView();
            isRunInspectorViewBound = true;
        }

        RunInspectorView.IsVisible = isLive;
    }

    private void SetSessionMetadataAutosaveStatus(string status)
    {
        // Sets both the property and the label directly, so the two always show the same text.
        SessionMetadataAutosaveStatusText = status;
        sessionMetadataAutosaveStatusLabel.Text = status;
    }

    private void SessionMetadataOnTextChanged(object? sender, TextChangedEventArgs e)
    {
        // Edits start no delayed save when no session is observed or the session cannot save
        // metadata.
        if (observedSession?.CanSaveMetadata != true)
        {
            return;
        }

        // Each edit cancels the previous delay, so only the last edit in a quick burst saves.
        pendingSessionMetadataAutosave?.Cancel();
        pendingSessionMetadataAutosave = new CancellationTokenSource();
        // Dashboard and session are captured now, so a save that fires later targets the session
        // that was edited.
        _ = SaveSessionMetadataAfterDelayAsync(observedDashboard, observedSession, pendingSessionMetadataAutosave.Token);
    }

    private async Task SaveSessionMetadataAfterDelayAsync(DashboardViewModel? dashboard, SessionViewModel session, CancellationToken cancellationToken)
    {
        try
        {
            await Task.Delay(SessionMetadataAutosaveDelay, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // A cancelled delay returns without saving, because a flush has already saved or a
            // newer edit has taken over.
            return;
        }

        await FlushSessionMetadataAutosaveAsync(dashboard, session, dispatchUiState: true);
    }

    /// <summary>
    /// Saves the session's edited name, tags and notes now when they differ from what is stored.
    /// </summary>
    private Task FlushSessionMetadataAutosaveAsync(DashboardViewModel? dashboard, SessionViewModel? session, bool dispatchUiState)
    {
        // Cancelling any pending delay here stops the same edits from being saved a second time
        // when that delay ends.
        pendingSessionMetadataAutosave?.Cancel();
        pendingSessionMetadataAutosave = null;
        if (dashboard is null || session?.CanSaveMetadata != true)
        {
            return Task.CompletedTask;
        }

        var result = dashboard.SaveSessionMetadata(session);
        // When false, the save still runs, but its result stays off the status label.
        if (dispatchUiState)
        {
            SetSessionMetadataAutosaveStatus(result.IsSuccess ? "Saved." : result.Message);
        }

        // The save runs synchronously, so the task returned is already complete.
        return Task.CompletedTask;
    }

    /// <summary>
    /// All panel actions toast through the visual tree tool view model.
    /// </summary>
    private Task ShowContextActionToastAsync(string message) => ViewModel.Tools.VisualTree.ShowToastAsync(message);

    private async Task DeleteSessionAsync(SessionViewModel session)
    {
        var confirmed = await DisplayAlertAsync(
            DashboardDeletionTextBuilder.BuildSessionConfirmationTitle(session),
            DashboardDeletionTextBuilder.BuildSessionConfirmationMessage(session),
            "Delete",
            "Cancel");
        // A cancelled confirmation leaves the session untouched.
        if (!confirmed)
        {
            return;
        }

        var result = ViewModel.Dashboard.DeleteSession(session);
        // A failed delete raises an alert. A successful one shows its result message as a toast.
        if (!result.IsSuccess)
        {
            await DisplayAlertAsync("Unable to Delete Session", result.Message, "OK");
            return;
        }

        await ShowContextActionToastAsync(result.Message);
    }

    /// <summary>
    /// Opens the annotation editor on the range; an end at or before the start makes a point.
    /// </summary>
    private Task ShowAnnotationEditorAsync(SessionViewModel session, DateTimeOffset startUtc, DateTimeOffset? endUtc, bool addMode)
    {
        var route = AppLinkBuilder.Build(
            NavigationRoute.SessionAnnotationDialog,
            SessionAnnotationRouteParameters.BuildCreateArguments(
                session.SessionId,
                startUtc,
                endUtc > startUtc ? endUtc : null,
                addMode),
            "app.melreto.ai");
        return Resolver.Resolve<IRoutingService>().Execute(route);
    }

    private async Task<TelemetryAnalysisEventDialogAction> PromptTelemetryAnalysisEventActionAsync(TelemetryAnalysisEventViewModel analysisEvent)
    {
        var action = await DialogsService.ActionSheetAsync(
            analysisEvent.Title,
            "Close",
            null,
            [TelemetryAnalysisCreateAnnotationAction, TelemetryAnalysisCopyPromptAction]);
        // Copying the prompt still returns Close, so the caller does nothing further.
        if (action == TelemetryAnalysisCopyPromptAction)
        {
            await Clipboard.Default.SetTextAsync(analysisEvent.InvestigationPrompt);
            await ShowContextActionToastAsync("Copied the investigation prompt.");
        }

        // Only the create choice maps to CreateAnnotation. Dismissing the sheet and every other
        // choice map to Close.
        return action == TelemetryAnalysisCreateAnnotationAction
            ? TelemetryAnalysisEventDialogAction.CreateAnnotation
            : TelemetryAnalysisEventDialogAction.Close;
    }

    private void SessionDetailTabStripOnSectionRequested(object? sender, DashboardSessionDetailSectionRequestedEventArgs e) =>
        SelectSessionDetailSection(e.Section);

    private async void SelectedSessionHeaderOnExportRequested(object? sender, EventArgs e)
    {
        if (ViewModel.Dashboard.SelectedSession is { } session)
        {
            await ShowSessionExportSheetAsync(session);
        }
    }

    private async void SelectedSessionHeaderOnDeleteRequested(object? sender, EventArgs e) => await DeleteSelectedSessionsAsync();

    private async void SessionInfoCardOnCopyDetailsRequested(object? sender, EventArgs e)
    {
        if (ViewModel.Dashboard.SelectedSession is { } session)
        {
            await Clipboard.Default.SetTextAsync(session.BuildCoreAppDetailsClipboardText());
            await ShowContextActionToastAsync("Copied session, app, device, and storage details.");
        }
    }

    private async void SessionInfoCardOnStorageBreakdownRequested(object? sender, EventArgs e)
    {
        if (ViewModel.Dashboard.SelectedSession is { } session)
        {
            await ShowSessionArchiveBreakdownAsync(session);
        }
    }

    private async void SessionInfoCardOnViewPropertiesRequested(object? sender, EventArgs e)
    {
        if (ViewModel.Dashboard.SelectedSession is { } session)
        {
            await ShowSessionPropertiesSheetAsync(session);
        }
    }

    private void AnnotationsDetailOnAnnotationSelected(object? sender, DashboardSessionAnnotationRequestedEventArgs e)
    {
        // Shift extends the selection into a range ending at this annotation, instead of selecting
        // it alone.
        if (KeyboardModifierState.IsShiftPressed())
        {
            ViewModel.Dashboard.SelectedSession?.SelectAnnotationRange(e.Annotation.AnnotationId);
            return;
        }

        // A plain click selects only this annotation and moves the timeline probe to it.
        ViewModel.Dashboard.SelectedSession?.SelectAnnotation(e.Annotation.AnnotationId, updateTimelineProbe: true);
    }

    private void AnnotationsDetailOnAnnotationContextSelectionRequested(object? sender, DashboardSessionAnnotationRequestedEventArgs e) =>
        ViewModel.Dashboard.SelectedSession?.PrepareAnnotationContextSelection(e.Annotation.AnnotationId, KeyboardModifierState.IsShiftPressed());

    private async void AnnotationsDetailOnAnnotationIdCopyRequested(object? sender, DashboardSessionAnnotationRequestedEventArgs e)
    {
        await Clipboard.Default.SetTextAsync(e.Annotation.AnnotationId);
        await ShowContextActionToastAsync("Copied the annotation id.");
    }

    private async void AnnotationsDetailOnAnnotationPromptCopyRequested(object? sender, DashboardSessionAnnotationRequestedEventArgs e) =>
        await CopyAnnotationPromptAsync(e.Annotation.Annotation);

    private async void AnnotationsDetailOnAnnotationExtractRequested(object? sender, DashboardSessionAnnotationRequestedEventArgs e) =>
        await ExtractAnnotationAsync(e.Annotation.Annotation);

    private async void AnnotationsDetailOnAnnotationDeleteRequested(object? sender, DashboardSessionAnnotationRequestedEventArgs e) =>
        await DeleteAnnotationsAsync(ViewModel.Dashboard.SelectedSession?.GetSelectedAnnotationRecords() is { Count: > 0 } selected
            && selected.Any(annotation => annotation.AnnotationId == e.Annotation.AnnotationId) ? selected : [e.Annotation.Annotation]);

    private async void AnnotationsDetailOnSelectedAnnotationPromptCopyRequested(object? sender, EventArgs e) =>
        await CopyAnnotationPromptAsync(ViewModel.Dashboard.SelectedSession?.GetSelectedAnnotationRecord());

    private async void AnnotationsDetailOnSelectedAnnotationExtractRequested(object? sender, EventArgs e) =>
        await ExtractAnnotationAsync(ViewModel.Dashboard.SelectedSession?.GetSelectedAnnotationRecord());

    private async void AnnotationsDetailOnSelectedAnnotationEditRequested(object? sender, EventArgs e)
    {
        if (ViewModel.Dashboard.SelectedSession is { } session && session.GetSelectedAnnotationRecord() is { } annotation)
        {
            await Resolver.Resolve<IRoutingService>().Execute(AppLinkBuilder.Build(
                NavigationRoute.SessionAnnotationDialog,
                SessionAnnotationRouteParameters.BuildSelectionArguments(session.SessionId, annotation.AnnotationId, focusAnnotation: true),
                "app.melreto.ai"));
        }
    }

    private async void AnnotationsDetailOnSelectedAnnotationDeleteRequested(object? sender, EventArgs e) =>
        await DeleteAnnotationsAsync(ViewModel.Dashboard.SelectedSession?.GetSelectedAnnotationRecords() ?? []);

    private async Task CopyAnnotationPromptAsync(SessionAnnotation? annotation)
    {
        // A null annotation, such as when nothing is selected, copies nothing and shows no toast.
        if (ViewModel.Dashboard.SelectedSession is { } session && annotation is not null)
        {
            await Clipboard.Default.SetTextAsync(session.BuildAnnotationAgentPromptClipboardText(annotation));
            await ShowContextActionToastAsync("Copied the annotation prompt.");
        }
    }

    private async Task ExtractAnnotationAsync(SessionAnnotation? annotation)
    {
        if (ViewModel.Dashboard.SelectedSession is not { } session || annotation is null)
        {
            return;
        }

        // Extraction runs synchronously. A failure raises an alert, and a success shows its
        // message as a toast.
        var result = ViewModel.Dashboard.ExtractSessionAnnotationBounds(session, annotation.AnnotationId);
        if (!result.IsSuccess)
        {
            await DisplayAlertAsync("Unable to Extract Session", result.Message, "OK");
            return;
        }

        await ShowContextActionToastAsync(result.Message);
    }

    private async Task DeleteAnnotationsAsync(IReadOnlyList<SessionAnnotation> annotations)
    {
        // Nothing is deleted without a selected session or with an empty list. One confirmation
        // covers all the annotations, and cancelling it deletes none.
        if (ViewModel.Dashboard.SelectedSession is not { } session || annotations.Count == 0
            || !await DisplayAlertAsync("Delete Annotation", DashboardDeletionTextBuilder.BuildSelectedAnnotationConfirmationMessage(annotations), "Delete", "Cancel"))
        {
            return;
        }

        // Annotations are deleted one at a time. The first failure raises an alert and stops, so
        // earlier ones stay deleted and later ones stay in place.
        foreach (var annotation in annotations)
        {
            var result = ViewModel.Dashboard.DeleteSessionAnnotation(session, annotation.AnnotationId);
            if (!result.IsSuccess)
            {
                await DisplayAlertAsync("Unable to Delete Annotation", result.Message, "OK");
                return;
            }
        }
    }

    private async void SelectSliceButtonOnClicked(object? sender, EventArgs e)
    {
        if (ViewModel.Dashboard.SelectedSession is { } session)
        {
            await Navigation.PushModalAsync(new SessionSliceSelectorPage(session), false);
        }
    }

    private void VisualTreeSnapshotsDetailOnSnapshotRequested(object? sender, DashboardSessionVisualTreeSnapshotRequestedEventArgs e) =>
        ViewModel.Dashboard.SelectedSession?.SelectVisualTreeSnapshot(e.Snapshot.SnapshotId);

    private void VisualTreeSnapshotsDetailOnNodeSelectionRequested(object? sender, VisualTreeNodeSelectionRequestedEventArgs e) =>
        ViewModel.Dashboard.SelectedSession?.SelectVisualTreeSnapshotNode(e.Nodes[0]);

    private void ArtifactsDetailOnSnapshotRequested(object? sender, DashboardSessionArtifactSnapshotRequestedEventArgs e) =>
        ViewModel.Dashboard.SelectedSession?.SelectArtifactSnapshot(e.Snapshot.SnapshotId);

    private void ArtifactsDetailOnEntryRequested(object? sender, DashboardSessionArtifactEntryRequestedEventArgs e)
    {
        var session = ViewModel.Dashboard.SelectedSession;
        // The entry's column is looked up among the selected columns. If no column holds the
        // entry, null is passed along with it.
        var column = session?.SelectedArtifactColumns.FirstOrDefault(candidate => candidate.Entries.Contains(e.Entry));
        session?.BrowseArtifactEntry(column, e.Entry);
    }

    /// <summary>
    /// The preview is started without being awaited.
    /// </summary>
    private void ArtifactsDetailOnPreviewSelectedEntryRequested(object? sender, EventArgs e) => PreviewSelectedSessionArtifactAsync();

    private async void ArtifactsDetailOnOpenSelectedEntryExternallyRequested(object? sender, EventArgs e)
    {
        // Only a non-empty local path is opened. With no selection or no local copy, nothing
        // happens.
        if (ViewModel.Dashboard.SelectedSession?.SelectedArtifactEntryLocalPath is { Length: > 0 } path)
        {
            await StudioPickerService.OpenPathAsync(path);
        }
    }

    private async void ArtifactsDetailOnRevealSelectedEntryRequested(object? sender, EventArgs e)
    {
        // Revealing uses the same rule: only a non-empty local path is acted on.
        if (ViewModel.Dashboard.SelectedSession?.SelectedArtifactEntryLocalPath is { Length: > 0 } path)
        {
            await StudioPickerService.RevealPathAsync(path);
        }
    }
}
