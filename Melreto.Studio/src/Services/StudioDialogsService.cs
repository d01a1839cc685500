/*
 * Shows alerts, confirmations, action sheets, text prompts and a modal destructive confirmation on
 * whichever page is currently visible. Each public method hands a page callback to
 * OnCurrentPageAsync. That method checks the cancellation token once, then runs the callback on
 * the main thread, either directly or through MainThread.InvokeOnMainThreadAsync. The target page
 * comes from ResolveCurrentPage, which starts at a window's root page and lets ResolveVisiblePage
 * descend through modals, flyouts, navigation pages and tabs. The token is never passed to the
 * dialog itself, so it has no effect once a dialog is up.
 */
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Melreto.Studio.Navigation;

namespace Melreto.Studio.Services;

internal sealed class StudioDialogsService(INavigationService navigationService)
    : IStudioDialogsService
{
    /// <summary>
    /// Failing at construction means ResolveCurrentPage can read the navigation service's window
    /// without a null check.
    /// </summary>
    private readonly INavigationService navigationService =
        navigationService ?? throw new ArgumentNullException(nameof(navigationService));

    public Task AlertAsync(
        string title,
        string message,
        string cancel = "OK",
        CancellationToken cancellationToken = default)
        => OnCurrentPageAsync(
            page => page.DisplayAlertAsync(title, message, cancel),
            cancellationToken);

    /// <summary>
    /// The returned bool comes straight from the two-button alert: true when the accept button is
    /// chosen.
    /// </summary>
    public Task<bool> ConfirmAsync(
        string title,
        string message,
        string accept,
        string cancel,
        CancellationToken cancellationToken = default)
        => OnCurrentPageAsync(
            page => page.DisplayAlertAsync(title, message, accept, cancel),
            cancellationToken);

    public Task<bool> DestructiveConfirmAsync(
        string title,
        string message,
        string accept,
        string cancel,
        CancellationToken cancellationToken = default)
        => OnCurrentPageAsync(async page =>
        {
            // A custom page is used instead of a built-in alert, and its result arrives through
            // the page's Completion task.
            var confirmationPage = new Melreto.Studio.Pages.DestructiveConfirmationPage(
                title,
                message,
                accept,
                cancel);
            // The modal is pushed through the resolved visible page's Navigation, so it stacks
            // above any modal already showing.
            await page.Navigation.PushModalAsync(confirmationPage, animated: false);
            // Completion is awaited inside the callback, so the returned task finishes only when
            // the confirmation page completes, not when it is pushed.
            return await confirmationPage.Completion;
        }, cancellationToken);

    public Task<string?> ActionSheetAsync(
        string? title,
        string? cancel,
        string? destruction,
        IEnumerable<string> buttons,
        CancellationToken cancellationToken = default)
        => OnCurrentPageAsync(
            page => page.DisplayActionSheetAsync(title, cancel, destruction, buttons.ToArray()),
            cancellationToken);

    /// <summary>
    /// maxLength defaults to -1 and keyboard to null, and both are passed through unchanged. The
    /// values are passed positionally in DisplayPromptAsync's order, which puts initialValue last.
    /// </summary>
    public Task<string?> PromptAsync(
        string title,
        string message,
        string accept,
        string cancel,
        string? placeholder = null,
        string? initialValue = null,
        int maxLength = -1,
        Keyboard? keyboard = null,
        CancellationToken cancellationToken = default)
        => OnCurrentPageAsync(
            page => page.DisplayPromptAsync(
                title,
                message,
                accept,
                cancel,
                placeholder,
                maxLength,
                keyboard,
                initialValue),
            cancellationToken);

    private async Task OnCurrentPageAsync(
        Func<Page, Task> action,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(action);
        // Cancellation is checked only here, before any thread switch or page lookup.
        cancellationToken.ThrowIfCancellationRequested();

        // The page is resolved inside the callback in both branches, so the modal stack and
        // current pages are read on the main thread.
        if (MainThread.IsMainThread)
        {
            await action(ResolveCurrentPage());
            return;
        }

        await MainThread.InvokeOnMainThreadAsync(() => action(ResolveCurrentPage()));
    }

    /// <summary>
    /// This generic twin of the overload above returns the dialog's result. Its checks and
    /// threading are the same.
    /// </summary>
    private async Task<TResult> OnCurrentPageAsync<TResult>(
        Func<Page, Task<TResult>> action,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(action);
        cancellationToken.ThrowIfCancellationRequested();

        if (MainThread.IsMainThread)
        {
            return await action(ResolveCurrentPage());
        }

        return await MainThread.InvokeOnMainThreadAsync(() => action(ResolveCurrentPage()));
    }

    private Page ResolveCurrentPage()
    {
        // The navigation service's window is tried first. Otherwise the first application window
        // with a page is used: with two windows where only the second has a page, the second one
        // is chosen.
        var rootPage = navigationService.Window?.Page
            ?? Application.Current?.Windows.FirstOrDefault(window => window.Page is not null)?.Page;
        return rootPage is null
            ? throw new InvalidOperationException("No active page is available to present dialogs.")
            : ResolveVisiblePage(rootPage);
    }

    private static Page ResolveVisiblePage(Page page)
    {
        // The topmost modal wins, since it covers everything beneath it; recursion handles modals
        // that themselves host navigation or tabs. A modal's own navigation lists the same window
        // modal stack, itself on top, so the recursion stops there.
        var modalPage = page.Navigation.ModalStack.LastOrDefault();
        if (modalPage is not null && !ReferenceEquals(modalPage, page))
        {
            return ResolveVisiblePage(modalPage);
        }

        // An open flyout takes precedence over the detail. For example, a FlyoutPage with
        // IsPresented true resolves into its Flyout even when the Detail is a NavigationPage. Any
        // other page type ends the descent and is returned as is.
        return page switch
        {
            FlyoutPage flyoutPage when flyoutPage.IsPresented && flyoutPage.Flyout is not null =>
                ResolveVisiblePage(flyoutPage.Flyout),
            FlyoutPage flyoutPage when flyoutPage.Detail is not null =>
                ResolveVisiblePage(flyoutPage.Detail),
            NavigationPage navigationPage when navigationPage.CurrentPage is not null =>
                ResolveVisiblePage(navigationPage.CurrentPage),
            TabbedPage tabbedPage when tabbedPage.CurrentPage is not null =>
                ResolveVisiblePage(tabbedPage.CurrentPage),
            _ => page
        };
    }
}
