/*
 * Hosts one session's view model and turns the page's control events into view-model calls, route
 * navigations, a clipboard copy and timeline edits, while keeping the page Title in step with the
 * view model's TabTitle. A timeline request from the metrics chart first moves the timeline probe,
 * then offers an action sheet whose choices depend on whether the session is live and whether the
 * request spans a real time range. The extract and trim paths check those conditions again and ask
 * for confirmation before calling ISessionDataSource, which is resolved from the container at call
 * time. The only mutable page state is clipboardToastVersion, which overlapping toasts share so
 * that only the newest one hides the banner.
 */
using Melreto.Infrastructure.IOC;
using Melreto.Host;
using Melreto.Studio.Controls;
using Melreto.Studio.Mvvm;
using Melreto.Studio.Navigation;
using Melreto.Studio.Services;
using Melreto.Studio.Routing;
using Melreto.Studio.ViewModels;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using System.ComponentModel;

namespace Melreto.Studio.Pages;

internal sealed partial class ClientSessionPage : ContentPage
{
    /// <summary>
    /// How long a toast stays visible before ShowClipboardToastAsync tries to hide it.
    /// </summary>
    private static readonly TimeSpan ClipboardToastDisplayInterval = TimeSpan.FromSeconds(3);
    /// <summary>
    /// These labels are what the action sheet returns, so the switch in
    /// MetricsChartOnAnnotationRequested matches on them. The trim labels also serve as the confirm
    /// button text and as part of dialog titles through ResolveTimelineTrimActionText.
    /// </summary>
    private const string TimelineActionAddAnnotation = "Add Annotation";
    private const string TimelineActionExtractSession = "Extract Session";
    private const string TimelineTrimRemoveSelected = "Remove Selected";
    private const string TimelineTrimKeepSelected = "Keep Selected";
    private readonly SessionViewModel sessionViewModel;
    private readonly IRoutingService routingService;
    /// <summary>
    /// Incremented once per toast; each toast keeps its own number and hides the banner only if no
    /// newer toast has started since.
    /// </summary>
    private int clipboardToastVersion;

    /// <summary>
    /// Resolved from the container on every access rather than injected through the constructor.
    /// </summary>
    private static IStudioDialogsService DialogsService
        => Resolver.Resolve<IStudioDialogsService>();

    public ClientSessionPage(SessionViewModel sessionViewModel, IRoutingService routingService)
    {
        InitializeComponent();
        this.sessionViewModel = sessionViewModel ?? throw new ArgumentNullException(nameof(sessionViewModel));
        this.routingService = routingService ?? throw new ArgumentNullException(nameof(routingService));
        this.BindViewModel(this.sessionViewModel);
        // Set once here because the handler below only reacts to later changes of TabTitle.
        Title = this.sessionViewModel.TabTitle;
        this.sessionViewModel.PropertyChanged += SessionViewModelOnPropertyChanged;
    }

    private void SessionViewModelOnPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // The comparison is ordinal, and changes to any other property are ignored.
        if (string.Equals(e.PropertyName, nameof(SessionViewModel.TabTitle), StringComparison.Ordinal))
        {
            Title = sessionViewModel.TabTitle;
        }
    }

    private async void ViewDevicePropertiesButtonOnClicked(object? sender, EventArgs e)
    {
        // Builds an app link carrying the session id as the "sessionId" argument, then routes it
        // as an in-app request.
        var launchUri = AppLinkBuilder.Build(
            NavigationRoute.DeviceProperties,
            new RouteArgument("sessionId", sessionViewModel.SessionId));
        await routingService.Execute(
            launchUri,
            NavigationRequestSource.InApp,
            cancellationToken: default);
    }

    private async void CopySessionCoreDetailsButtonOnClicked(object? sender, EventArgs e)
    {
        // The catch also covers the toast, so any exception from building the text, writing the
        // clipboard or showing the toast ends in the same alert.
        try
        {
            await Clipboard.Default.SetTextAsync(sessionViewModel.BuildCoreAppDetailsClipboardText());
            await ShowClipboardToastAsync("Copied session, app, device, and storage details.");
        }
        catch
        {
            await DisplayAlertAsync(
                "Unable to Copy Session Details",
                "Could not copy the session details.",
                "OK");
        }
    }

    private async void SessionArchiveBreakdownRequested(object? sender, EventArgs e)
    {
        // The breakdown page gets the same view model instance and is pushed modally with no
        // animation.
        await Navigation.PushModalAsync(new SessionArchiveBreakdownPage(sessionViewModel), false);
    }

    private void TelemetryPanelOnLegendItemTapped(object? sender, SessionTelemetryLegendItemTappedEventArgs e)
    {
        sessionViewModel.ToggleTelemetryLegendItem(e.Item);
    }

    private async Task ShowClipboardToastAsync(string message)
    {
        // Example: a second copy within three seconds raises the counter from 1 to 2, so the first
        // toast wakes with 1, sees 2, and leaves the newer message on screen.
        var currentVersion = Interlocked.Increment(ref clipboardToastVersion);
        clipboardToastLabel.Text = message;
        clipboardToast.IsVisible = true;

        await Task.Delay(ClipboardToastDisplayInterval);

        if (currentVersion != Volatile.Read(ref clipboardToastVersion))
        {
            return;
        }

        // Reached only by the latest toast; it hides the banner and clears its text.
        clipboardToast.IsVisible = false;
        clipboardToastLabel.Text = string.Empty;
    }

    private void MetricsChartOnAnnotationSelectionRequested(object? sender, TimelineAnnotationSelectionRequestedEventArgs e)
    {
        // The chart selection handlers all ask the view model to move the timeline probe to the
        // chosen item as well.
        sessionViewModel.SelectAnnotation(e.AnnotationId, updateTimelineProbe: true);
    }

    private void MetricsChartOnVisualTreeSnapshotSelectionRequested(
        object? sender,
        TimelineVisualTreeSnapshotSelectionRequestedEventArgs e)
    {
        sessionViewModel.SelectVisualTreeSnapshot(e.SnapshotId, updateTimelineProbe: true);
    }

    private void MetricsChartOnArtifactSnapshotSelectionRequested(
        object? sender,
        TimelineArtifactSnapshotSelectionRequestedEventArgs e)
    {
        sessionViewModel.SelectArtifactSnapshot(e.SnapshotId, updateTimelineProbe: true);
    }

    private async void MetricsChartOnAnnotationRequested(object? sender, TimelineAnnotationRequestedEventArgs e)
    {
        // The probe moves before the sheet opens, so it stays moved even if the user cancels.
        sessionViewModel.SetTimelineProbeTimestamp(e.FocusUtc);

        var hasSelection = TryResolveTimelineSelectionRange(e, out var selectionStartUtc, out var selectionEndUtc);
        var actions = new List<string> { TimelineActionAddAnnotation };
        // Extract and trim are offered only for a non-live session with a selection of nonzero
        // length. Otherwise the sheet holds Add Annotation alone.
        if (!sessionViewModel.IsLive && hasSelection)
        {
            actions.Add(TimelineActionExtractSession);
            actions.Add(TimelineTrimRemoveSelected);
            actions.Add(TimelineTrimKeepSelected);
        }

        var action = await DisplayActionSheetAsync(
            "Timeline Selection",
            "Cancel",
            null,
            actions.ToArray());

        // Cancel, or any result that matches none of the labels, falls through every case and does
        // nothing.
        switch (action)
        {
            case TimelineActionAddAnnotation:
                // The editor receives the raw event times, not the swapped UTC range, so an end
                // earlier than the start is dropped by NormalizeAnnotationEndUtc.
                await ShowAnnotationEditorAsync(e.StartUtc, e.EndUtc);
                break;
            case TimelineActionExtractSession:
                await ShowTimelineExtractSessionActionAsync(e);
                break;
            case TimelineTrimRemoveSelected:
                await ShowTimelineTrimActionAsync(e, SessionTimelineTrimMode.RemoveSelected);
                break;
            case TimelineTrimKeepSelected:
                await ShowTimelineTrimActionAsync(e, SessionTimelineTrimMode.KeepSelected);
                break;
        }
    }

    private async Task ShowTimelineExtractSessionActionAsync(TimelineAnnotationRequestedEventArgs e)
    {
        // These checks repeat the sheet's conditions, so the method refuses by itself when the
        // session is live or has no range.
        if (sessionViewModel.IsLive)
        {
            await DisplayAlertAsync(
                "Extract Unavailable",
                "Stop the live session before extracting a capture slice.",
                "OK");
            return;
        }

        if (!TryResolveTimelineSelectionRange(e, out var startUtc, out var endUtc))
        {
            await DisplayAlertAsync(
                "Select a Range",
                "Drag across the timeline before extracting a session.",
                "OK");
            return;
        }

        // The prompt shows local HH:mm:ss times, while the data source receives the UTC range.
        var confirmExtract = await DisplayAlertAsync(
            TimelineActionExtractSession,
            $"Create a new session from data captured between {startUtc.ToLocalTime():HH:mm:ss} and {endUtc.ToLocalTime():HH:mm:ss}? The original session will not be changed.",
            "Extract",
            "Cancel");
        if (!confirmExtract)
        {
            return;
        }

        // The call is synchronous; its Message is shown as an error alert on failure and as a
        // toast on success.
        var extractionResult = Resolver.Resolve<ISessionDataSource>().ExtractSessionTimelineRange(
            sessionViewModel.SessionId,
            startUtc,
            endUtc);
        if (!extractionResult.IsSuccess)
        {
            await DisplayAlertAsync(
                "Unable to Extract Session",
                extractionResult.Message,
                "OK");
            return;
        }

        // Success reuses the clipboard toast, so it shares the version counter with clipboard
        // copies.
        await ShowClipboardToastAsync(extractionResult.Message);
    }

    private async Task ShowTimelineTrimActionAsync(
        TimelineAnnotationRequestedEventArgs e,
        SessionTimelineTrimMode trimMode)
    {
        if (sessionViewModel.IsLive)
        {
            await DisplayAlertAsync(
                "Trim Unavailable",
                "Stop the live session before trimming the capture.",
                "OK");
            return;
        }

        if (!TryResolveTimelineSelectionRange(e, out var startUtc, out var endUtc))
        {
            await DisplayAlertAsync(
                "Select a Range",
                "Drag across the timeline before using the trim tool.",
                "OK");
            return;
        }

        // Nothing is trimmed unless the destructive confirmation returns true.
        if (!await ConfirmTimelineTrimAsync(trimMode, startUtc, endUtc))
        {
            return;
        }

        var trimResult = Resolver.Resolve<ISessionDataSource>().TrimSessionTimeline(
            sessionViewModel.SessionId,
            startUtc,
            endUtc,
            trimMode);
        if (!trimResult.IsSuccess)
        {
            await DisplayAlertAsync(
                "Unable to " + ResolveTimelineTrimActionText(trimMode),
                trimResult.Message,
                "OK");
            return;
        }

        // After a successful trim the probe is set again to the request's focus time.
        sessionViewModel.SetTimelineProbeTimestamp(e.FocusUtc);
    }

    private async Task<bool> ConfirmTimelineTrimAsync(
        SessionTimelineTrimMode trimMode,
        DateTimeOffset startUtc,
        DateTimeOffset endUtc)
    {
        var actionText = ResolveTimelineTrimActionText(trimMode);
        // RemoveSelected deletes data inside the range; any other mode keeps only the inside and
        // deletes the rest.
        var message = trimMode == SessionTimelineTrimMode.RemoveSelected
            ? $"Remove session data captured from {startUtc.ToLocalTime():HH:mm:ss} to {endUtc.ToLocalTime():HH:mm:ss}. Logs, screenshots, telemetry, timeline markers, and annotations in that range will be deleted. This cannot be undone."
            : $"Keep only session data captured from {startUtc.ToLocalTime():HH:mm:ss} to {endUtc.ToLocalTime():HH:mm:ss}. Logs, screenshots, telemetry, timeline markers, and annotations outside that range will be deleted. This cannot be undone.";

        return await DialogsService.DestructiveConfirmAsync(
            "Confirm " + actionText,
            message,
            actionText,
            "Cancel");
    }

    private static string ResolveTimelineTrimActionText(SessionTimelineTrimMode trimMode)
    {
        // Every mode other than RemoveSelected maps to the Keep Selected label.
        return trimMode == SessionTimelineTrimMode.RemoveSelected
            ? TimelineTrimRemoveSelected
            : TimelineTrimKeepSelected;
    }

    private Task ShowAnnotationEditorAsync(DateTimeOffset startUtc, DateTimeOffset? endUtc)
    {
        var route = AppLinkBuilder.Build(
            NavigationRoute.SessionAnnotationDialog,
            SessionAnnotationRouteParameters.BuildCreateArguments(
                sessionViewModel.SessionId,
                startUtc,
                NormalizeAnnotationEndUtc(startUtc, endUtc),
                true),
            "app.sessions.example");
        return routingService.Execute(route, NavigationRequestSource.InApp, cancellationToken: default);
    }

    private static DateTimeOffset? NormalizeAnnotationEndUtc(DateTimeOffset startUtc, DateTimeOffset? endUtc)
    {
        // The end time is kept only when it is strictly after the start. Example: start 10:00 with
        // end 10:00 or 09:58 gives null, and with end 10:03 it gives 10:03.
        return endUtc.HasValue && endUtc.Value > startUtc ? endUtc.Value : null;
    }

    private static bool TryResolveTimelineSelectionRange(
        TimelineAnnotationRequestedEventArgs e,
        out DateTimeOffset startUtc,
        out DateTimeOffset endUtc)
    {
        // Both ends are converted to UTC before comparing, so offsets do not affect the ordering.
        startUtc = e.StartUtc.ToUniversalTime();
        // A missing end becomes the start, which gives a zero-length range.
        endUtc = e.EndUtc?.ToUniversalTime() ?? startUtc;
        // A backward drag is swapped. Example: start 10:05 and end 10:02 become 10:02 to 10:05.
        if (endUtc < startUtc)
        {
            (startUtc, endUtc) = (endUtc, startUtc);
        }

        // A zero-length range still fills both outputs but returns false, which hides extract and
        // trim in the sheet and makes the extract and trim methods show "Select a Range".
        return endUtc > startUtc;
    }
}
