/*
 * Drives a column-style browser over a remote app's sandbox files, using tool calls made through
 * `tools`: files.list_directory for listings, files.download_file for chunked downloads and
 * files.push_file for uploads. Each listing passes through ApplyDirectoryResult, which updates the
 * available roots, the current root and path, and the flat Entries list. RefreshDirectoryCoreAsync
 * then resets Columns to a single column, while OpenDirectoryColumnAsync trims the columns after
 * the source column and appends the new listing. RunBusyAsync sets the shared busy flag, and
 * NotifyStateChanged re-raises every Can* flag from it. Artifact snapshots reuse the listing and
 * chunked download code on a worker thread, copy into a temp folder and hand that folder to the
 * session archive.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Melreto.Host;
using Melreto.Studio.Features.Tools;
using Melreto.Studio.Mvvm;
using Melreto.Studio.Services;
using Melreto.Studio.Utilities;
using Microsoft.Maui.ApplicationModel;

namespace Melreto.Studio.ViewModels;

internal sealed class FileSystemToolViewModel : BaseViewModel
{
    /// <summary>
    /// Size of each download request (512 * 1024 = 524288 bytes). It is also the FileStream buffer
    /// size and the fallback offset step when a response omits nextOffsetBytes.
    /// </summary>
    private const int DownloadChunkBytes = 512 * 1024;
    /// <summary>
    /// Caps passed to the recursive listing that a directory snapshot uses. The listing's
    /// "truncated" flag records whether the remote side stopped early.
    /// </summary>
    private const int ArtifactSnapshotMaxEntries = 1000;
    private const int ArtifactSnapshotMaxDepth = 16;
    /// <summary>
    /// Recorded as the Source of every snapshot this view model saves.
    /// </summary>
    private const string ArtifactSnapshotSource = "studio.dashboard.artifacts";
    private readonly ToolsViewModel tools;
    private readonly IStudioPickerService pickerService;
    private FileSystemEntryViewModel? selectedEntry;
    private ToolRootOptionViewModel? selectedRoot;
    private bool isBusy;
    /// <summary>
    /// Set only while RunArtifactSnapshotSaveAsync is running. The UI reads it through
    /// IsSavingArtifactSnapshot.
    /// </summary>
    private bool isSavingArtifactSnapshot;
    /// <summary>
    /// Fraction of snapshot work done. ReportArtifactSnapshotProgress clamps it to 0..1.
    /// </summary>
    private double artifactSnapshotProgress;
    private string artifactSnapshotProgressText = string.Empty;
    private string artifactSnapshotProgressDetail = string.Empty;
    private string currentPath = string.Empty;
    private string pushLocalFilePath = string.Empty;
    private string pushDirectoryPath = string.Empty;
    private string pushFileName = string.Empty;
    /// <summary>
    /// Same text that HandleToolContextChanged restores when the app exposes files.list_directory.
    /// </summary>
    private string status = "Refresh a directory to inspect the app sandbox.";
    private bool includeHidden;
    private bool pushOverwrite;
    private bool isPushSheetVisible;

    /// <summary>
    /// Replaced from the availableRoots array of every listing. Entries with a blank alias are
    /// dropped.
    /// </summary>
    public ObservableCollection<ToolRootOptionViewModel> AvailableRoots { get; } = [];

    /// <summary>
    /// Holds the entries of whichever listing loaded last, including listings loaded by opening a
    /// column, not only the first column.
    /// </summary>
    public ObservableCollection<FileSystemEntryViewModel> Entries { get; } = [];

    /// <summary>
    /// Left-to-right directory columns. A refresh leaves exactly one, and opening a directory trims
    /// the columns after its column and appends one.
    /// </summary>
    public ObservableCollection<FileSystemColumnViewModel> Columns { get; } = [];

    public FileSystemToolViewModel(ToolsViewModel tools, IStudioPickerService pickerService)
    {
        this.tools = tools ?? throw new ArgumentNullException(nameof(tools));
        this.pickerService = pickerService ?? throw new ArgumentNullException(nameof(pickerService));
    }

    /// <summary>
    /// Besides storing the value, a change re-marks IsSelected in every column and re-raises the
    /// flags that depend on the selection.
    /// </summary>
    public FileSystemEntryViewModel? SelectedEntry
    {
        get => selectedEntry;
        set
        {
            // Equals and SetProperty both short-circuit unchanged values, so the column marks and
            // notifications below run only on a real change.
            if (Equals(selectedEntry, value))
            {
                return;
            }

            if (!SetProperty(ref selectedEntry, value))
            {
                return;
            }

            // A null value clears the selection marks and each column's SelectedEntry.
            ApplySelectedEntryToColumns(value);

            OnPropertyChanged(nameof(HasSelectedEntry));
            OnPropertyChanged(nameof(CanOpenSelectedEntry));
            OnPropertyChanged(nameof(CanDownloadSelectedEntry));
        }
    }

    /// <summary>
    /// CurrentRoot derives from this, so it is re-raised whenever the selected root changes.
    /// </summary>
    public ToolRootOptionViewModel? SelectedRoot
    {
        get => selectedRoot;
        set
        {
            if (Equals(selectedRoot, value))
            {
                return;
            }

            if (!SetProperty(ref selectedRoot, value))
            {
                return;
            }

            OnPropertyChanged(nameof(CurrentRoot));
        }
    }

    /// <summary>
    /// Empty when no root is selected. The listing calls then leave out "root" and the remote side
    /// picks its own default.
    /// </summary>
    public string CurrentRoot => SelectedRoot?.Alias ?? string.Empty;

    public string CurrentPath
    {
        get => currentPath;
        set
        {
            if (string.Equals(currentPath, value, StringComparison.Ordinal))
            {
                return;
            }

            currentPath = value;
            OnPropertyChanged(nameof(CurrentPath));
        }
    }

    public bool IncludeHidden
    {
        get => includeHidden;
        set
        {
            if (includeHidden == value)
            {
                return;
            }

            includeHidden = value;
            OnPropertyChanged(nameof(IncludeHidden));
        }
    }

    public string PushLocalFilePath
    {
        get => pushLocalFilePath;
        set
        {
            if (string.Equals(pushLocalFilePath, value, StringComparison.Ordinal))
            {
                return;
            }

            pushLocalFilePath = value;
            // CanPushFile depends on this path being non-blank, so it is re-raised together with
            // the value.
            OnPropertyChanged(nameof(CanPushFile));
            OnPropertyChanged(nameof(PushLocalFilePath));
        }
    }

    public string PushDirectoryPath
    {
        get => pushDirectoryPath;
        set
        {
            if (string.Equals(pushDirectoryPath, value, StringComparison.Ordinal))
            {
                return;
            }

            pushDirectoryPath = value;
            OnPropertyChanged(nameof(PushDirectoryPath));
        }
    }

    public string PushFileName
    {
        get => pushFileName;
        set
        {
            if (string.Equals(pushFileName, value, StringComparison.Ordinal))
            {
                return;
            }

            pushFileName = value;
            OnPropertyChanged(nameof(PushFileName));
        }
    }

    public bool PushOverwrite
    {
        get => pushOverwrite;
        set
        {
            if (pushOverwrite == value)
            {
                return;
            }

            pushOverwrite = value;
            OnPropertyChanged(nameof(PushOverwrite));
        }
    }

    public bool IsPushSheetVisible
    {
        get => isPushSheetVisible;
        set
        {
            if (isPushSheetVisible == value)
            {
                return;
            }

            isPushSheetVisible = value;
            OnPropertyChanged(nameof(IsPushSheetVisible));
        }
    }

    public bool HasSelectedEntry => SelectedEntry is not null;

    public bool HasColumns => Columns.Count > 0;

    /// <summary>
    /// Every action that lists a directory is disabled while RunBusyAsync has isBusy set.
    /// </summary>
    public bool CanListDirectory => tools.HasTool("files.list_directory") && !isBusy;

    public bool CanOpenSelectedEntry => SelectedEntry?.IsDirectory == true && CanListDirectory;

    public bool CanDownloadSelectedEntry => SelectedEntry?.IsFile == true && tools.HasTool("files.download_file") && !isBusy;

    public bool CanPickPushFile => tools.HasTool("files.push_file") && !isBusy;

    /// <summary>
    /// Needs both the push tool and a chosen local file. PushLocalFilePath re-raises this when it
    /// changes.
    /// </summary>
    public bool CanPushFile => CanPickPushFile && !string.IsNullOrWhiteSpace(PushLocalFilePath);

    /// <summary>
    /// A snapshot needs both tools: listing to enumerate a directory and download to copy file
    /// contents.
    /// </summary>
    public bool CanSaveArtifactSnapshot => tools.HasTool("files.list_directory") && tools.HasTool("files.download_file") && !isBusy;

    /// <summary>
    /// These read-only views change only in ReportArtifactSnapshotProgress and in the reset at the
    /// end of RunArtifactSnapshotSaveAsync.
    /// </summary>
    public bool IsSavingArtifactSnapshot => isSavingArtifactSnapshot;

    public double ArtifactSnapshotProgress => artifactSnapshotProgress;

    public string ArtifactSnapshotProgressText => artifactSnapshotProgressText;

    public string ArtifactSnapshotProgressDetail => artifactSnapshotProgressDetail;

    public string Status
    {
        get => status;
        // Ordinal comparison, so only an exact text change raises PropertyChanged. Callers that
        // need a forced notification raise it themselves.
        private set
        {
            if (string.Equals(status, value, StringComparison.Ordinal))
            {
                return;
            }

            status = value;
            OnPropertyChanged(nameof(Status));
        }
    }

    /// <summary>
    /// Clears the selection, the listing, the columns and the push sheet when the target app
    /// changes. AvailableRoots, SelectedRoot and CurrentPath keep their values. The status message
    /// depends on whether the new app exposes files.list_directory.
    /// </summary>
    public void HandleToolContextChanged()
    {
        SelectedEntry = null;
        ObservableCollectionSync.Replace(Entries, Array.Empty<FileSystemEntryViewModel>());
        ObservableCollectionSync.Replace(Columns, Array.Empty<FileSystemColumnViewModel>());
        IsPushSheetVisible = false;
        Status = CanListDirectory
            ? "Refresh a directory to inspect the app sandbox."
            : "The selected app does not expose files.list_directory.";
        NotifyStateChanged();
        OnPropertyChanged(nameof(HasColumns));
        OnPropertyChanged(nameof(IsPushSheetVisible));
    }

    /// <summary>
    /// Sets the busy flag around one operation so every Can* flag turns false while it runs. The
    /// finally block clears the flag and re-notifies even when the action throws.
    /// </summary>
    private async Task<OperationResult> RunBusyAsync(Func<Task<OperationResult>> action)
    {
        isBusy = true;
        NotifyStateChanged();
        try
        {
            return await action();
        }
        finally
        {
            isBusy = false;
            NotifyStateChanged();
        }
    }

    /// <summary>
    /// Re-raises every derived flag, the progress values and Status. Call it after any change to
    /// isBusy, isSavingArtifactSnapshot or the progress fields, because those fields are written
    /// directly and no setter raises for them.
    /// </summary>
    private void NotifyStateChanged()
    {
        OnPropertyChanged(nameof(CanListDirectory));
        OnPropertyChanged(nameof(CanOpenSelectedEntry));
        OnPropertyChanged(nameof(CanDownloadSelectedEntry));
        OnPropertyChanged(nameof(CanPickPushFile));
        OnPropertyChanged(nameof(CanPushFile));
        OnPropertyChanged(nameof(CanSaveArtifactSnapshot));
        OnPropertyChanged(nameof(IsSavingArtifactSnapshot));
        OnPropertyChanged(nameof(ArtifactSnapshotProgress));
        OnPropertyChanged(nameof(ArtifactSnapshotProgressText));
        OnPropertyChanged(nameof(ArtifactSnapshotProgressDetail));
        OnPropertyChanged(nameof(HasColumns));
        OnPropertyChanged(nameof(Status));
    }

    public async Task<OperationResult> DownloadSelectedFileAsync()
    {
        return await DownloadEntryAsync(SelectedEntry);
    }

    /// <summary>
    /// Validates that the entry is a file and that the download tool exists, then opens the
    /// platform save picker. The picker is given the entry name as the suggested file name and an
    /// extension filter, which is an empty array when the entry has no extension. The lambda hands
    /// the chosen destination and token to WriteDownloadedFileAsync, which streams the file in
    /// chunks. A blank path coming back is treated as a successful cancellation. This path does not
    /// go through RunBusyAsync.
    /// </summary>
    public async Task<OperationResult> DownloadEntryAsync(FileSystemEntryViewModel? entry)
    {
        if (entry is null || !entry.IsFile)
        {
            return OperationResult.Failure("Select a file to download.");
        }

        if (!tools.HasTool("files.download_file"))
        {
            return OperationResult.Failure("The selected app does not expose files.download_file.");
        }

        string? destinationPath = await pickerService.SaveFileAsync(
            "Download sandbox file",
            entry.Name,
            string.IsNullOrWhiteSpace(entry.FileExtension)
                ? Array.Empty<string>()
                : [entry.FileExtension],
            async (destinationPath, cancellationToken) =>
                await WriteDownloadedFileAsync(entry, destinationPath, cancellationToken));

        if (string.IsNullOrWhiteSpace(destinationPath))
        {
            return OperationResult.Success("Download cancelled.");
        }

        Status = $"Downloaded {entry.Name}.";
        OnPropertyChanged(nameof(Status));
        return OperationResult.Success(Status);
    }

    /// <summary>
    /// With a null entry, the current directory is snapshotted through a synthetic entry.
    /// IncludeHidden and the root's host path are read here, on the calling thread, before the work
    /// moves to Task.Run. The layers nest in this order: RunArtifactSnapshotSaveAsync (progress
    /// state), then RunBusyAsync (busy state), then the worker thread that does the capture.
    /// </summary>
    public async Task<OperationResult> SaveArtifactSnapshotAsync(
        string sessionId,
        FileSystemEntryViewModel? entry)
    {
        if (string.IsNullOrWhiteSpace(sessionId))
        {
            return OperationResult.Failure("Select a session first.");
        }

        if (!CanSaveArtifactSnapshot)
        {
            return OperationResult.Failure("The selected app must expose files.list_directory and files.download_file.");
        }

        FileSystemEntryViewModel target = entry ?? CreateCurrentDirectoryEntry();
        // A blank alias means no listing has set a root yet, so there is nothing to address the
        // download calls to.
        if (string.IsNullOrWhiteSpace(target.RootAlias))
        {
            return OperationResult.Failure("Refresh a sandbox root before saving an artifact snapshot.");
        }

        string trimmedSessionId = sessionId.Trim();
        bool includeHidden = IncludeHidden;
        // Empty when the alias is not among the roots from the last listing. The snapshot then
        // records an empty RootPath.
        string rootPath = ResolveRootPath(target.RootAlias);

        return await RunArtifactSnapshotSaveAsync(
            target,
            async () => await RunBusyAsync(
                async () => await Task.Run(
                    () => CaptureAndSaveArtifactSnapshotAsync(
                        trimmedSessionId,
                        target,
                        includeHidden,
                        rootPath)).ConfigureAwait(false)));
    }

    /// <summary>
    /// Runs on a thread-pool thread. It creates a unique temp folder named
    /// "melreto-artifact-snapshots/&lt;UTC timestamp&gt;-&lt;guid&gt;", copies the file or
    /// directory tree into it and builds the snapshot record. It then passes record and folder to
    /// tools.SaveArtifactSnapshotForSelectedApp. Progress moves 0.02 prepare, 0.03 list, 0.05–0.95
    /// copy, 0.98 finalize, 1.0 saved. Download exceptions are not caught here and propagate to the
    /// caller. The finally block still removes the temp folder.
    /// </summary>
    private async Task<OperationResult> CaptureAndSaveArtifactSnapshotAsync(
        string sessionId,
        FileSystemEntryViewModel target,
        bool includeHidden,
        string rootPath)
    {
        // The same instant is used for the folder name and for CapturedAtUtc, so the two always
        // match.
        var capturedAtUtc = DateTimeOffset.UtcNow;
        string snapshotId = Guid.NewGuid().ToString("N");
        string artifactDirectoryName = BuildArtifactSnapshotDirectoryName(capturedAtUtc, snapshotId);
        string tempDirectoryPath = Path.Combine(
            Path.GetTempPath(),
            "melreto-artifact-snapshots",
            artifactDirectoryName);

        Directory.CreateDirectory(tempDirectoryPath);
        try
        {
            ReportArtifactSnapshotProgress(
                $"Preparing artifact snapshot for {target.Name}...",
                0.02,
                "Preparing");

            ArtifactSnapshotCaptureResult captureResult = target.IsDirectory
                ? await CaptureDirectoryArtifactEntriesAsync(target, tempDirectoryPath, includeHidden)
                    .ConfigureAwait(false)
                : await CaptureFileArtifactEntryAsync(target, tempDirectoryPath)
                    .ConfigureAwait(false);
            // A failed capture currently comes only from a failed listing call. Its message goes
            // to Status before returning.
            if (!captureResult.IsSuccess)
            {
                SetStatus(captureResult.Message);
                return OperationResult.Failure(captureResult.Message);
            }

            IReadOnlyList<ArtifactSnapshotEntry> artifactEntries = captureResult.Entries;
            // ByteCount sums the sizes reported by the listing, with negative sizes counted as 0,
            // not the bytes actually written to the temp folder.
            var snapshot = new SessionArtifactSnapshot
            {
                SnapshotId = snapshotId,
                CapturedAtUtc = capturedAtUtc,
                Source = ArtifactSnapshotSource,
                RootAlias = target.RootAlias,
                RootPath = rootPath,
                RelativePath = target.RelativePath,
                Name = target.Name,
                Kind = target.Kind,
                ArtifactDirectoryName = artifactDirectoryName,
                DirectoryCount = artifactEntries.Count(entry => entry.IsDirectory),
                FileCount = artifactEntries.Count(entry => entry.IsFile),
                ByteCount = artifactEntries.Where(entry => entry.IsFile).Sum(entry => Math.Max(0L, entry.SizeBytes)),
                Truncated = captureResult.Truncated,
                Entries = artifactEntries.Select(entry => entry.ToSessionArtifactEntry()).ToArray()
            };

            ReportArtifactSnapshotProgress(
                "Writing snapshot to the session archive...",
                0.98,
                "Finalizing");

            // The temp folder is deleted in the finally block as soon as this returns, so the
            // archive step has to finish reading it inside this call.
            OperationResult result = tools.SaveArtifactSnapshotForSelectedApp(
                sessionId,
                snapshot,
                tempDirectoryPath);
            string resultMessage = result.IsSuccess
                ? $"Saved artifact snapshot for {target.Name}."
                : result.Message;
            SetStatus(resultMessage);
            // On failure the progress bar is left as it is. The outer RunArtifactSnapshotSaveAsync
            // resets it anyway.
            if (result.IsSuccess)
            {
                ReportArtifactSnapshotProgress(resultMessage, 1.0, "Saved");
            }

            return result.IsSuccess
                ? OperationResult.Success(resultMessage)
                : OperationResult.Failure(resultMessage);
        }
        finally
        {
            TryDeleteDirectory(tempDirectoryPath);
        }
    }

    /// <summary>
    /// Copies a single file into the snapshot folder. Its snapshot path is the entry name, or the
    /// last segment of its relative path when the name is blank. Byte progress is mapped onto
    /// 0.05–0.95.
    /// </summary>
    private async Task<ArtifactSnapshotCaptureResult> CaptureFileArtifactEntryAsync(
        FileSystemEntryViewModel entry,
        string snapshotDirectoryPath)
    {
        string snapshotRelativePath = string.IsNullOrWhiteSpace(entry.Name)
            ? Path.GetFileName(entry.RelativePath)
            : entry.Name;
        string archiveRelativePath = BuildArchiveRelativePath(snapshotRelativePath);
        string filePath = Path.Combine(snapshotDirectoryPath, archiveRelativePath);
        // filePath is always combined under the temp folder, so it has a parent directory and the
        // null-forgiving operator holds.
        Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);
        long totalBytes = Math.Max(0L, entry.SizeBytes);
        ReportArtifactSnapshotProgress(
            $"Saving {entry.Name}...",
            0.05,
            totalBytes > 0L ? $"0 of {FormatBytes(totalBytes)}" : "Saving");

        await WriteDownloadedFileAsync(
            entry,
            filePath,
            CancellationToken.None,
            bytesWritten => ReportArtifactSnapshotFileProgress(
                entry.Name,
                bytesWritten,
                totalBytes,
                0.05,
                0.90))
            .ConfigureAwait(false);

        return ArtifactSnapshotCaptureResult.Success(
            [
                ArtifactSnapshotEntry.FromEntry(
                    entry,
                    snapshotRelativePath,
                    archiveRelativePath),
            ],
            truncated: false);
    }

    /// <summary>
    /// Lists the target recursively, up to 16 levels and 1000 entries, then copies every file into
    /// a mirrored folder tree under the snapshot directory. Progress follows bytes when the listing
    /// reports any sizes. Otherwise it follows file counts.
    /// </summary>
    private async Task<ArtifactSnapshotCaptureResult> CaptureDirectoryArtifactEntriesAsync(
        FileSystemEntryViewModel target,
        string snapshotDirectoryPath,
        bool includeHidden)
    {
        ReportArtifactSnapshotProgress(
            $"Listing files in {target.Name}...",
            0.03,
            "Listing");
        var arguments = new JsonObject
        {
            ["root"] = target.RootAlias,
            ["path"] = target.RelativePath,
            ["includeHidden"] = includeHidden,
            ["recursive"] = true,
            ["maxDepth"] = ArtifactSnapshotMaxDepth,
            ["maxEntries"] = ArtifactSnapshotMaxEntries
        };

        RemoteToolInvocationResult result = await tools.ExecuteToolAsync(
            "files.list_directory",
            arguments).ConfigureAwait(false);
        // A successful call whose result is not a JSON object also fails, using the invocation's
        // message.
        if (!result.IsSuccess || result.Result is not JsonObject payload)
        {
            return ArtifactSnapshotCaptureResult.Failure(result.Message);
        }

        // Directories sort before files, then by relative path ignoring case. This fixes both the
        // entry order in the snapshot and the download order.
        FileSystemEntryViewModel[] entries = (payload["entries"] as JsonArray)?
            .OfType<JsonObject>()
            .Select(CreateEntry)
            .OrderByDescending(entry => entry.IsDirectory)
            .ThenBy(entry => entry.RelativePath, StringComparer.OrdinalIgnoreCase)
            .ToArray()
            ?? Array.Empty<FileSystemEntryViewModel>();
        FileSystemEntryViewModel[] files = entries.Where(entry => entry.IsFile).ToArray();
        long totalFileBytes = files.Sum(entry => Math.Max(0L, entry.SizeBytes));
        long completedFileBytes = 0L;
        int completedFileCount = 0;
        ReportArtifactSnapshotProgress(
            files.Length == 0
                ? $"Saving folders from {target.Name}..."
                : $"Saving {files.Length} file(s) from {target.Name}...",
            0.05,
            files.Length == 0
                ? "Folders"
                : $"0 of {files.Length} file(s)");

        var artifactEntries = new List<ArtifactSnapshotEntry>();
        foreach (FileSystemEntryViewModel entry in entries)
        {
            // Entries whose relative path comes out blank are neither recorded nor downloaded.
            string snapshotRelativePath = CreateSnapshotRelativePath(target.RelativePath, entry);
            if (string.IsNullOrWhiteSpace(snapshotRelativePath))
            {
                continue;
            }

            // Directory records carry an empty archive path. Their folder is still created below
            // so that empty directories appear in the copied tree.
            string archiveRelativePath = entry.IsFile
                ? BuildArchiveRelativePath(snapshotRelativePath)
                : string.Empty;
            artifactEntries.Add(
                ArtifactSnapshotEntry.FromEntry(
                    entry,
                    snapshotRelativePath,
                    archiveRelativePath));

            if (entry.IsDirectory)
            {
                Directory.CreateDirectory(
                    Path.Combine(snapshotDirectoryPath, BuildArchiveRelativePath(snapshotRelativePath)));
                continue;
            }

            string filePath = Path.Combine(snapshotDirectoryPath, archiveRelativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);
            // Worked example with three 100-byte files (total 300): halfway through the second
            // file, fileBaseBytes = 100 and bytesWritten = 50. The reported progress is 0.05 +
            // 0.90 * 150/300 = 0.50.
            long fileBaseBytes = completedFileBytes;
            long fileSizeBytes = Math.Max(0L, entry.SizeBytes);
            await WriteDownloadedFileAsync(
                entry,
                filePath,
                CancellationToken.None,
                bytesWritten =>
                {
                    // Byte mode. Otherwise every listed size was 0 or missing, and progress falls
                    // back to counting files.
                    if (totalFileBytes > 0)
                    {
                        // Min caps a file that grows past its listed size, so the running total
                        // never runs into the next file's share.
                        long completedBytes = fileBaseBytes + Math.Min(bytesWritten, fileSizeBytes);
                        ReportArtifactSnapshotFileProgress(
                            entry.Name,
                            completedBytes,
                            totalFileBytes,
                            0.05,
                            0.90);
                        return;
                    }

                    // Count mode: with 4 files and 2 done, the progress is 0.05 + 0.90 * 2/4 =
                    // 0.50 and the label reads "File 3 of 4".
                    ReportArtifactSnapshotProgress(
                        $"Saving {entry.Name}...",
                        0.05 + 0.90 * (completedFileCount / (double)Math.Max(1, files.Length)),
                        $"File {Math.Min(completedFileCount + 1, files.Length)} of {files.Length}");
                })
                .ConfigureAwait(false);
            // Advances by the listed size, not the bytes written, so the byte total stays
            // consistent with totalFileBytes.
            completedFileBytes += totalFileBytes > 0 ? fileSizeBytes : 0L;
            completedFileCount++;
            if (totalFileBytes <= 0)
            {
                ReportArtifactSnapshotProgress(
                    $"Saved {entry.Name}.",
                    0.05 + 0.90 * (completedFileCount / (double)Math.Max(1, files.Length)),
                    $"File {completedFileCount} of {files.Length}");
            }
        }

        return ArtifactSnapshotCaptureResult.Success(
            artifactEntries,
            RemoteToolJson.ReadBoolean(payload, "truncated", false));
    }

    /// <summary>
    /// Holds the progress state for the length of one snapshot. It sets the saving flag and a
    /// "Starting" label before the work runs. The finally block writes the fields back to zero and
    /// empty directly, because ReportArtifactSnapshotProgress would turn blank values into default
    /// text. Status keeps the last message, and NotifyStateChanged publishes the reset.
    /// </summary>
    private async Task<OperationResult> RunArtifactSnapshotSaveAsync(
        FileSystemEntryViewModel target,
        Func<Task<OperationResult>> action)
    {
        isSavingArtifactSnapshot = true;
        ReportArtifactSnapshotProgress(
            $"Preparing artifact snapshot for {target.Name}...",
            0,
            "Starting");
        NotifyStateChanged();
        try
        {
            // This await has no ConfigureAwait(false), so the finally block resumes on the
            // caller's context.
            return await action();
        }
        finally
        {
            isSavingArtifactSnapshot = false;
            artifactSnapshotProgress = 0;
            artifactSnapshotProgressText = string.Empty;
            artifactSnapshotProgressDetail = string.Empty;
            NotifyStateChanged();
        }
    }

    /// <summary>
    /// Turns a byte count into a bar position: baseProgress + progressSpan * completed/total.
    /// Example: 256 KB of 1 MB with base 0.05 and span 0.90 gives 0.05 + 0.90 * 0.25 = 0.275,
    /// labelled "256 KB of 1 MB".
    /// </summary>
    private void ReportArtifactSnapshotFileProgress(
        string fileName,
        long completedBytes,
        long totalBytes,
        double baseProgress,
        double progressSpan)
    {
        // With an unknown or zero total, the bar stays at baseProgress with a plain "Saving"
        // label.
        if (totalBytes <= 0L)
        {
            ReportArtifactSnapshotProgress(
                $"Saving {fileName}...",
                baseProgress,
                "Saving");
            return;
        }

        // Clamping keeps a file that has grown past its listed size from pushing the bar beyond
        // its span.
        long boundedCompletedBytes = Math.Clamp(completedBytes, 0L, totalBytes);
        double progress = baseProgress + progressSpan * (boundedCompletedBytes / (double)totalBytes);
        ReportArtifactSnapshotProgress(
            $"Saving {fileName}...",
            progress,
            $"{FormatBytes(boundedCompletedBytes)} of {FormatBytes(totalBytes)}");
    }

    /// <summary>
    /// The worker thread calls this. Off the main thread it marshals itself over and blocks until
    /// the update is applied, so updates land in order and the worker waits for each one. The
    /// detail text also becomes Status. Blank detail and label are replaced with default text, and
    /// progress is clamped to 0..1.
    /// </summary>
    private void ReportArtifactSnapshotProgress(
        string detail,
        double progress,
        string progressText)
    {
        if (!MainThread.IsMainThread)
        {
            MainThread.InvokeOnMainThreadAsync(
                    () => ReportArtifactSnapshotProgress(detail, progress, progressText))
                .GetAwaiter()
                .GetResult();
            return;
        }

        artifactSnapshotProgressDetail = string.IsNullOrWhiteSpace(detail)
            ? "Saving artifact snapshot..."
            : detail.Trim();
        artifactSnapshotProgress = Math.Clamp(progress, 0, 1);
        artifactSnapshotProgressText = string.IsNullOrWhiteSpace(progressText)
            ? "Working"
            : progressText.Trim();
        Status = artifactSnapshotProgressDetail;
        OnPropertyChanged(nameof(IsSavingArtifactSnapshot));
        OnPropertyChanged(nameof(ArtifactSnapshotProgress));
        OnPropertyChanged(nameof(ArtifactSnapshotProgressText));
        OnPropertyChanged(nameof(ArtifactSnapshotProgressDetail));
        OnPropertyChanged(nameof(Status));
    }

    /// <summary>
    /// Uses the same main-thread marshalling as the progress report. A blank message keeps the
    /// current Status. PropertyChanged is raised even when the text is unchanged.
    /// </summary>
    private void SetStatus(string status)
    {
        if (!MainThread.IsMainThread)
        {
            MainThread.InvokeOnMainThreadAsync(() => SetStatus(status)).GetAwaiter().GetResult();
            return;
        }

        Status = string.IsNullOrWhiteSpace(status) ? Status : status.Trim();
        OnPropertyChanged(nameof(Status));
    }

    /// <summary>
    /// Builds a directory entry for the current location, for snapshots taken with no entry given.
    /// Its name is the root alias at the root, otherwise the last path segment. For example,
    /// "/logs/today/" normalizes to "logs/today" and gives the name "today".
    /// </summary>
    private FileSystemEntryViewModel CreateCurrentDirectoryEntry()
    {
        string rootAlias = !string.IsNullOrWhiteSpace(CurrentRoot)
            ? CurrentRoot
            : SelectedRoot?.Alias ?? string.Empty;
        string normalizedPath = NormalizeRemotePath(CurrentPath);
        return new FileSystemEntryViewModel
        {
            Name = string.IsNullOrWhiteSpace(normalizedPath)
                ? rootAlias
                : GetRemotePathFileName(normalizedPath),
            RelativePath = normalizedPath,
            RootAlias = rootAlias,
            Kind = "directory",
            SizeBytes = 0L
        };
    }

    /// <summary>
    /// Ordinal lookup in the last listing's roots. Returns an empty string when the alias is
    /// absent.
    /// </summary>
    private string ResolveRootPath(string rootAlias)
    {
        return AvailableRoots
            .FirstOrDefault(root => string.Equals(root.Alias, rootAlias, StringComparison.Ordinal))
            ?.Path ?? string.Empty;
    }

    /// <summary>
    /// Makes an entry's path relative to the snapshot target. Example: target "logs" and entry
    /// "logs/app/a.txt" give "app/a.txt". An entry equal to the target, or one outside its prefix,
    /// falls back to its bare name. An empty target keeps the entry's full path. The prefix match
    /// is ordinal and case-sensitive.
    /// </summary>
    private static string CreateSnapshotRelativePath(
        string targetRelativePath,
        FileSystemEntryViewModel entry)
    {
        string normalizedTarget = NormalizeRemotePath(targetRelativePath);
        string normalizedEntry = NormalizeRemotePath(entry.RelativePath);
        if (string.IsNullOrWhiteSpace(normalizedTarget))
        {
            return string.IsNullOrWhiteSpace(normalizedEntry)
                ? entry.Name
                : normalizedEntry;
        }

        if (string.Equals(normalizedEntry, normalizedTarget, StringComparison.Ordinal))
        {
            return entry.Name;
        }

        string prefix = normalizedTarget + "/";
        if (!normalizedEntry.StartsWith(prefix, StringComparison.Ordinal))
        {
            return entry.Name;
        }

        return normalizedEntry[prefix.Length..];
    }

    /// <summary>
    /// Turns a '/'-separated remote path into a local relative path under the snapshot folder. Each
    /// segment is trimmed and sanitized, then the segments are joined with the platform separator.
    /// Example: "docs/../notes" becomes "docs", "__", "notes". A path with no usable segments
    /// becomes "artifact".
    /// </summary>
    private static string BuildArchiveRelativePath(string path)
    {
        string normalized = NormalizeRemotePath(path);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return "artifact";
        }

        string[] parts = normalized
            .Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(SanitizePathSegment)
            .Where(segment => !string.IsNullOrWhiteSpace(segment))
            .ToArray();

        return parts.Length == 0
            ? "artifact"
            : Path.Combine(parts);
    }

    /// <summary>
    /// Replaces characters that are invalid in file names on the current platform with '_'. "." and
    /// ".." are renamed to "_" and "__" so that no segment can step to a parent folder. A blank
    /// result becomes "artifact".
    /// </summary>
    private static string SanitizePathSegment(string value)
    {
        char[] invalidCharacters = Path.GetInvalidFileNameChars();
        var builder = new StringBuilder(value.Length);
        foreach (char character in value.Trim())
        {
            builder.Append(invalidCharacters.Contains(character) ? '_' : character);
        }

        string sanitized = builder.ToString();
        if (sanitized is "." or "..")
        {
            return sanitized.Replace('.', '_');
        }

        return string.IsNullOrWhiteSpace(sanitized)
            ? "artifact"
            : sanitized;
    }

    private static string BuildArtifactSnapshotDirectoryName(DateTimeOffset capturedAtUtc, string snapshotId)
    {
        // Uses hyphens instead of colons in the time, since colons are not valid in Windows file
        // names. The time has seven fractional digits, followed by "-" and the 32-character hex
        // guid. The invariant culture keeps the digits independent of the user's locale.
        return capturedAtUtc.ToUniversalTime().ToString("yyyy-MM-dd'T'HH-mm-ss.fffffff'Z'", CultureInfo.InvariantCulture) + "-" + snapshotId;
    }

    /// <summary>
    /// Scales by 1024 up to GB and shows at most one decimal. For example, 1536 gives "1.5 KB" and
    /// 1048576 gives "1 MB". Sizes beyond GB still print in GB.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        if (bytes < 1024)
        {
            return $"{bytes} B";
        }

        double value = bytes / 1024.0;
        string unit = "KB";
        if (value >= 1024)
        {
            value /= 1024;
            unit = "MB";
        }

        if (value >= 1024)
        {
            value /= 1024;
            unit = "GB";
        }

        return $"{value:0.#} {unit}";
    }

    /// <summary>
    /// Last '/'-separated segment of the normalized path. A path without a slash is returned whole.
    /// </summary>
    private static string GetRemotePathFileName(string path)
    {
        string normalized = NormalizeRemotePath(path);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return string.Empty;
        }

        int separatorIndex = normalized.LastIndexOf('/');
        return separatorIndex >= 0
            ? normalized[(separatorIndex + 1)..]
            : normalized;
    }

    /// <summary>
    /// Removes the snapshot temp folder recursively. A missing folder or a blank path is a no-op.
    /// </summary>
    private static void TryDeleteDirectory(string directoryPath)
    {
        if (string.IsNullOrWhiteSpace(directoryPath) || !Directory.Exists(directoryPath))
        {
            return;
        }

        try
        {
            Directory.Delete(directoryPath, recursive: true);
        }
        catch
        {
            // The temp directory is best-effort cleanup.
        }
    }

    /// <summary>
    /// Creates or truncates the destination file, then requests the remote file in base64 chunks
    /// until the response's hasMore is false. A chunk may carry "text" instead, which is written as
    /// UTF-8. A failed call throws InvalidOperationException, and bytes already written stay in the
    /// destination file. The progress callback receives the running total after each chunk and once
    /// more at the end. Example: a 1.2 MB file is fetched at offsets 0, 524288 and 1048576.
    /// </summary>
    private async Task<long> WriteDownloadedFileAsync(
        FileSystemEntryViewModel entry,
        string destinationPath,
        CancellationToken cancellationToken,
        Action<long>? progress = null)
    {
        await using var output = new FileStream(
            destinationPath,
            FileMode.Create,
            FileAccess.Write,
            FileShare.None,
            DownloadChunkBytes,
            useAsync: true);

        long offset = 0;
        long bytesWritten = 0;
        string? expectedVersion = null;
        // Cancellation is checked before each request, so a cancel takes effect between chunks.
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var arguments = new JsonObject
            {
                ["root"] = entry.RootAlias,
                ["path"] = entry.RelativePath,
                ["offsetBytes"] = offset,
                ["maxBytes"] = DownloadChunkBytes,
                ["encoding"] = "base64"
            };
            // Once a version has been read, it is sent with every later chunk request, tying the
            // whole download to that version.
            if (!string.IsNullOrWhiteSpace(expectedVersion))
            {
                arguments["expectedVersion"] = expectedVersion;
            }

            RemoteToolInvocationResult result = await tools.ExecuteToolAsync(
                "files.download_file",
                arguments,
                cancellationToken).ConfigureAwait(false);
            if (!result.IsSuccess || result.Result is not JsonObject payload)
            {
                throw new InvalidOperationException(result.Message);
            }

            expectedVersion ??= RemoteToolJson.ReadString(payload, "version");
            string base64 = RemoteToolJson.ReadString(payload, "base64");
            if (!string.IsNullOrWhiteSpace(base64))
            {
                // Convert.FromBase64String throws FormatException on malformed data, which ends
                // the download.
                byte[] bytes = Convert.FromBase64String(base64);
                await output.WriteAsync(bytes, cancellationToken).ConfigureAwait(false);
                bytesWritten += bytes.Length;
                progress?.Invoke(bytesWritten);
            }
            else
            {
                string text = RemoteToolJson.ReadString(payload, "text");
                if (!string.IsNullOrEmpty(text))
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(text);
                    await output.WriteAsync(bytes, cancellationToken).ConfigureAwait(false);
                    bytesWritten += bytes.Length;
                    progress?.Invoke(bytesWritten);
                }
            }

            bool hasMore = RemoteToolJson.ReadBoolean(payload, "hasMore", false);
            if (!hasMore)
            {
                break;
            }

            // Prefers the server's next offset. It falls back to one chunk further when
            // nextOffsetBytes is missing.
            offset = RemoteToolJson.ReadLong(payload, "nextOffsetBytes", offset + DownloadChunkBytes);
        }

        // Reports the final total even when no chunk carried data, so a 0-byte file still reports
        // 0.
        progress?.Invoke(bytesWritten);
        return bytesWritten;
    }

    /// <summary>
    /// Reloads CurrentPath under the busy flag. On success the columns collapse to a single column.
    /// </summary>
    public async Task<OperationResult> RefreshDirectoryAsync()
    {
        if (!CanListDirectory)
        {
            return OperationResult.Failure("The selected app does not expose files.list_directory.");
        }

        return await RunBusyAsync(RefreshDirectoryCoreAsync);
    }

    public async Task<OperationResult> OpenSelectedEntryAsync()
    {
        return await OpenEntryAsync(SelectedEntry);
    }

    /// <summary>
    /// Only directories open. The entry's own column is looked up so the new listing replaces every
    /// column after it.
    /// </summary>
    public async Task<OperationResult> OpenEntryAsync(FileSystemEntryViewModel? entry)
    {
        if (entry is null)
        {
            return OperationResult.Failure("Select a directory first.");
        }

        if (!entry.IsDirectory)
        {
            return OperationResult.Failure("Only directories can be opened.");
        }

        FileSystemColumnViewModel? column = FindColumn(entry);
        return await OpenDirectoryColumnAsync(column, entry);
    }

    /// <summary>
    /// Selecting a directory only marks it. Selecting a file also drops the columns after the
    /// file's column and makes that column's directory current, so the push target follows it.
    /// </summary>
    public OperationResult SelectColumnEntry(FileSystemColumnViewModel? column, FileSystemEntryViewModel? entry)
    {
        if (column is null || entry is null)
        {
            return OperationResult.Success("No file system entry selected.");
        }

        SelectEntryInColumn(column, entry);
        if (entry.IsDirectory)
        {
            Status = $"Selected {entry.Name}.";
            OnPropertyChanged(nameof(Status));
            return OperationResult.Success(Status);
        }

        RemoveColumnsAfter(column);
        ApplyCurrentDirectory(column.RootAlias, column.RelativePath);
        Status = $"Selected {entry.Name}.";
        OnPropertyChanged(nameof(Status));
        return OperationResult.Success(Status);
    }

    /// <summary>
    /// Selects the entry, finding its column when none is given, then opens it as a new column if
    /// it is a directory. When a file has no column, SelectedEntry is still set, but
    /// SelectColumnEntry returns the "No file system entry selected." result.
    /// </summary>
    public async Task<OperationResult> BrowseColumnEntryAsync(
        FileSystemColumnViewModel? column,
        FileSystemEntryViewModel? entry)
    {
        if (entry is null)
        {
            return OperationResult.Success("No file system entry selected.");
        }

        column ??= FindColumn(entry);
        if (column is not null)
        {
            SelectEntryInColumn(column, entry);
        }
        else
        {
            SelectedEntry = entry;
        }

        return entry.IsDirectory
            ? await OpenDirectoryColumnAsync(column, entry)
            : SelectColumnEntry(column, entry);
    }

    public async Task<OperationResult> BrowseEntryAsync(FileSystemEntryViewModel? entry)
    {
        if (entry is null)
        {
            return OperationResult.Success("No file system entry selected.");
        }

        return await BrowseColumnEntryAsync(FindColumn(entry), entry);
    }

    /// <summary>
    /// Moves CurrentPath one level up and reloads, which collapses the columns to one. For example,
    /// "a/b/c" becomes "a/b", and "a" becomes the root "".
    /// </summary>
    public async Task<OperationResult> NavigateUpAsync()
    {
        CurrentPath = GetParentPath(CurrentPath);
        OnPropertyChanged(nameof(CurrentPath));
        return await RefreshDirectoryAsync();
    }

    /// <summary>
    /// Applies one listing response: it replaces AvailableRoots and moves the current root and path
    /// to the ones the response reports. It sorts entries with directories first, then by name
    /// ignoring case, fills Entries and writes a count to Status. A null payload clears Entries and
    /// returns null.
    /// </summary>
    private FileSystemDirectorySnapshot? ApplyDirectoryResult(JsonObject? payload)
    {
        if (payload is null)
        {
            ObservableCollectionSync.Replace(Entries, Array.Empty<FileSystemEntryViewModel>());
            Status = "Directory response did not include a result object.";
            NotifyStateChanged();
            return null;
        }

        ToolRootOptionViewModel[] availableRoots = (payload["availableRoots"] as JsonArray)?
            .OfType<JsonObject>()
            .Select(root => new ToolRootOptionViewModel
            {
                Alias = RemoteToolJson.ReadString(root, "alias"),
                Path = RemoteToolJson.ReadString(root, "path")
            })
            .Where(root => !string.IsNullOrWhiteSpace(root.Alias))
            .ToArray()
            ?? [];
        ObservableCollectionSync.Replace(AvailableRoots, availableRoots);

        // Falls back to the current root and path when the response omits them.
        string rootAlias = RemoteToolJson.ReadString(payload, "rootAlias", CurrentRoot);
        string relativePath = NormalizeRemotePath(RemoteToolJson.ReadString(payload, "relativePath", CurrentPath));
        ApplyCurrentDirectory(rootAlias, relativePath);

        FileSystemEntryViewModel[] entries = (payload["entries"] as JsonArray)?
            .OfType<JsonObject>()
            .Select(CreateEntry)
            .OrderByDescending(entry => entry.IsDirectory)
            .ThenBy(entry => entry.Name, StringComparer.OrdinalIgnoreCase)
            .ToArray()
            ?? [];
        ObservableCollectionSync.Replace(Entries, entries);

        bool truncated = RemoteToolJson.ReadBoolean(payload, "truncated", false);
        Status = truncated
            ? $"Showing first {Entries.Count} item(s); result was truncated."
            : $"Showing {Entries.Count} item(s).";
        NotifyStateChanged();
        // CurrentPath has just been normalized by ApplyCurrentDirectory, so the snapshot carries
        // the normalized form.
        return new FileSystemDirectorySnapshot(
            string.IsNullOrWhiteSpace(rootAlias) ? CurrentRoot : rootAlias,
            CurrentPath,
            entries,
            Status);
    }

    /// <summary>
    /// Lists CurrentPath non-recursively, up to 500 entries, then replaces all columns with that
    /// single listing and clears the selection. PushFileAsync calls this directly from inside its
    /// own busy scope.
    /// </summary>
    private async Task<OperationResult> RefreshDirectoryCoreAsync()
    {
        if (!tools.HasTool("files.list_directory"))
        {
            return OperationResult.Failure("The selected app does not expose files.list_directory.");
        }

        var arguments = new JsonObject
        {
            ["path"] = CurrentPath?.Trim() ?? string.Empty,
            ["includeHidden"] = IncludeHidden,
            ["recursive"] = false,
            ["maxEntries"] = 500
        };

        if (!string.IsNullOrWhiteSpace(CurrentRoot))
        {
            arguments["root"] = CurrentRoot;
        }

        Status = "Loading directory...";
        RemoteToolInvocationResult result = await tools.ExecuteToolAsync(
            "files.list_directory",
            arguments);

        // A failed call leaves the existing entries and columns as they are and puts the error
        // message in Status.
        if (!result.IsSuccess)
        {
            Status = result.Message;
            return OperationResult.Failure(result.Message);
        }

        FileSystemDirectorySnapshot? snapshot = ApplyDirectoryResult(result.Result as JsonObject);
        if (snapshot is null)
        {
            // A null snapshot means the result object was missing. ApplyDirectoryResult has
            // already written the reason to Status.
            return OperationResult.Failure(Status);
        }

        ObservableCollectionSync.Replace(
            Columns,
            [CreateColumn(snapshot)]);
        SelectedEntry = null;
        OnPropertyChanged(nameof(HasColumns));
        return OperationResult.Success(Status);
    }

    /// <summary>
    /// Loads the entry's directory under the busy flag and appends it after sourceColumn, dropping
    /// every column that followed it.
    /// </summary>
    private async Task<OperationResult> OpenDirectoryColumnAsync(
        FileSystemColumnViewModel? sourceColumn,
        FileSystemEntryViewModel entry)
    {
        return await RunBusyAsync(async () =>
        {
            FileSystemDirectorySnapshot? snapshot = await LoadDirectorySnapshotAsync(
                entry.RootAlias,
                entry.RelativePath);
            if (snapshot is null)
            {
                return OperationResult.Failure(Status);
            }

            ReplaceColumnsAfter(sourceColumn, CreateColumn(snapshot));
            return OperationResult.Success(Status);
        });
    }

    /// <summary>
    /// Builds the same request as a refresh, but with the entry's root and a normalized path.
    /// Returns null with Status set when the tool is missing or the call fails.
    /// </summary>
    private async Task<FileSystemDirectorySnapshot?> LoadDirectorySnapshotAsync(
        string rootAlias,
        string path)
    {
        if (!tools.HasTool("files.list_directory"))
        {
            Status = "The selected app does not expose files.list_directory.";
            return null;
        }

        var arguments = new JsonObject
        {
            ["path"] = NormalizeRemotePath(path),
            ["includeHidden"] = IncludeHidden,
            ["recursive"] = false,
            ["maxEntries"] = 500
        };

        if (!string.IsNullOrWhiteSpace(rootAlias))
        {
            arguments["root"] = rootAlias;
        }

        Status = "Loading directory...";
        RemoteToolInvocationResult result = await tools.ExecuteToolAsync(
            "files.list_directory",
            arguments);

        if (!result.IsSuccess)
        {
            Status = result.Message;
            return null;
        }

        return ApplyDirectoryResult(result.Result as JsonObject);
    }

    /// <summary>
    /// Column title is the root alias at the root, otherwise the last path segment.
    /// </summary>
    private FileSystemColumnViewModel CreateColumn(FileSystemDirectorySnapshot snapshot)
    {
        var column = new FileSystemColumnViewModel
        {
            RootAlias = snapshot.RootAlias,
            RelativePath = snapshot.RelativePath,
            Title = string.IsNullOrWhiteSpace(snapshot.RelativePath)
                ? snapshot.RootAlias
                : Path.GetFileName(snapshot.RelativePath)
        };

        ObservableCollectionSync.Replace(column.Entries, snapshot.Entries);
        return column;
    }

    /// <summary>
    /// Keeps columns up to and including the source column, drops the rest and appends the new one.
    /// Example: [A, B, C] with source A becomes [A, D]. A null or unknown source appends after the
    /// last column.
    /// </summary>
    private void ReplaceColumnsAfter(
        FileSystemColumnViewModel? sourceColumn,
        FileSystemColumnViewModel newColumn)
    {
        int index = sourceColumn is null
            ? Columns.Count - 1
            : Columns.IndexOf(sourceColumn);

        if (index < 0)
        {
            index = Columns.Count - 1;
        }

        while (Columns.Count > index + 1)
        {
            Columns.RemoveAt(Columns.Count - 1);
        }

        Columns.Add(newColumn);
        OnPropertyChanged(nameof(HasColumns));
    }

    /// <summary>
    /// Same trimming as ReplaceColumnsAfter but adds nothing. An unknown column leaves Columns
    /// unchanged.
    /// </summary>
    private void RemoveColumnsAfter(FileSystemColumnViewModel sourceColumn)
    {
        int index = Columns.IndexOf(sourceColumn);
        if (index < 0)
        {
            return;
        }

        while (Columns.Count > index + 1)
        {
            Columns.RemoveAt(Columns.Count - 1);
        }

        OnPropertyChanged(nameof(HasColumns));
    }

    /// <summary>
    /// First column whose Entries contains the entry, or null when none does.
    /// </summary>
    private FileSystemColumnViewModel? FindColumn(FileSystemEntryViewModel entry)
    {
        return Columns.FirstOrDefault(column => column.Entries.Contains(entry));
    }

    private void SelectEntryInColumn(
        FileSystemColumnViewModel column,
        FileSystemEntryViewModel entry)
    {
        // The SelectedEntry setter returns early for an unchanged entry, so the explicit call
        // re-applies the column marks even then.
        SelectedEntry = entry;
        ApplySelectedEntryToColumns(entry);
    }

    /// <summary>
    /// Marks the entry by reference in every column and points each column's SelectedEntry at its
    /// match. Columns that don't contain the entry get null.
    /// </summary>
    private void ApplySelectedEntryToColumns(FileSystemEntryViewModel? entry)
    {
        foreach (FileSystemColumnViewModel column in Columns)
        {
            FileSystemEntryViewModel? columnSelection = null;
            foreach (FileSystemEntryViewModel item in column.Entries)
            {
                bool isSelected = ReferenceEquals(item, entry);
                item.IsSelected = isSelected;
                if (isSelected)
                {
                    columnSelection = item;
                }
            }

            column.SelectedEntry = columnSelection;
        }
    }

    private void ApplyCurrentDirectory(string rootAlias, string relativePath)
    {
        // An ordinal alias match is preferred. Otherwise the current root is kept, and when there
        // is none the first available root is used.
        SelectedRoot = AvailableRoots.FirstOrDefault(root => string.Equals(root.Alias, rootAlias, StringComparison.Ordinal))
            ?? SelectedRoot
            ?? AvailableRoots.FirstOrDefault();

        CurrentPath = NormalizeRemotePath(relativePath);
        // The push target follows every change of the current directory.
        PushDirectoryPath = CurrentPath;
        OnPropertyChanged(nameof(CurrentPath));
        OnPropertyChanged(nameof(PushDirectoryPath));
    }

    /// <summary>
    /// Missing fields get defaults: the name "(unnamed)", the kind "file" and the current root as
    /// alias.
    /// </summary>
    private FileSystemEntryViewModel CreateEntry(JsonObject entry)
    {
        return new FileSystemEntryViewModel
        {
            Name = RemoteToolJson.ReadString(entry, "name", "(unnamed)"),
            RelativePath = NormalizeRemotePath(RemoteToolJson.ReadString(entry, "relativePath")),
            RootAlias = RemoteToolJson.ReadString(entry, "rootAlias", CurrentRoot),
            Kind = RemoteToolJson.ReadString(entry, "kind", "file"),
            SizeBytes = RemoteToolJson.ReadLong(entry, "sizeBytes"),
            FileExtension = RemoteToolJson.ReadString(entry, "fileExtension"),
            MimeType = RemoteToolJson.ReadString(entry, "mimeType"),
            LastModifiedUtc = RemoteToolJson.ReadString(entry, "lastModifiedUtc")
        };
    }

    /// <summary>
    /// Blank input or "." becomes the root "". Backslashes become '/', and leading and trailing
    /// slashes are trimmed. Example: " \\data\\logs\\ " becomes "data/logs". Inner "." segments are
    /// kept.
    /// </summary>
    private static string NormalizeRemotePath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path) || path.Trim() == ".")
        {
            return string.Empty;
        }

        return path.Trim().Replace('\\', '/').Trim('/');
    }

    /// <summary>
    /// Takes the text before the last '/'. After normalization there is no leading slash, so a
    /// single segment yields the root "".
    /// </summary>
    private static string GetParentPath(string? path)
    {
        string normalized = NormalizeRemotePath(path);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return string.Empty;
        }

        int separatorIndex = normalized.LastIndexOf('/');
        return separatorIndex > 0
            ? normalized[..separatorIndex]
            : string.Empty;
    }

    /// <summary>
    /// A cancelled pick returns success without changing anything. A picked file sets the local
    /// path and the upload name. The target directory defaults to CurrentPath only when it is still
    /// blank.
    /// </summary>
    public async Task<OperationResult> PickPushFileAsync()
    {
        string? filePath = await pickerService.PickFileAsync("Choose file to push");
        if (string.IsNullOrWhiteSpace(filePath))
        {
            return OperationResult.Success("File selection cancelled.");
        }

        PushLocalFilePath = filePath;
        PushFileName = Path.GetFileName(filePath);
        if (string.IsNullOrWhiteSpace(PushDirectoryPath))
        {
            PushDirectoryPath = CurrentPath;
        }

        OnPropertyChanged(nameof(PushLocalFilePath));
        OnPropertyChanged(nameof(PushFileName));
        OnPropertyChanged(nameof(PushDirectoryPath));
        OnPropertyChanged(nameof(CanPushFile));
        return OperationResult.Success($"Selected {PushFileName}.");
    }

    /// <summary>
    /// Uploads the chosen host file under the busy flag. The target directory is PushDirectoryPath,
    /// or CurrentPath when that is blank. A blank root or name is passed as null, and missing
    /// target directories are created. A transport failure leaves the sheet open. Otherwise the
    /// directory is reloaded and the sheet closes, even if the tool itself reported failure.
    /// </summary>
    public async Task<OperationResult> PushFileAsync()
    {
        if (string.IsNullOrWhiteSpace(PushLocalFilePath))
        {
            return OperationResult.Failure("Choose a host file first.");
        }

        return await RunBusyAsync(async () =>
        {
            HostRuntimeAppToolResponse response = await tools.PushFileToAppAsync(
                PushLocalFilePath,
                string.IsNullOrWhiteSpace(PushDirectoryPath) ? CurrentPath : PushDirectoryPath,
                string.IsNullOrWhiteSpace(CurrentRoot) ? null : CurrentRoot,
                string.IsNullOrWhiteSpace(PushFileName) ? null : PushFileName,
                PushOverwrite,
                createDirectory: true);

            if (!response.Success || response.Envelope is null)
            {
                Status = response.Message;
                return OperationResult.Failure(response.Message);
            }

            RemoteToolInvocationResult result = RemoteToolInvocationResult.FromEnvelope(
                response.Envelope,
                "files.push_file");
            // The refresh below replaces Status with the listing summary, so the push message
            // reaches the caller only through the returned result.
            Status = result.Message;

            await RefreshDirectoryCoreAsync();
            IsPushSheetVisible = false;
            OnPropertyChanged(nameof(IsPushSheetVisible));

            return result.IsSuccess
                ? OperationResult.Success(result.Message)
                : OperationResult.Failure(result.Message);
        });
    }

    /// <summary>
    /// Each time the sheet opens, the upload target is reset to the current directory.
    /// </summary>
    public void ShowPushSheet()
    {
        PushDirectoryPath = string.IsNullOrWhiteSpace(CurrentPath)
            ? string.Empty
            : CurrentPath;
        IsPushSheetVisible = true;
        OnPropertyChanged(nameof(PushDirectoryPath));
        OnPropertyChanged(nameof(IsPushSheetVisible));
    }

    public void HidePushSheet()
    {
        IsPushSheetVisible = false;
        OnPropertyChanged(nameof(IsPushSheetVisible));
    }
}
