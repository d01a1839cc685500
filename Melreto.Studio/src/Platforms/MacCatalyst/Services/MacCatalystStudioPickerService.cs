/*
 * Shows the platform's file, folder, image and save pickers on Mac Catalyst, and opens or reveals
 * paths in Finder. The folder and save flows marshal to the main thread, present a document picker
 * on the topmost view controller and wait on a TaskCompletionSource that a nested delegate or the
 * cancellation token completes. Saving first has the caller write into a unique temporary staging
 * folder, then exports a copy through the picker and deletes the staging folder. File picks go
 * through MAUI's FilePicker with type filters, and path actions launch the `open` command.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Melreto.Studio.Services;
using Foundation;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;
using UIKit;
using UniformTypeIdentifiers;

namespace Melreto.Studio.Platforms.MacCatalyst.Services;

internal sealed class MacCatalystStudioPickerService : IStudioPickerService
{
    public async Task<string?> PickFolderAsync(
        string title,
        CancellationToken cancellationToken = default)
    {
        // UIKit controllers must be created and presented on the main thread, so a call from a
        // worker thread re-enters this method there and forwards its result.
        if (!MainThread.IsMainThread)
        {
            return await MainThread.InvokeOnMainThreadAsync(() => PickFolderAsync(title, cancellationToken));
        }

        var presentingController = ResolvePresentingController();
        // With no window to present from, the caller gets null, the same result as a cancelled
        // pick.
        if (presentingController is null)
        {
            return null;
        }

        // Completed exactly once by the delegate (pick or cancel) or by the token; the Try calls
        // let the first of these win and ignore the rest.
        var tcs = new TaskCompletionSource<string?>();
        // The Folder type limits the picker to directories, and asCopy false opens the chosen
        // folder in place instead of copying it.
        using var documentPicker = new UIDocumentPickerViewController(
            [UTTypes.Folder],
            asCopy: false)
        {
            AllowsMultipleSelection = false,
            ModalPresentationStyle = UIModalPresentationStyle.FormSheet,
        };

        var pickerDelegate = new FolderPickerDelegate(tcs);
        documentPicker.Delegate = pickerDelegate;

        // Cancelling the token faults the awaited task with OperationCanceledException; the
        // registration is disposed when the method returns.
        using var registration = cancellationToken.Register(() => tcs.TrySetCanceled(cancellationToken));
        presentingController.PresentViewController(documentPicker, animated: true, completionHandler: null);
        // Suspends until a delegate callback or the token completes the task; the picker is
        // disposed only after that.
        return await tcs.Task;
    }

    public async Task<string?> PickImageAsync(
        string title,
        CancellationToken cancellationToken = default)
    {
        // FilePicker yields null when the user dismisses the picker, which becomes a null path
        // below.
        var result = await FilePicker.Default.PickAsync(new PickOptions
        {
            PickerTitle = title,
            FileTypes = new FilePickerFileType(new Dictionary<DevicePlatform, IEnumerable<string>>
            {
                { DevicePlatform.MacCatalyst, new[] { "public.image" } },
                { DevicePlatform.iOS, new[] { "public.image" } },
            }),
        });

        return result?.FullPath;
    }

    public async Task<string?> PickFileAsync(
        string title,
        CancellationToken cancellationToken = default)
    {
        var result = await FilePicker.Default.PickAsync(new PickOptions
        {
            PickerTitle = title,
            FileTypes = new FilePickerFileType(new Dictionary<DevicePlatform, IEnumerable<string>>
            {
                { DevicePlatform.MacCatalyst, new[] { "public.data" } },
                { DevicePlatform.iOS, new[] { "public.data" } },
            }),
        });

        return result?.FullPath;
    }

    public async Task<string?> PickJsonFileAsync(
        string title,
        CancellationToken cancellationToken = default)
    {
        // Plain text and generic data are also accepted, so a JSON file that the system did not
        // tag as public.json can still be chosen.
        var result = await FilePicker.Default.PickAsync(new PickOptions
        {
            PickerTitle = title,
            FileTypes = new FilePickerFileType(new Dictionary<DevicePlatform, IEnumerable<string>>
            {
                { DevicePlatform.MacCatalyst, new[] { "public.json", "public.text", "public.data" } },
                { DevicePlatform.iOS, new[] { "public.json", "public.text", "public.data" } },
            }),
        });

        return result?.FullPath;
    }

    public async Task<string?> PickZipArchiveAsync(
        string title,
        CancellationToken cancellationToken = default)
    {
        var result = await FilePicker.Default.PickAsync(new PickOptions
        {
            PickerTitle = title,
            FileTypes = new FilePickerFileType(new Dictionary<DevicePlatform, IEnumerable<string>>
            {
                // Apple's UTType for zip archives. Fall back to public.json /
                // public.text / public.data.
                { DevicePlatform.MacCatalyst, new[] { "public.zip-archive", "com.pkware.zip-archive", "public.json", "public.text", "public.data" } },
                { DevicePlatform.iOS, new[] { "public.zip-archive", "com.pkware.zip-archive", "public.json", "public.text", "public.data" } },
            }),
        });

        return result?.FullPath;
    }

    public async Task<string?> SaveFileAsync(
        string title,
        string suggestedFileName,
        IReadOnlyList<string> fileExtensions,
        Func<string, CancellationToken, Task> writeFileAsync,
        CancellationToken cancellationToken = default)
    {
        // Arguments are checked before anything touches disk, so invalid input never leaves a
        // staging folder behind.
        ArgumentException.ThrowIfNullOrWhiteSpace(title);
        ArgumentException.ThrowIfNullOrWhiteSpace(suggestedFileName);
        ArgumentNullException.ThrowIfNull(fileExtensions);
        ArgumentNullException.ThrowIfNull(writeFileAsync);
        cancellationToken.ThrowIfCancellationRequested();

        // A fresh GUID in "N" form (32 hex digits, no hyphens) gives each save its own folder, so
        // concurrent saves with the same suggested name cannot overwrite each other.
        var exportDirectory = Path.Combine(Path.GetTempPath(), "melreto-studio-exports", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(exportDirectory);
        var stagingPath = Path.Combine(
            exportDirectory,
            StudioPickerFileHelper.BuildSuggestedFileName(suggestedFileName, fileExtensions));

        try
        {
            // The caller writes the real content to the staging path first; only then is the
            // export picker shown, so a failed write never presents the picker.
            await writeFileAsync(stagingPath, cancellationToken);
            return await ExportFileAsync(stagingPath, cancellationToken);
        }
        finally
        {
            // Runs whether the write throws, the export is cancelled or it completes; the export
            // picker works on a copy, so the staging file is no longer needed once the await ends.
            TryDeleteDirectory(exportDirectory);
        }
    }

    public Task<bool> OpenPathAsync(
        string path,
        CancellationToken cancellationToken = default)
    {
        // Blank input returns false without launching a process.
        if (string.IsNullOrWhiteSpace(path))
        {
            return Task.FromResult(false);
        }

        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            // UseShellExecute false runs `open` directly, and ArgumentList passes the trimmed path
            // as a single argument, so spaces in it are not split.
            var startInfo = new System.Diagnostics.ProcessStartInfo("open")
            {
                UseShellExecute = false,
            };
            startInfo.ArgumentList.Add(path.Trim());

            using var process = System.Diagnostics.Process.Start(startInfo);
            // True only means the process started; its exit code is not awaited or checked.
            return Task.FromResult(process is not null);
        }
        catch
        {
            // A pre-cancelled token and any launch error both end here as false instead of
            // throwing.
            return Task.FromResult(false);
        }
    }

    // `open -R <path>` opens the containing Finder folder with the target
    // selected.
    public Task<bool> RevealPathAsync(
        string path,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return Task.FromResult(false);
        }

        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            var targetPath = path.Trim();
            // Unlike OpenPathAsync, a path that is neither a file nor a directory is rejected
            // before `open` runs.
            if (!File.Exists(targetPath) && !Directory.Exists(targetPath))
            {
                return Task.FromResult(false);
            }

            var startInfo = new System.Diagnostics.ProcessStartInfo("open")
            {
                UseShellExecute = false,
            };
            startInfo.ArgumentList.Add("-R");
            startInfo.ArgumentList.Add(targetPath);

            using var process = System.Diagnostics.Process.Start(startInfo);
            return Task.FromResult(process is not null);
        }
        catch
        {
            return Task.FromResult(false);
        }
    }

    private async Task<string?> ExportFileAsync(
        string sourceFilePath,
        CancellationToken cancellationToken)
    {
        // Same main-thread hop as PickFolderAsync, needed because SaveFileAsync may resume on any
        // thread after the write.
        if (!MainThread.IsMainThread)
        {
            return await MainThread.InvokeOnMainThreadAsync(() => ExportFileAsync(sourceFilePath, cancellationToken));
        }

        var presentingController = ResolvePresentingController();
        if (presentingController is null)
        {
            return null;
        }

        // Continuations run asynchronously, so the caller's cleanup in SaveFileAsync does not
        // execute inline inside the delegate's UIKit callback.
        var tcs = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
        // asCopy true turns the picker into an export: the staging file is copied to wherever the
        // user chooses, and the shown name keeps its extension.
        using var documentPicker = new UIDocumentPickerViewController(
            [NSUrl.FromFilename(sourceFilePath)],
            asCopy: true)
        {
            AllowsMultipleSelection = false,
            ModalPresentationStyle = UIModalPresentationStyle.FormSheet,
            ShouldShowFileExtensions = true,
        };
        var pickerDelegate = new SaveFilePickerDelegate(tcs);
        documentPicker.Delegate = pickerDelegate;

        using var registration = cancellationToken.Register(() => tcs.TrySetCanceled(cancellationToken));
        presentingController.PresentViewController(documentPicker, animated: true, completionHandler: null);
        return await tcs.Task;
    }

    private static UIViewController? ResolvePresentingController()
    {
        // Uses the first connected window scene and its key window; with none, the result is null
        // and the pickers return null.
        var scene = UIApplication.SharedApplication.ConnectedScenes
            .OfType<UIWindowScene>()
            .FirstOrDefault();

        var root = scene?.Windows.FirstOrDefault(window => window.IsKeyWindow)?.RootViewController;

        // Walks to the topmost modal so presenting does not fail over an existing sheet; e.g. root
        // presents A, A presents B, so B is returned.
        while (root?.PresentedViewController is not null)
        {
            root = root.PresentedViewController;
        }

        return root;
    }

    private static void TryDeleteDirectory(
        string? path)
    {
        // Nothing to do for a blank or already deleted path.
        if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path))
        {
            return;
        }

        try
        {
            Directory.Delete(path, recursive: true);
        }
        catch
        {
            // Best effort staging cleanup only.
        }
    }

    /// <summary>
    /// Turns the folder picker's callbacks into a result for PickFolderAsync: the picked folder's
    /// path, or null when nothing was picked.
    /// </summary>
    internal sealed class FolderPickerDelegate : UIDocumentPickerDelegate
    {
        /// <summary>
        /// The same instance awaited by PickFolderAsync, which also registers cancellation against
        /// it.
        /// </summary>
        private readonly TaskCompletionSource<string?> taskCompletionSource;

        public FolderPickerDelegate(
            TaskCompletionSource<string?> taskCompletionSource)
        {
            this.taskCompletionSource = taskCompletionSource;
        }

        public override void DidPickDocument(
            UIDocumentPickerViewController controller,
            NSUrl[] urls)
        {
            // Multiple selection is off, so only the first URL matters; an empty array yields
            // null.
            var url = urls.FirstOrDefault();
            if (url is null)
            {
                taskCompletionSource.TrySetResult(null);
                return;
            }

            // Security-scoped access is opened only while the path is read and is released again
            // before the callback returns.
            var accessStarted = url.StartAccessingSecurityScopedResource();
            try
            {
                taskCompletionSource.TrySetResult(url.Path);
            }
            finally
            {
                if (accessStarted)
                {
                    url.StopAccessingSecurityScopedResource();
                }
            }
        }

        public override void WasCancelled(
            UIDocumentPickerViewController controller)
        {
            // Dismissal maps to null rather than an exception, matching the FilePicker-based
            // methods.
            taskCompletionSource.TrySetResult(null);
        }
    }

    /// <summary>
    /// Completes ExportFileAsync with the path of the exported copy, or null when the user cancels
    /// or no URL comes back.
    /// </summary>
    internal sealed class SaveFilePickerDelegate : UIDocumentPickerDelegate
    {
        private readonly TaskCompletionSource<string?> taskCompletionSource;

        public SaveFilePickerDelegate(
            TaskCompletionSource<string?> taskCompletionSource)
        {
            this.taskCompletionSource = taskCompletionSource;
        }

        public override void DidPickDocument(
            UIDocumentPickerViewController controller,
            NSUrl[] urls)
        {
            var url = urls.FirstOrDefault();
            // No security-scoped access is started here; only the destination path string is
            // passed on.
            taskCompletionSource.TrySetResult(url?.Path);
        }

        public override void WasCancelled(
            UIDocumentPickerViewController controller)
        {
            taskCompletionSource.TrySetResult(null);
        }
    }
}
