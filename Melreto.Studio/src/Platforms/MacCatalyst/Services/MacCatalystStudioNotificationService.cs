/*
 * Shows local notifications on Mac Catalyst through UNUserNotificationCenter. It installs a
 * foreground delegate and asks for alert and sound permission at most once per service instance.
 * ShowAsync checks its arguments, runs initialization, then awaits the shared authorization task.
 * If permission is not granted it returns quietly. The delegate assignment and the callback-based
 * center calls run on the main thread, and each callback completes a task that the caller awaits.
 */
using Melreto.Studio.Services;
using Microsoft.Maui.ApplicationModel;
using Foundation;
using UserNotifications;

namespace Melreto.Studio.Platforms.MacCatalyst.Services;

internal sealed class MacCatalystStudioNotificationService : IStudioNotificationService
{
    private readonly object gate = new();
    /// <summary>
    /// Static, so every instance and RequestAuthorizationAsync assign this same delegate object to
    /// the center.
    /// </summary>
    private static readonly UNUserNotificationCenterDelegate NotificationDelegate = new ForegroundNotificationDelegate();
    private bool initialized;
    /// <summary>
    /// Created lazily under gate and then reused, so the permission request runs once per instance
    /// and its result, including false, is kept for later calls.
    /// </summary>
    private Task<bool>? authorizationTask;

    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        var shouldInitialize = false;
        // Only the first caller reaches the delegate assignment; later or concurrent callers
        // return at once.
        lock (gate)
        {
            if (initialized)
            {
                return;
            }

            initialized = true;
            shouldInitialize = true;
        }

        if (!shouldInitialize)
        {
            return;
        }

        await MainThread.InvokeOnMainThreadAsync(() =>
        {
            UNUserNotificationCenter.Current.Delegate = NotificationDelegate;
        });
    }

    public async Task ShowAsync(
        string identifier,
        string title,
        string body,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(identifier);
        ArgumentException.ThrowIfNullOrWhiteSpace(title);
        ArgumentException.ThrowIfNullOrWhiteSpace(body);

        await InitializeAsync(cancellationToken);
        // Denied or failed authorization ends the call without an error, so callers cannot tell a
        // suppressed notification from a shown one.
        if (!await EnsureAuthorizationAsync())
        {
            return;
        }

        await MainThread.InvokeOnMainThreadAsync(async () =>
        {
            var content = new UNMutableNotificationContent
            {
                Title = title,
                Body = body,
                Sound = UNNotificationSound.Default
            };

            // A null trigger asks the center to deliver the notification immediately.
            var request = UNNotificationRequest.FromIdentifier(identifier, content, null);
            var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            // Removing any pending request with the same identifier first makes a repeat
            // identifier replace the earlier request rather than add another.
            UNUserNotificationCenter.Current.RemovePendingNotificationRequests([identifier]);
            UNUserNotificationCenter.Current.AddNotificationRequest(request, error =>
            {
                if (error is not null)
                {
                    tcs.TrySetException(new InvalidOperationException(error.LocalizedDescription));
                    return;
                }

                tcs.TrySetResult();
            });

            // Cancellation only stops the wait; a request already handed to the center is not
            // withdrawn.
            using var registration = cancellationToken.Register(() => tcs.TrySetCanceled(cancellationToken));
            await tcs.Task;
        });
    }

    private async Task<bool> EnsureAuthorizationAsync()
    {
        Task<bool> task;
        lock (gate)
        {
            authorizationTask ??= MainThread.InvokeOnMainThreadAsync(RequestAuthorizationAsync);
            task = authorizationTask;
        }

        return await task;
    }

    private static async Task<bool> RequestAuthorizationAsync()
    {
        UNUserNotificationCenter.Current.Delegate = NotificationDelegate;
        var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        UNUserNotificationCenter.Current.RequestAuthorization(
            UNAuthorizationOptions.Alert | UNAuthorizationOptions.Sound,
            (granted, error) =>
            {
                if (error is not null)
                {
                    // Errors become false rather than exceptions, and because the task is cached,
                    // every later ShowAsync call also returns without showing anything.
                    tcs.TrySetResult(false);
                    return;
                }

                tcs.TrySetResult(granted);
            });

        return await tcs.Task;
    }

    internal sealed class ForegroundNotificationDelegate : UNUserNotificationCenterDelegate
    {
        public override void WillPresentNotification(
            UNUserNotificationCenter center,
            UNNotification notification,
            Action<UNNotificationPresentationOptions> completionHandler)
        {
            // Asking for banner, list and sound lets notifications appear while the app is in the
            // foreground.
            completionHandler(
                UNNotificationPresentationOptions.Sound |
                UNNotificationPresentationOptions.List |
                UNNotificationPresentationOptions.Banner);
        }
    }
}
