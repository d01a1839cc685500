/*
 * Listens to three HostRuntime events and turns the pairing, session-start and clipboard-image
 * cases into desktop notifications through IStudioNotificationService. InitializeAsync has to run
 * first: it initializes the notification service and then attaches the handlers, guarded by the
 * subscribed flag, which Dispose clears as it detaches the same handlers. Each handler keeps one
 * or two event kinds and builds a notification identifier from the app or session id. It also
 * resolves a display name through the known apps source, falling back to the raw id. Show starts
 * the send without waiting for it, so the thread that raised the event is not held.
 */
using Melreto.Host;
using Melreto.Studio.Logging;

namespace Melreto.Studio.Services;

/// <summary>
/// Turns host runtime events that matter while the Studio is in the background (an app paired or
/// refused, a live session started, a clipboard image received) into desktop notifications.
/// </summary>
internal sealed class StudioNotificationCoordinator(
    HostRuntime hostRuntime,
    IKnownAppsDataSource knownAppsDataSource,
    IStudioNotificationService notificationService) : IStudioNotificationCoordinator
{
    private static readonly ILogger log = Logger.Create();
    /// <summary>
    /// Set by InitializeAsync and cleared by Dispose, so calls made one after another attach the
    /// handlers once and detach them only if they are attached.
    /// </summary>
    private bool subscribed;

    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        // Runs before the subscribed check, so every call initializes the service again. The
        // handlers are attached only after this await completes, so no event reaches Show before
        // the first initialization finishes.
        await notificationService.InitializeAsync(cancellationToken);
        if (subscribed)
        {
            return;
        }

        subscribed = true;
        hostRuntime.PairingEventOccurred += HostRuntimeOnPairingEventOccurred;
        hostRuntime.SessionCaptureEventOccurred += HostRuntimeOnSessionCaptureEventOccurred;
        hostRuntime.SessionTransferEventOccurred += HostRuntimeOnSessionTransferEventOccurred;
    }

    public void Dispose()
    {
        if (!subscribed)
        {
            return;
        }

        subscribed = false;
        hostRuntime.PairingEventOccurred -= HostRuntimeOnPairingEventOccurred;
        hostRuntime.SessionCaptureEventOccurred -= HostRuntimeOnSessionCaptureEventOccurred;
        hostRuntime.SessionTransferEventOccurred -= HostRuntimeOnSessionTransferEventOccurred;
    }

    private void HostRuntimeOnPairingEventOccurred(object? sender, HostRuntimePairingEvent e)
    {
        // Kinds other than Paired and Rejected fall through the switch without a notification.
        switch (e.Kind)
        {
            case HostRuntimePairingEventKind.Paired:
                Show($"pairing-{e.AppId}", "App Paired", $"{ResolveAppName(e.AppId)} is now paired with Melreto Studio.");
                break;
            case HostRuntimePairingEventKind.Rejected:
                // Both cases use the same "pairing-{AppId}" identifier for one app. The refusal
                // text is e.Message appended as it is, after the resolved name.
                Show($"pairing-{e.AppId}", "Pairing Refused", $"{ResolveAppName(e.AppId)}: {e.Message}");
                break;
        }
    }

    private void HostRuntimeOnSessionCaptureEventOccurred(object? sender, HostRuntimeSessionCaptureEvent e)
    {
        if (e.Kind == HostRuntimeSessionCaptureEventKind.Registered)
        {
            // The identifier is keyed by session rather than app: a session id "abc" gives
            // "session-abc".
            Show($"session-{e.SessionId}", "Live Session Started", $"{ResolveAppName(e.AppId)} started a live session.");
        }
    }

    private void HostRuntimeOnSessionTransferEventOccurred(object? sender, HostRuntimeSessionTransferEvent e)
    {
        if (e.Kind == HostRuntimeSessionTransferKind.RemoteClipboardImageReceived)
        {
            Show($"clipboard-{e.SessionId}", "Image Received", $"{ResolveAppName(e.AppId)} sent a clipboard image to the session.");
        }
    }

    /// <summary>
    /// For example, if TryGet finds an app named "Shop", the result is "Shop". If the lookup fails
    /// or the name is null or blank, the id itself, such as "app-1", is shown.
    /// </summary>
    private string ResolveAppName(string appId)
        => knownAppsDataSource.TryGet(appId, out var app) && !string.IsNullOrWhiteSpace(app?.Name) ? app.Name : appId;

    /// <summary>
    /// Runtime events arrive on link threads; the notification is sent without waiting and a failure
    /// is only logged.
    /// </summary>
    private void Show(string identifier, string title, string body)
    {
        // The discarded task cannot fault, because ShowCoreAsync catches every exception. The
        // handler returns as soon as ShowAsync first yields.
        _ = ShowCoreAsync();

        async Task ShowCoreAsync()
        {
            try
            {
                await notificationService.ShowAsync(identifier, title, body);
            }
            catch (Exception exception)
            {
                // Only the exception message is logged, at Info level, so no stack trace is kept.
                log.Info($"studio_notification_failed identifier={identifier} reason={exception.Message}");
            }
        }
    }
}
