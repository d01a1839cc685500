/*
 * Wraps captured session snapshots and their entries as bindable view models, and groups entries
 * into titled columns that track one selected entry. Each wrapper reads its display values from
 * the wrapped record on every get, so only selection state is stored in the view models
 * themselves. Size text in both detail summaries comes from the shared byte formatter at the end
 * of the file.
 */
using System.Collections.ObjectModel;
using System.IO;
using Melreto.Studio.Mvvm;

namespace Melreto.Studio.ViewModels;

internal sealed class SessionArtifactSnapshotViewModel : BaseViewModel
{
    private bool isSelected;

    public SessionArtifactSnapshotViewModel(SessionArtifactSnapshot snapshot)
    {
        Snapshot = snapshot ?? throw new ArgumentNullException(nameof(snapshot));
    }

    public SessionArtifactSnapshot Snapshot { get; }

    public string SnapshotId => Snapshot.SnapshotId;
    public DateTimeOffset CapturedAtUtc => Snapshot.CapturedAtUtc;

    public string IconGlyph => "\uE256"; 

    /// <summary>
    /// Falls back to RootAlias when Name is null, empty or only whitespace.
    /// </summary>
    public string Title => string.IsNullOrWhiteSpace(Snapshot.Name)
        ? Snapshot.RootAlias
        : Snapshot.Name;

    /// <summary>
    /// Converts the UTC capture time to the machine's local zone and shows only the 24-hour time,
    /// so captures from different days can show the same text.
    /// </summary>
    public string TimeDisplay => Snapshot.CapturedAtUtc
        .ToLocalTime()
        .ToString("HH:mm:ss");

    public string DetailSummary =>
        $"{Snapshot.FileCount} file(s), {Snapshot.DirectoryCount} folder(s), {SessionArtifactSizeFormatter.FormatBytes(Snapshot.ByteCount)}";

    public string SnapshotIdDisplay => $"Snapshot {Snapshot.SnapshotId}";

    public bool IsSelected
    {
        get => isSelected;
        set
        {
            // An unchanged value returns early, so setting the same selection again raises no
            // notification.
            if (isSelected == value)
            {
                return;
            }

            isSelected = value;
            OnPropertyChanged();
        }
    }
}

internal sealed class SessionArtifactColumnViewModel : BaseViewModel
{
    private string title;
    private string parentPath;
    private SessionArtifactEntryViewModel? selectedEntry;

    public required string Title
    {
        get => title;
        init
        {
            // The field starts null, so the first non-null value given at creation is stored and
            // announced through OnPropertyChanged.
            if (string.Equals(title, value, StringComparison.Ordinal))
            {
                return;
            }

            title = value;
            OnPropertyChanged();
        }
    }

    public required string ParentPath
    {
        get => parentPath;
        init
        {
            if (string.Equals(parentPath, value, StringComparison.Ordinal))
            {
                return;
            }

            parentPath = value;
            OnPropertyChanged();
        }
    }

    public ObservableCollection<SessionArtifactEntryViewModel> Entries { get; } = [];

    public SessionArtifactEntryViewModel? SelectedEntry
    {
        get => selectedEntry;
        set
        {
            if (Equals(selectedEntry, value))
            {
                return;
            }

            selectedEntry = value;
            OnPropertyChanged();
        }
    }
}

internal sealed class SessionArtifactEntryViewModel : BaseViewModel
{
    private bool isSelected;

    public SessionArtifactEntryViewModel(SessionArtifactEntry entry, string localPath)
    {
        Entry = entry ?? throw new ArgumentNullException(nameof(entry));
        // localPath is stored without a null check, unlike entry.
        LocalPath = localPath;
    }

    public SessionArtifactEntry Entry { get; }

    public string LocalPath { get; }

    public string Name => Entry.Name;

    public string SnapshotRelativePath => Entry.SnapshotRelativePath;

    public string Kind => Entry.Kind;

    public long SizeBytes => Entry.SizeBytes;

    /// <summary>
    /// Only a Kind equal to "directory", ignoring case, counts as a folder. Any other value,
    /// including null, makes the entry a file.
    /// </summary>
    public bool IsDirectory => string.Equals(Kind, "directory", StringComparison.OrdinalIgnoreCase);

    public bool IsFile => !IsDirectory;

    /// <summary>
    /// Checks the disk on every read. The result follows the file appearing or disappearing, but it
    /// is neither cached nor announced when it changes.
    /// </summary>
    public bool CanPreview => IsFile && File.Exists(LocalPath);

    public bool CanOpenExternally => File.Exists(LocalPath) || Directory.Exists(LocalPath);

    public bool CanReveal => CanOpenExternally;

    /// <summary>
    /// Any system other than Windows gets the Finder wording.
    /// </summary>
    public string RevealActionText =>
        OperatingSystem.IsWindows()
            ? "Reveal in Explorer"
            : "Reveal in Finder";

    public string IconGlyph => IsDirectory
        ? "\uE24A"
        : "\uE230";

    public string DetailSummary
    {
        get
        {
            if (IsDirectory)
            {
                return "Folder";
            }

            // Files show their formatted size, followed by the MIME type after a middle dot when
            // one is set. For example, 2048 bytes with text/plain gives "2 KB · text/plain".
            return string.IsNullOrWhiteSpace(Entry.MimeType)
                ? SessionArtifactSizeFormatter.FormatBytes(SizeBytes)
                : $"{SessionArtifactSizeFormatter.FormatBytes(SizeBytes)} · {Entry.MimeType}";
        }
    }

    public bool IsSelected
    {
        get => isSelected;
        set
        {
            if (isSelected == value)
            {
                return;
            }

            isSelected = value;
            OnPropertyChanged();
        }
    }
}

internal static class SessionArtifactSizeFormatter
{
    /// <summary>
    /// Values under 1024 print as whole bytes, negatives included, so 1023 gives "1023 B". Larger
    /// values are divided by 1024 once per step and keep at most one decimal: 1100 gives 1.07 and
    /// prints "1.1 KB", and 5242880 gives "5 MB".
    /// </summary>
    public static string FormatBytes(long bytes)
    {
        if (bytes < 1024)
        {
            return $"{bytes} B";
        }

        var value = bytes / 1024d;
        string suffix = "KB";
        if (value >= 1024)
        {
            value /= 1024;
            suffix = "MB";
        }

        // GB is the largest unit, so 2 TiB prints as "2048 GB".
        if (value >= 1024)
        {
            value /= 1024;
            suffix = "GB";
        }

        return $"{value:0.#} {suffix}";
    }
}
