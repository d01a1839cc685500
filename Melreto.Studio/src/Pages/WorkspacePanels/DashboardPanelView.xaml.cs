/*
 * Code-behind for the dashboard panel that turns sidebar, header and timeline chart events into
 * calls on ViewModel.Dashboard or the selected SessionViewModel, and reports each OperationResult
 * as an alert on failure or a toast on success. Dialogs and sheets are opened by building app
 * links and running them through the resolved IRoutingService, and are closed the same way with
 * the Pop route. Long-running deletes and telemetry analysis publish progress through
 * IOperationProgressRegistry under a fresh operation id that the progress dialog shares. The
 * fields isRefreshingSharedSessions, isOpeningSharedSession and isManagingSharedSession keep
 * cloud-session work from overlapping, and isDashboardSidebarCollapsed holds the sidebar state
 * that ApplyDashboardSidebarCollapseState draws.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using global::System.Text.Json;
using global::Melreto.Host;
using global::Microsoft.Maui.Storage;
using Melreto.Infrastructure.IOC;
using Melreto.Studio.Controls;
using Melreto.Studio.Navigation;
using Melreto.Studio.Routing;
using Melreto.Studio.Services;
using Melreto.Studio.Utilities;
using Melreto.Studio.ViewModels;

namespace Melreto.Studio.Pages.WorkspacePanels;

internal sealed partial class DashboardPanelView : PanelViewBase
{
    /// <summary>
    /// Does nothing for an empty selection and hands a single session to DeleteSessionAsync. Two or
    /// more sessions need one confirmation, then run under a progress dialog that is closed whether
    /// the delete succeeds or throws.
    /// </summary>
    private async Task DeleteSelectedSessionsAsync()
    {
        var selectedSessions = ViewModel.Dashboard.GetSelectedSessions();
        if (selectedSessions.Count == 0)
        {
            return;
        }

        if (selectedSessions.Count == 1)
        {
            await DeleteSessionAsync(selectedSessions[0]);
            return;
        }

        var confirmed = await DisplayAlertAsync(
            "Delete Sessions",
            DashboardDeletionTextBuilder.BuildSelectedSessionsConfirmationMessage(selectedSessions),
            "Delete",
            "Cancel");
        if (!confirmed)
        {
            return;
        }

        // The "N" format gives 32 hex digits with no hyphens. The same id is put into the dialog
        // route and used for every registry update, so the dialog can find this operation's
        // progress.
        var operationId = Guid.NewGuid().ToString("N");
        // Builds the first status line from a progress value of 0 completed out of the selected
        // count, so the dialog opens with the same wording that later updates use.
        var initialStatus = DashboardDeletionTextBuilder.BuildProgressMessage(new DashboardBulkDeleteProgress(0, selectedSessions.Count, null));
        var operationProgressRegistry = Resolver.Resolve<IOperationProgressRegistry>();
        // The dialog route is awaited before the delete starts, so the dialog is already open when
        // the first progress report arrives.
        await Resolver.Resolve<IRoutingService>().Execute(
            AppLinkBuilder.Build(
                NavigationRoute.OperationProgressDialog,
                OperationProgressRouteParameters.BuildArguments(operationId, "Deleting Sessions", initialStatus, selectedSessions.Count),
                "app.melreto.ai"));

        OperationResult result;
        try
        {
            // Progress<T> captures the synchronization context current at construction, so each
            // report is posted back to this UI context before it updates the registry entry.
            var progress = new Progress<DashboardBulkDeleteProgress>(
                update => operationProgressRegistry.Update(
                    operationId,
                    DashboardDeletionTextBuilder.BuildProgressMessage(update),
                    update.CompletedCount,
                    update.TotalCount));
            result = await ViewModel.Dashboard.DeleteSelectedSessionsAsync(progress);
        }
        finally
        {
            // Runs even when the delete throws. The dialog is popped first and the registry entry
            // removed after it, so the dialog never reads an entry that is already gone. An
            // exception then propagates before result is read.
            await Resolver.Resolve<IRoutingService>().Execute(AppLinkBuilder.Build(NavigationRoute.Pop, host: "app.melreto.ai"));
            operationProgressRegistry.Remove(operationId);
        }

        if (!result.IsSuccess)
        {
            await DisplayAlertAsync("Unable to Delete Sessions", result.Message, "OK");
            return;
        }

        await ShowContextActionToastAsync(result.Message);
    }
    private void ToggleSessionInfoExpandedButtonOnClicked(object sender, EventArgs e)
    {
        ViewModel.Dashboard.ToggleSessionInfoExpanded();
    }

    /// <summary>
    /// This method and the two below differ only in route and parameter builder. Each passes just
    /// the session id, so the sheet looks up the rest itself.
    /// </summary>
    private async Task ShowSessionArchiveBreakdownAsync(SessionViewModel session)
    {
        var route = AppLinkBuilder.Build(
            NavigationRoute.SessionArchiveBreakdownSheet,
            SessionArchiveBreakdownRouteParameters.BuildArguments(session.SessionId),
            "app.melreto.ai");
        await Resolver.Resolve<IRoutingService>().Execute(route);
    }

    private async Task ShowSessionExportSheetAsync(SessionViewModel session)
    {
        var route = AppLinkBuilder.Build(
            NavigationRoute.SessionExportSheet,
            SessionExportRouteParameters.BuildArguments(session.SessionId),
            "app.melreto.ai");
        await Resolver.Resolve<IRoutingService>().Execute(route);
    }

    private async Task ShowSessionPropertiesSheetAsync(SessionViewModel session)
    {
        var route = AppLinkBuilder.Build(
            NavigationRoute.SessionPropertiesSheet,
            SessionPropertiesRouteParameters.BuildArguments(session.SessionId),
            "app.melreto.ai");
        await Resolver.Resolve<IRoutingService>().Execute(route);
    }

    /// <summary>
    /// Returns at once when the event is no longer in the session, so no dialog opens for stale
    /// data. Close and any action the switch does not name both end without changes.
    /// </summary>
    private async Task ShowTelemetryAnalysisEventAsync(SessionViewModel session, TelemetryAnalysisEventViewModel analysisEvent)
    {
        if (!session.TrySelectTelemetryAnalysisEvent(analysisEvent.EventId, false, out _))
        {
            return;
        }

        var result = await PromptTelemetryAnalysisEventActionAsync(analysisEvent);
        switch (result)
        {
            case Melreto.Host.TelemetryAnalysisEventDialogAction.Close:
                return;
            case Melreto.Host.TelemetryAnalysisEventDialogAction.CreateAnnotation:
                // The annotation spans the event's own start and end. Its label is "FPS drop" when
                // IsFpsDrop is set and "Memory spike" otherwise, and the event's detail text
                // becomes its notes.
                var annotation = new SessionAnnotation
                {
                    AnnotationId = Guid.NewGuid().ToString("N"),
                    Source = "studio.dashboard.telemetryAnalysis",
                    StartUtc = analysisEvent.StartUtc,
                    EndUtc = analysisEvent.EndUtc,
                    Label = analysisEvent.IsFpsDrop ? "FPS drop" : "Memory spike",
                    Notes = analysisEvent.DetailText
                };
                var createResult = CreateTelemetryAnalysisAnnotation(session, analysisEvent, annotation);
                if (!createResult.IsSuccess)
                {
                    await DisplayAlertAsync("Unable to Create Annotation", createResult.Message, "OK");
                    return;
                }

                await ShowContextActionToastAsync(createResult.Message);
                return;
        }
    }

    /// <summary>
    /// A failed upsert is returned unchanged and leaves the chart and selection as they were. On
    /// success the caller gets a fixed message, not the upsert's own message.
    /// </summary>
    private OperationResult CreateTelemetryAnalysisAnnotation(
        SessionViewModel session,
        TelemetryAnalysisEventViewModel analysisEvent,
        SessionAnnotation annotation)
    {
        var result = ViewModel.Dashboard.UpsertSessionAnnotation(session, annotation);
        if (!result.IsSuccess)
        {
            return result;
        }

        // Makes the chart's annotation layer visible before selecting, so the new annotation can
        // be seen at once.
        session.EnsureMetricChartAnnotationsVisible();
        session.SelectAnnotation(annotation.AnnotationId, true);
        // Selects the analysis event again without moving the timeline probe, so the probe stays
        // where the annotation selection put it. The result is discarded because the annotation
        // already exists.
        _ = session.TrySelectTelemetryAnalysisEvent(analysisEvent.EventId, false, out _);
        SelectSessionDetailSection(DashboardSessionDetailSection.Annotations);
        return OperationResult.Success("Created timeline annotation.");
    }

    private void DashboardSidebarToggleButtonOnClicked(object sender, EventArgs e)
    {
        SetDashboardSidebarCollapsed(!isDashboardSidebarCollapsed);
    }

    private void SetDashboardSidebarCollapsed(bool isCollapsed)
    {
        isDashboardSidebarCollapsed = isCollapsed;
        ApplyDashboardSidebarCollapseState();
    }

    /// <summary>
    /// Collapsing sets the column width and spacing to 0 and pins the host's width, minimum and
    /// maximum to 0. Expanding uses ExpandedDashboardSidebarWidth and DashboardSidebarSpacing.
    /// Setting all three width values keeps the host the same size as its column.
    /// </summary>
    private void ApplyDashboardSidebarCollapseState()
    {
        var sidebarWidth = isDashboardSidebarCollapsed ? 0d : ExpandedDashboardSidebarWidth;
        dashboardSidebarColumn.Width = new Microsoft.Maui.GridLength(sidebarWidth);
        dashboardPanelRootGrid.ColumnSpacing = isDashboardSidebarCollapsed ? 0d : DashboardSidebarSpacing;
        dashboardSidebarHost.WidthRequest = sidebarWidth;
        dashboardSidebarHost.MinimumWidthRequest = sidebarWidth;
        dashboardSidebarHost.MaximumWidthRequest = sidebarWidth;
        dashboardSidebarHost.IsVisible = !isDashboardSidebarCollapsed;

        // The header's toggle and the empty-state toggle receive the same glyph and description,
        // so both stay in step with the collapse state.
        selectedSessionHeaderView.SidebarToggleGlyph = isDashboardSidebarCollapsed ? "\uE13A" : "\uE138";
        selectedSessionHeaderView.SidebarToggleSemanticDescription = isDashboardSidebarCollapsed
            ? "Show sessions list."
            : "Hide sessions list.";
        ApplyDashboardSidebarToggleButtonState(dashboardEmptySidebarToggleButton);
    }

    /// <summary>
    /// Returns without changes when the button is null.
    /// </summary>
    private void ApplyDashboardSidebarToggleButtonState(IconButtonView? button)
    {
        if (button is null)
            return;

        button.Glyph = isDashboardSidebarCollapsed ? "\uE13A" : "\uE138";
        button.SemanticDescription = isDashboardSidebarCollapsed
            ? "Show sessions list."
            : "Hide sessions list.";
    }

    private async void OpenFiltersButtonOnClicked(object sender, EventArgs e)
    {
        // The filter dialog opens with the current criteria and with the None action, so it starts
        // from the active filters and does nothing until the user chooses.
        var route = AppLinkBuilder.Build(
            NavigationRoute.SessionFiltersDialog,
            DashboardFilterRouteParameters.BuildArguments(
                ViewModel.Dashboard.CurrentFilterCriteria,
                DashboardFilterRouteAction.None),
            "app.melreto.ai");
        await Resolver.Resolve<IRoutingService>().Execute(route);
    }

    private async void OpenCleanupOptionsButtonOnClicked(object sender, EventArgs e)
    {
        await Resolver.Resolve<IRoutingService>().Execute(
            AppLinkBuilder.Build(
                NavigationRoute.SessionCleanupOptionsDialog,
                host: "app.melreto.ai"));
    }

    private void ClearFiltersButtonOnClicked(object sender, EventArgs e)
    {
        ViewModel.Dashboard.ClearFilters();
    }

    private async void OpenPortalButtonOnClicked(object sender, EventArgs e)
    {
        var result = await ViewModel.Dashboard.OpenPortalAsync();
        if (!result.IsSuccess)
        {
            await DisplayAlertAsync("Unable to Open Portal", result.Message, "OK");
            return;
        }

        await ShowContextActionToastAsync(result.Message);
    }

    /// <summary>
    /// Local mode just switches the list. Team mode records whether it was already active and
    /// reloads cloud sessions only when it actually switches, with no success toast, so picking the
    /// current mode again makes no network call.
    /// </summary>
    private async void SessionSidebarModeSelectorOnModeRequested(
        object? sender,
        DashboardSessionSidebarModeRequestedEventArgs e)
    {
        if (e.Mode == DashboardSessionSidebarMode.Local)
        {
            ViewModel.Dashboard.ShowLocalSessions();
            return;
        }

        var wasTeamMode = ViewModel.Dashboard.IsTeamSessionsMode;
        ViewModel.Dashboard.ShowTeamSessions();
        if (!wasTeamMode)
        {
            await RefreshSharedSessionsAsync("Unable to Load Cloud Sessions", showSuccessToast: false);
        }
    }

    private async void LocalSessionsSidebarOnSessionPrimaryTapped(
        object? sender,
        DashboardSessionRequestedEventArgs e)
    {
        // Shift is checked before the selection-toggle modifier, so Shift wins when both are held.
        // Only a plain tap selects a single session and opens its detail route.
        if (KeyboardModifierState.IsShiftPressed())
        {
            ViewModel.Dashboard.SelectSessionRange(e.Session);
            return;
        }

        if (KeyboardModifierState.IsSelectionTogglePressed())
        {
            ViewModel.Dashboard.ToggleSessionSelection(e.Session);
            return;
        }

        ViewModel.Dashboard.SelectSingleSession(e.Session);
        await NavigateAsync(
            NavigationRoute.SessionDetail,
            new RouteArgument("sessionId", e.Session.SessionId));
    }

    private void LocalSessionsSidebarOnSessionSecondaryTapped(
        object? sender,
        DashboardSessionRequestedEventArgs e)
    {
        // A secondary tap only prepares the context selection, passing whether Shift is held. No
        // navigation happens.
        ViewModel.Dashboard.PrepareContextSelection(e.Session, KeyboardModifierState.IsShiftPressed());
    }

    /// <summary>
    /// Only this explicit refresh shows a success toast. The search, mode, team and archive
    /// triggers below refresh without one.
    /// </summary>
    private async void RefreshSharedSessionsButtonOnClicked(object? sender, EventArgs e)
    {
        await RefreshSharedSessionsAsync("Unable to Load Cloud Sessions", showSuccessToast: true);
    }

    private async void TeamSessionsSidebarOnSearchSubmitted(object? sender, EventArgs e)
    {
        await RefreshSharedSessionsAsync("Unable to Search Cloud Sessions", showSuccessToast: false);
    }

    private async void TeamSessionsSidebarOnSelectedTeamChanged(object? sender, EventArgs e)
    {
        // Ignores the change while the team list is still loading or no team is selected, since
        // there is nothing to query yet.
        if (ViewModel.Dashboard.IsSharedTeamsLoading || !ViewModel.Dashboard.HasSelectedSharedTeam)
        {
            return;
        }

        await RefreshSharedSessionsAsync("Unable to Load Cloud Sessions", showSuccessToast: false);
    }

    private async void TeamSessionsSidebarOnIncludeArchivedChanged(object? sender, EventArgs e)
    {
        if (ViewModel.Dashboard.IsSharedTeamsLoading || !ViewModel.Dashboard.HasSelectedSharedTeam)
        {
            return;
        }

        await RefreshSharedSessionsAsync("Unable to Load Cloud Sessions", showSuccessToast: false);
    }

    /// <summary>
    /// A call made while a refresh is running returns at once, so overlapping triggers are dropped
    /// rather than queued. The flag is cleared in finally, so a failed or thrown refresh does not
    /// block later ones.
    /// </summary>
    private async Task RefreshSharedSessionsAsync(string failureTitle, bool showSuccessToast)
    {
        if (isRefreshingSharedSessions)
        {
            return;
        }

        isRefreshingSharedSessions = true;
        try
        {
            var result = await ViewModel.Dashboard.RefreshSharedSessionsAsync();
            if (!result.IsSuccess)
            {
                await DisplayAlertAsync(failureTitle, result.Message, "OK");
                return;
            }

            if (showSuccessToast)
            {
                await ShowContextActionToastAsync(result.Message);
            }
        }
        finally
        {
            isRefreshingSharedSessions = false;
        }
    }

    private async void TeamSessionsSidebarOnSharedSessionOpenRequested(
        object? sender,
        DashboardSharedSessionRequestedEventArgs e)
    {
        await OpenSharedSessionAsync(e.SharedSession);
    }

    private void TeamSessionsSidebarOnSharedSessionSelected(
        object? sender,
        DashboardSharedSessionRequestedEventArgs e)
    {
        ViewModel.Dashboard.SelectSharedSession(e.SharedSession);
    }

    private async void OpenSelectedSharedSessionButtonOnClicked(object? sender, EventArgs e)
    {
        await OpenSharedSessionAsync(ViewModel.Dashboard.SelectedSharedSession);
    }

    /// <summary>
    /// Does nothing for a null session or while either this view or the view model reports an open
    /// already running. The session is selected before the open so it stays highlighted while work
    /// runs.
    /// </summary>
    private async Task OpenSharedSessionAsync(SharedSessionViewModel? sharedSession)
    {
        if (sharedSession is null)
        {
            return;
        }

        if (isOpeningSharedSession || ViewModel.Dashboard.IsOpeningSharedSession)
        {
            return;
        }

        ViewModel.Dashboard.SelectSharedSession(sharedSession);
        isOpeningSharedSession = true;
        try
        {
            var result = await ViewModel.Dashboard.OpenSharedSessionAsync(sharedSession);
            if (!result.IsSuccess)
            {
                await DisplayAlertAsync("Unable to Open Shared Session", result.Message, "OK");
                return;
            }

            // When the open imported a local copy, that session is selected and its detail shown.
            // Success is still reported in an alert, not a toast.
            if (!string.IsNullOrWhiteSpace(result.ImportedSessionId))
            {
                ViewModel.Dashboard.SelectSession(result.ImportedSessionId!, showDetail: true);
            }

            await DisplayAlertAsync("Shared Session Opened", result.Message, "OK");
        }
        finally
        {
            isOpeningSharedSession = false;
        }
    }

    private async void TeamSessionsSidebarOnSharedSessionOpenInBrowserRequested(
        object? sender,
        DashboardSharedSessionRequestedEventArgs e)
    {
        // Opening in the browser has no busy guard, so it can run while another cloud action is in
        // progress.
        var result = await ViewModel.Dashboard.OpenSharedSessionInBrowserAsync(e.SharedSession);
        if (!result.IsSuccess)
        {
            await DisplayAlertAsync("Unable to Open Shared Session", result.Message, "OK");
            return;
        }

        await ShowContextActionToastAsync(result.Message);
    }

    /// <summary>
    /// Archive and delete share isManagingSharedSession, so only one of them runs at a time. An
    /// archived session is restored and any other session is archived, and the failure title
    /// follows that direction.
    /// </summary>
    private async void TeamSessionsSidebarOnSharedSessionArchiveRequested(
        object? sender,
        DashboardSharedSessionRequestedEventArgs e)
    {
        if (isManagingSharedSession)
        {
            return;
        }

        var sharedSession = e.SharedSession;
        var shouldArchive = !sharedSession.IsArchived;
        isManagingSharedSession = true;
        try
        {
            var result = await ViewModel.Dashboard.ArchiveSharedSessionAsync(sharedSession, shouldArchive);
            if (!result.IsSuccess)
            {
                await DisplayAlertAsync(
                    shouldArchive ? "Unable to Archive Cloud Session" : "Unable to Restore Cloud Session",
                    result.Message,
                    "OK");
                return;
            }

            await ShowContextActionToastAsync(result.Message);
        }
        finally
        {
            isManagingSharedSession = false;
        }
    }

    private async void TeamSessionsSidebarOnSharedSessionDeleteRequested(
        object? sender,
        DashboardSharedSessionRequestedEventArgs e)
    {
        // The busy check happens before the confirmation, but the flag is set only after the user
        // confirms.
        if (isManagingSharedSession)
        {
            return;
        }

        var sharedSession = e.SharedSession;
        // Falls back to a generic label when the title is null or whitespace. Otherwise the title
        // is trimmed before it is quoted in the prompt.
        var label = string.IsNullOrWhiteSpace(sharedSession.Title)
            ? "this cloud session"
            : sharedSession.Title.Trim();
        var confirmed = await DisplayAlertAsync(
            "Delete Cloud Session",
            $"Delete cloud session '{label}' and its cloud files? This cannot be undone.",
            "Delete",
            "Cancel");
        if (!confirmed)
        {
            return;
        }

        isManagingSharedSession = true;
        try
        {
            var result = await ViewModel.Dashboard.DeleteSharedSessionAsync(sharedSession);
            if (!result.IsSuccess)
            {
                await DisplayAlertAsync("Unable to Delete Cloud Session", result.Message, "OK");
                return;
            }

            await ShowContextActionToastAsync(result.Message);
        }
        finally
        {
            isManagingSharedSession = false;
        }
    }

    private void TelemetryPanelOnLegendItemTapped(
        object? sender,
        SessionTelemetryLegendItemTappedEventArgs e)
    {
        // Does nothing when no session is selected.
        ViewModel.Dashboard.SelectedSession?.ToggleTelemetryLegendItem(e.Item);
    }

    /// <summary>
    /// The registry entry is created before the analysis starts, with a total of 2 and the token
    /// source's Cancel as its cancel action. The progress dialog appears only if the analysis is
    /// still running after 350 ms. For example, a run that ends in 100 ms wins Task.WhenAny, no
    /// dialog is shown, and only the toast appears.
    /// </summary>
    private async void TelemetryPanelOnAnalysisToggleRequested(
        object? sender,
        TelemetryAnalysisToggleRequestedEventArgs e)
    {
        var session = ViewModel.Dashboard.SelectedSession;
        if (session is null)
        {
            return;
        }

        var operationId = Guid.NewGuid().ToString("N");
        var operationTitle = e.Kind == TelemetryAnalysisKind.FpsDrop
            ? "Analyzing FPS Drops"
            : "Analyzing Memory Spikes";
        var initialStatus = e.Kind == TelemetryAnalysisKind.FpsDrop
            ? "Scanning telemetry for FPS drops..."
            : "Scanning telemetry for memory spikes...";
        // Disposed when the method returns, after the finally block has removed the registry entry
        // that holds its Cancel callback.
        using var operationCancellationTokenSource = new CancellationTokenSource();
        var operationProgressRegistry = Resolver.Resolve<IOperationProgressRegistry>();
        operationProgressRegistry.GetOrCreate(
            operationId,
            operationTitle,
            initialStatus,
            2,
            operationCancellationTokenSource.Cancel);
        var progress = new Progress<TelemetryAnalysisProgress>(
            update => operationProgressRegistry.Update(operationId, update.StatusText, update.CompletedCount, update.TotalCount));
        var routingService = Resolver.Resolve<IRoutingService>();
        // The analysis is started before the delay race, so the progress reports can reach the
        // registry while the dialog is still hidden.
        var toggleTask = session.ToggleTelemetryAnalysisAsync(e.Kind, progress, operationCancellationTokenSource.Token);
        var progressDialogShown = false;

        try
        {
            var completedTask = await Task.WhenAny(toggleTask, Task.Delay(350));
            if (!ReferenceEquals(completedTask, toggleTask))
            {
                await routingService.Execute(
                    AppLinkBuilder.Build(
                        NavigationRoute.OperationProgressDialog,
                        OperationProgressRouteParameters.BuildArguments(
                            operationId,
                            operationTitle,
                            initialStatus,
                            2),
                        "app.melreto.ai"));
                progressDialogShown = true;
            }

            // Awaited whether or not the dialog appeared. If the analysis throws, the finally
            // block still pops the dialog and removes the entry.
            var result = await toggleTask;
            await ShowContextActionToastAsync(result.Message);
        }
        finally
        {
            // Pops only a dialog this method pushed, so a fast run never pops an unrelated page.
            if (progressDialogShown)
            {
                await routingService.Execute(AppLinkBuilder.Build(NavigationRoute.Pop, host: "app.melreto.ai"));
            }

            operationProgressRegistry.Remove(operationId);
        }
    }

    /// <summary>
    /// The three chart selection handlers below ignore requests when no session is selected. Each
    /// selects the item with the probe moved to it and shows the matching detail section.
    /// </summary>
    private void MetricsChartOnAnnotationSelectionRequested(
        object? sender,
        TimelineAnnotationSelectionRequestedEventArgs e)
    {
        var session = ViewModel.Dashboard.SelectedSession;
        if (session is null)
        {
            return;
        }

        session.SelectAnnotation(e.AnnotationId, updateTimelineProbe: true);
        SelectSessionDetailSection(DashboardSessionDetailSection.Annotations);
    }

    private void MetricsChartOnVisualTreeSnapshotSelectionRequested(
        object? sender,
        TimelineVisualTreeSnapshotSelectionRequestedEventArgs e)
    {
        var session = ViewModel.Dashboard.SelectedSession;
        if (session is null)
        {
            return;
        }

        session.SelectVisualTreeSnapshot(e.SnapshotId, updateTimelineProbe: true);
        SelectSessionDetailSection(DashboardSessionDetailSection.VisualTrees);
    }

    private void MetricsChartOnArtifactSnapshotSelectionRequested(
        object? sender,
        TimelineArtifactSnapshotSelectionRequestedEventArgs e)
    {
        var session = ViewModel.Dashboard.SelectedSession;
        if (session is null)
        {
            return;
        }

        // Unlike the annotation and visual tree handlers, this one switches to the Artifacts
        // section before it selects the snapshot.
        SelectSessionDetailSection(DashboardSessionDetailSection.Artifacts);
        session.SelectArtifactSnapshot(e.SnapshotId, updateTimelineProbe: true);
    }

    private async void MetricsChartOnTelemetryAnalysisSelectionRequested(
        object? sender,
        TelemetryAnalysisSelectionRequestedEventArgs e)
    {
        var session = ViewModel.Dashboard.SelectedSession;
        // Needs the event to be found and returned as non-null, with the probe moved to it.
        // ShowTelemetryAnalysisEventAsync then selects it again without moving the probe.
        if (session is null || !session.TrySelectTelemetryAnalysisEvent(e.EventId, updateTimelineProbe: true, out var analysisEvent) || analysisEvent is null)
        {
            return;
        }

        await ShowTelemetryAnalysisEventAsync(session, analysisEvent);
    }

    /// <summary>
    /// Moves the probe to the clicked point first, then offers actions by session state. A
    /// read-only replay offers only Extract, and only with a range, and otherwise shows its hint. A
    /// live session offers only Add Annotation. Any other session adds Extract and both trim modes
    /// when a range exists.
    /// </summary>
    private async void MetricsChartOnAnnotationRequested(
        object? sender,
        TimelineAnnotationRequestedEventArgs e)
    {
        var session = ViewModel.Dashboard.SelectedSession;
        if (session is null)
        {
            return;
        }

        session.SetTimelineProbeTimestamp(e.FocusUtc);
        var actions = new List<string>();
        var hasRange = TryResolveTimelineSelectionRange(e, out var selectionStartUtc, out var selectionEndUtc);
        if (session.IsReadOnlyReplay)
        {
            if (hasRange)
            {
                actions.Add(TimelineActionExtractSession);
            }
            else
            {
                await DisplayAlertAsync("Read-only Replay", session.AnnotationInteractionHint, "OK");
                return;
            }
        }
        else if (session.IsLive)
        {
            actions.Add(TimelineActionAddAnnotation);
        }
        else
        {
            actions.Add(TimelineActionAddAnnotation);
            if (hasRange)
            {
                actions.Add(TimelineActionExtractSession);
                actions.Add(TimelineTrimRemoveSelected);
                actions.Add(TimelineTrimKeepSelected);
            }
        }

        // The chosen button text is matched against the same constants used to build the list.
        // Cancel or a dismissed sheet matches no case and does nothing.
        var action = await DialogsService.ActionSheetAsync(
            "Timeline Selection",
            "Cancel",
            null,
            buttons: actions);
        switch (action)
        {
            case TimelineActionAddAnnotation:
                SelectSessionDetailSection(DashboardSessionDetailSection.Annotations);
                // Gets the raw start and end from the event, not the sorted range that
                // TryResolveTimelineSelectionRange produces.
                await ShowAnnotationEditorAsync(session, e.StartUtc, e.EndUtc, addMode: true);
                break;
            case TimelineActionExtractSession:
                await ShowTimelineExtractSessionActionAsync(session, e);
                break;
            case TimelineTrimRemoveSelected:
                SelectSessionDetailSection(DashboardSessionDetailSection.Annotations);
                await ShowTimelineTrimActionAsync(session, e, SessionTimelineTrimMode.RemoveSelected);
                break;
            case TimelineTrimKeepSelected:
                SelectSessionDetailSection(DashboardSessionDetailSection.Annotations);
                await ShowTimelineTrimActionAsync(session, e, SessionTimelineTrimMode.KeepSelected);
                break;
        }
    }

    /// <summary>
    /// Checks again for a live session and a valid range even though the menu already filtered by
    /// them. The prompt shows the range in local time as HH:mm:ss, and the source session is left
    /// unchanged.
    /// </summary>
    private async Task ShowTimelineExtractSessionActionAsync(
        SessionViewModel session,
        TimelineAnnotationRequestedEventArgs e)
    {
        if (session.IsLive)
        {
            await DisplayAlertAsync("Extract Unavailable", "Stop the live session before extracting a capture slice.", "OK");
            return;
        }

        if (!TryResolveTimelineSelectionRange(e, out var startUtc, out var endUtc))
        {
            await DisplayAlertAsync("Select a Range", "Drag across the timeline before extracting a session.", "OK");
            return;
        }

        var confirmed = await DisplayAlertAsync(
            TimelineActionExtractSession,
            string.Format(
                "Create a new session from data captured between {0:HH:mm:ss} and {1:HH:mm:ss}? The original session will not be changed.",
                startUtc.ToLocalTime(),
                endUtc.ToLocalTime()),
            "Extract",
            "Cancel");
        if (!confirmed)
        {
            return;
        }

        var result = ViewModel.Dashboard.ExtractSessionTimelineRange(session, startUtc, endUtc, null);
        if (!result.IsSuccess)
        {
            await DisplayAlertAsync("Unable to Extract Session", result.Message, "OK");
            return;
        }

        await ViewModel.Tools.VisualTree.ShowToastAsync(result.Message);
    }

    /// <summary>
    /// Checks read-only replay, then a live session, then the range, each with its own alert,
    /// before asking for destructive confirmation. After a successful trim the probe returns to the
    /// clicked focus time.
    /// </summary>
    private async Task ShowTimelineTrimActionAsync(
        SessionViewModel session,
        TimelineAnnotationRequestedEventArgs e,
        SessionTimelineTrimMode mode)
    {
        if (session.IsReadOnlyReplay)
        {
            await DisplayAlertAsync("Read-only Replay", session.MetadataEditStatusText, "OK");
            return;
        }

        if (session.IsLive)
        {
            await DisplayAlertAsync("Trim Unavailable", "Stop the live session before trimming the capture.", "OK");
            return;
        }

        if (!TryResolveTimelineSelectionRange(e, out var startUtc, out var endUtc))
        {
            await DisplayAlertAsync("Select a Range", "Drag across the timeline before using the trim tool.", "OK");
            return;
        }

        if (!await ConfirmTimelineTrimAsync(mode, startUtc, endUtc))
        {
            return;
        }

        var result = ViewModel.Dashboard.TrimSessionTimeline(session, startUtc, endUtc, mode);
        if (!result.IsSuccess)
        {
            await DisplayAlertAsync($"Unable to {ResolveTimelineTrimActionText(mode)}", result.Message, "OK");
            return;
        }

        session.SetTimelineProbeTimestamp(e.FocusUtc);
    }

    /// <summary>
    /// The prompt lists what is deleted inside the range for RemoveSelected and outside it for
    /// KeepSelected. The accept button carries the action text.
    /// </summary>
    private async Task<bool> ConfirmTimelineTrimAsync(
        SessionTimelineTrimMode mode,
        DateTimeOffset startUtc,
        DateTimeOffset endUtc)
    {
        var actionText = ResolveTimelineTrimActionText(mode);
        var body = mode == SessionTimelineTrimMode.RemoveSelected
            ? $"Remove session data captured from {startUtc.ToLocalTime():HH:mm:ss} to {endUtc.ToLocalTime():HH:mm:ss}. Logs, screenshots, telemetry, timeline markers, and annotations in that range will be deleted. This cannot be undone."
            : $"Keep only session data captured from {startUtc.ToLocalTime():HH:mm:ss} to {endUtc.ToLocalTime():HH:mm:ss}. Logs, screenshots, telemetry, timeline markers, and annotations outside that range will be deleted. This cannot be undone.";

        return await DialogsService.DestructiveConfirmAsync(
            $"Confirm {actionText}",
            body,
            accept: actionText,
            cancel: "Cancel");
    }

    /// <summary>
    /// Reuses the menu constants, so the same wording appears in the action sheet, the confirmation
    /// title and button, and the failure title.
    /// </summary>
    private static string ResolveTimelineTrimActionText(SessionTimelineTrimMode mode)
    {
        return mode == SessionTimelineTrimMode.RemoveSelected
            ? TimelineTrimRemoveSelected
            : TimelineTrimKeepSelected;
    }

    /// <summary>
    /// Converts both ends to UTC, uses the start when there is no end, and swaps reversed ends. For
    /// example, 10:00:05 to 10:00:02 becomes 10:00:02 to 10:00:05 and returns true. A missing or
    /// equal end gives a zero-length range and returns false, with both outputs still set.
    /// </summary>
    private static bool TryResolveTimelineSelectionRange(
        TimelineAnnotationRequestedEventArgs e,
        out DateTimeOffset startUtc,
        out DateTimeOffset endUtc)
    {
        startUtc = e.StartUtc.ToUniversalTime();
        endUtc = e.EndUtc?.ToUniversalTime() ?? startUtc;
        if (endUtc < startUtc)
        {
            (startUtc, endUtc) = (endUtc, startUtc);
        }

        return endUtc > startUtc;
    }

    /// <summary>
    /// These flags report which detail section is active, for binding.
    /// </summary>
    public bool IsAnnotationsDetailSelected => selectedSessionDetailSection == DashboardSessionDetailSection.Annotations;

    public bool IsAnalysisDetailSelected => selectedSessionDetailSection == DashboardSessionDetailSection.Analysis;

    public bool IsLogsDetailSelected => selectedSessionDetailSection == DashboardSessionDetailSection.Logs;
}
