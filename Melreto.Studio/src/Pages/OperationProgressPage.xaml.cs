/*
 * Shows a running operation's progress from a shared OperationProgressState, redrawing the title,
 * status, bar, count and cancel button each time the state raises Changed. Both the cancel button
 * and the back button call RequestCancel. The page subscribes and draws once in its constructor,
 * and unsubscribes when its handler is removed.
 */
using System;
using Melreto.Studio.Services;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;

namespace Melreto.Studio.Pages;

internal sealed partial class OperationProgressPage : ContentPage
{
    private readonly OperationProgressState progressState;

    public OperationProgressPage(OperationProgressState progressState)
    {
        this.progressState = progressState ??
            throw new ArgumentNullException(nameof(progressState));

        InitializeComponent();

        this.progressState.Changed += ProgressStateOnChanged;
        ApplyState();
    }

    protected override void OnHandlerChanging(HandlerChangingEventArgs args)
    {
        // A null new handler means the page is being detached, so unsubscribing stops the state
        // from keeping it referenced.
        if (args.NewHandler is null)
        {
            progressState.Changed -= ProgressStateOnChanged;
        }

        base.OnHandlerChanging(args);
    }

    private void ProgressStateOnChanged(object? sender, EventArgs eventArgs)
    {
        ApplyState();
    }

    private void ApplyState()
    {
        // Changed may be raised off the UI thread, so the method re-queues itself on the
        // dispatcher before touching controls.
        if (Dispatcher.IsDispatchRequired)
        {
            Dispatcher.Dispatch(ApplyState);
            return;
        }

        var snapshot = progressState.Snapshot();
        titleLabel.Text = progressState.Title;
        statusLabel.Text = string.IsNullOrWhiteSpace(snapshot.StatusText)
            ? "Working..."
            : snapshot.StatusText.Trim();

        var total = Math.Max(0, snapshot.TotalCount);
        // Clamping keeps the bar within 0 to 1: total 10 and completed 12 gives "10 of 10" and
        // 1.0, and a negative total counts as 0, which empties the bar and the count text.
        var completed = Math.Max(0, Math.Min(snapshot.CompletedCount, total));
        progressBar.Progress = total == 0
            ? 0d
            : (double)completed / total;
        progressLabel.Text = total == 0
            ? string.Empty
            : $"{completed} of {total}";

        cancelButton.IsVisible = snapshot.CanCancel;
        cancelButton.IsEnabled =
            snapshot.CanCancel &&
            !snapshot.IsCancellationRequested;
        cancelButton.Text = snapshot.IsCancellationRequested
            ? "Cancelling..."
            : "Cancel";
        cancelButton.SemanticDescription = snapshot.IsCancellationRequested
            ? "Cancellation requested."
            : "Cancel this operation.";
    }

    protected override bool OnBackButtonPressed()
    {
        progressState.RequestCancel();
        // Returning true swallows the back press, so the page stays and cancellation is requested
        // instead.
        return true;
    }

    private void CancelButtonOnClicked(object? sender, EventArgs eventArgs)
    {
        progressState.RequestCancel();
    }
}
