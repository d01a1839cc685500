/*
 * Wraps user dialogs as awaitable calls: alert, confirm, destructive confirm, action sheet and
 * text prompt, each with an optional cancellation token.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Melreto.Studio.Services;

internal interface IStudioDialogsService
{
    Task AlertAsync(
        string title,
        string message,
        string cancel = "OK",
        CancellationToken cancellationToken = default);

    Task<bool> ConfirmAsync(
        string title,
        string message,
        string accept,
        string cancel,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Has the same signature as ConfirmAsync, so the caller picks the variant by which method it
    /// calls, not by an argument.
    /// </summary>
    Task<bool> DestructiveConfirmAsync(
        string title,
        string message,
        string accept,
        string cancel,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The result is string?, so a caller must handle a null selection before using it.
    /// </summary>
    Task<string?> ActionSheetAsync(
        string title,
        string cancel,
        string destruction,
        IEnumerable<string> buttons,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Also returns string?. maxLength, placeholder, initialValue and keyboard are optional, so a
    /// caller supplies only the ones it needs.
    /// </summary>
    Task<string?> PromptAsync(
        string title,
        string message,
        string accept,
        string cancel,
        string placeholder = null,
        string initialValue = null,
        int maxLength = -1,
        Microsoft.Maui.Keyboard keyboard = null,
        CancellationToken cancellationToken = default);
}
