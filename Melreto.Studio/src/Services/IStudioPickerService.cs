/*
 * Declares pickers that return a chosen path as string?, a save flow driven by a callback, and
 * open and reveal calls that report success as a bool.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Melreto.Studio.Services;

internal interface IStudioPickerService
{
    Task<string?> PickFolderAsync(string title, CancellationToken cancellationToken = default);

    Task<string?> PickImageAsync(string title, CancellationToken cancellationToken = default);

    Task<string?> PickFileAsync(string title, CancellationToken cancellationToken = default);

    Task<string?> PickJsonFileAsync(string title, CancellationToken cancellationToken = default);

    Task<string?> PickZipArchiveAsync(string title, CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes a writer callback instead of content. The callback gets a string and the cancellation
    /// token and does the writing itself, and the string? result may be null.
    /// </summary>
    Task<string?> SaveFileAsync(
        string title,
        string suggestedFileName,
        IReadOnlyList<string> fileExtensions,
        System.Func<string, CancellationToken, Task> writeFileAsync,
        CancellationToken cancellationToken = default);

    Task<bool> OpenPathAsync(string path, CancellationToken cancellationToken = default);

    Task<bool> RevealPathAsync(string path, CancellationToken cancellationToken = default);
}
