/*
 * Shows a modal confirmation sheet for a destructive action and reports the user's choice through
 * an awaitable boolean task. The constructor fills the texts, using defaults when they are blank,
 * and appearing fades and slides the sheet in. The close, cancel, back and confirm paths all go
 * through CloseAsync, which fades out, pops the page if it is still modal, and then completes the
 * task. If the page disappears without CloseAsync, the task completes with false.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;

namespace Melreto.Studio.Pages;

internal sealed partial class DestructiveConfirmationPage : Microsoft.Maui.Controls.ContentPage
{
    /// <summary>
    /// Continuations run asynchronously, so callers awaiting Completion do not run inline inside
    /// Complete.
    /// </summary>
    private readonly TaskCompletionSource<bool> completionSource =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Set when CloseAsync starts. Repeated taps are then ignored, and OnDisappearing does not
    /// report false during the pop.
    /// </summary>
    private bool isClosing;
    private bool hasCompleted;

    public DestructiveConfirmationPage(
        string title,
        string message,
        string accept,
        string cancel)
    {
        InitializeComponent();

        headerView.Title = NormalizeText(title, "Confirm Action");
        messageLabel.Text = NormalizeText(message, string.Empty);

        cancelButton.Text = NormalizeText(cancel, "Cancel");
        cancelButton.SemanticDescription = cancelButton.Text;

        confirmButton.Text = NormalizeText(accept, "Confirm");
        confirmButton.SemanticDescription =
            confirmButton.Text + ". This action cannot be undone.";
    }

    public Task<bool> Completion => completionSource.Task;

    protected override async void OnAppearing()
    {
        base.OnAppearing();

        // Defers the animation until after OnAppearing has returned.
        await Task.Yield();

        sheetBorder.Opacity = 0;
        sheetBorder.TranslationY = 8;

        await Task.WhenAll(
            sheetBorder.FadeToAsync(1, 140, Easing.CubicOut),
            sheetBorder.TranslateToAsync(0, 0, 140, Easing.CubicOut));
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();

        if (!isClosing)
        {
            Complete(false);
        }
    }

    protected override bool OnBackButtonPressed()
    {
        // Returning true blocks the default back navigation, and the page closes itself with false
        // instead.
        _ = CloseAsync(false);

        return true;
    }

    private async void CloseButtonOnClicked(object? sender, EventArgs e)
    {
        await CloseAsync(false);
    }

    private async void CancelButtonOnClicked(object? sender, EventArgs e)
    {
        await CloseAsync(false);
    }

    private async void ConfirmButtonOnClicked(object? sender, EventArgs e)
    {
        await CloseAsync(true);
    }

    private async Task CloseAsync(bool result)
    {
        if (isClosing)
        {
            return;
        }

        isClosing = true;

        try
        {
            await sheetBorder.FadeToAsync(0, 100, Easing.CubicIn);

            if (Navigation.ModalStack.Contains(this))
            {
                await Navigation.PopModalAsync(animated: false);
            }
        }
        finally
        {
            // Runs even if the fade or the pop throws, so Completion always resolves.
            Complete(result);
        }
    }

    private void Complete(bool result)
    {
        if (hasCompleted)
        {
            return;
        }

        hasCompleted = true;
        completionSource.TrySetResult(result);
    }

    private static string NormalizeText(
        string? value,
        string fallback)
    {
        // For example, "  Delete " becomes "Delete", while "   " or null gives the fallback.
        return string.IsNullOrWhiteSpace(value)
            ? fallback
            : value.Trim();
    }
}
