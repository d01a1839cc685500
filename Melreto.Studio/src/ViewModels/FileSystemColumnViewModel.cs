using System.Collections.ObjectModel;

namespace Melreto.Studio.ViewModels;

/// <summary>
/// Represents a single directory column in the Studio workspace miller view.
/// </summary>
internal sealed class FileSystemColumnViewModel : Mvvm.BaseViewModel
{
    private string rootAlias = string.Empty;
    private string relativePath = string.Empty;
    private string title = string.Empty;
    private FileSystemEntryViewModel? selectedEntry;

    /// <summary>
    /// Gets or sets the managed root alias.
    /// </summary>
    public required string RootAlias
    {
        get => rootAlias;
        init
        {
            if (string.Equals(rootAlias, value, StringComparison.Ordinal))
            {
                return;
            }

            rootAlias = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Gets or sets the relative directory path represented by this column.
    /// </summary>
    public required string RelativePath
    {
        get => relativePath;
        init
        {
            if (string.Equals(relativePath, value, StringComparison.Ordinal))
            {
                return;
            }

            relativePath = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Gets or sets the displayed column title.
    /// </summary>
    public required string Title
    {
        get => title;
        init
        {
            if (string.Equals(title, value, StringComparison.Ordinal))
            {
                return;
            }

            title = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Gets the directory contents for this column.
    /// </summary>
    public ObservableCollection<FileSystemEntryViewModel> Entries { get; } = new();

    /// <summary>
    /// Gets or sets the currently selected row in this column.
    /// </summary>
    public FileSystemEntryViewModel? SelectedEntry
    {
        get => selectedEntry;
        set
        {
            // Equals compares references unless the entry type overrides it, so reselecting the
            // same row raises nothing.
            if (Equals(selectedEntry, value))
            {
                return;
            }

            selectedEntry = value;
            OnPropertyChanged();
        }
    }
}

/// <summary>
/// Captures the result of fetching a directory snapshot.
/// </summary>
/// <param name="rootAlias">The managed root alias.</param>
/// <param name="relativePath">The relative directory path.</param>
/// <param name="entries">The entries returned for the directory.</param>
/// <param name="status">The current load or error status.</param>
internal sealed class FileSystemDirectorySnapshot(
    string rootAlias,
    string relativePath,
    IReadOnlyList<FileSystemEntryViewModel> entries,
    string status)
{
    public string RootAlias { get; } = rootAlias;

    public string RelativePath { get; } = relativePath;

    public IReadOnlyList<FileSystemEntryViewModel> Entries { get; } = entries;

    public string Status { get; } = status;
}

/// <summary>
/// Represents a file system row in a Studio workspace column.
/// </summary>
internal sealed class FileSystemEntryViewModel : Mvvm.BaseViewModel
{
    /// <summary>
    /// These fields are readonly yet assigned in init accessors, which C# allows because init runs
    /// during object construction.
    /// </summary>
    private readonly string fileExtension = string.Empty;
    private readonly string mimeType = string.Empty;
    private readonly string lastModifiedUtc = string.Empty;
    private string name = string.Empty;
    private string relativePath = string.Empty;
    private string rootAlias = string.Empty;
    private string kind = string.Empty;
    private long sizeBytes;
    private bool isSelected;

    /// <summary>
    /// Gets or sets the item name.
    /// </summary>
    public required string Name
    {
        get => name;
        init
        {
            // The field starts as an empty string, so initializing with an empty value raises no
            // change.
            if (string.Equals(name, value, StringComparison.Ordinal))
            {
                return;
            }

            name = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Gets or sets the relative file system path.
    /// </summary>
    public required string RelativePath
    {
        get => relativePath;
        init
        {
            if (string.Equals(relativePath, value, StringComparison.Ordinal))
            {
                return;
            }

            relativePath = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Gets or sets the managed root alias.
    /// </summary>
    public required string RootAlias
    {
        get => rootAlias;
        init
        {
            if (string.Equals(rootAlias, value, StringComparison.Ordinal))
            {
                return;
            }

            rootAlias = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Gets or sets the entry kind, directory or file.
    /// </summary>
    public required string Kind
    {
        get => kind;
        init
        {
            if (string.Equals(kind, value, StringComparison.Ordinal))
            {
                return;
            }

            kind = value;
            // Kind drives the directory flags, the icon and the summary text, so all four derived
            // values are raised with it.
            OnPropertyChanged(nameof(IsDirectory));
            OnPropertyChanged(nameof(IsFile));
            OnPropertyChanged(nameof(IconGlyph));
            OnPropertyChanged(nameof(DetailSummary));
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Gets or sets the item size in bytes.
    /// </summary>
    public long SizeBytes
    {
        get => sizeBytes;
        init
        {
            if (sizeBytes == value)
            {
                return;
            }

            sizeBytes = value;
            // Size feeds only the file summary; directories show "Directory" whatever their size.
            OnPropertyChanged(nameof(DetailSummary));
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Gets or sets the file extension.
    /// </summary>
    public string FileExtension
    {
        get => fileExtension;
        init
        {
            if (string.Equals(fileExtension, value, StringComparison.Ordinal))
            {
                return;
            }

            fileExtension = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Gets or sets the MIME type.
    /// </summary>
    public string MimeType
    {
        get => mimeType;
        init
        {
            if (string.Equals(mimeType, value, StringComparison.Ordinal))
            {
                return;
            }

            mimeType = value;
            OnPropertyChanged(nameof(DetailSummary));
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Gets or sets the last modified UTC timestamp.
    /// </summary>
    public string LastModifiedUtc
    {
        get => lastModifiedUtc;
        init
        {
            if (string.Equals(lastModifiedUtc, value, StringComparison.Ordinal))
            {
                return;
            }

            lastModifiedUtc = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Gets a value indicating whether the item is a directory.
    /// </summary>
    public bool IsDirectory => string.Equals(Kind, "directory", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Gets a value indicating whether the item is a file.
    /// </summary>
    public bool IsFile => !IsDirectory;

    /// <summary>
    /// Gets the glyph used for the item icon.
    /// </summary>
    public string IconGlyph => IsDirectory ? "\uE24A" : "\uE230";

    /// <summary>
    /// Gets a compact metadata summary for the item.
    /// </summary>
    public string DetailSummary => IsDirectory ? "Directory" : $"{FormatBytes(SizeBytes)} · {MimeType}";

    /// <summary>
    /// Gets or sets a value indicating whether the row is selected.
    /// </summary>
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

    /// <summary>
    /// Divides by 1024 per step and stops at GB, so larger sizes are shown as large GB counts.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        // Values under 1024, including zero and negatives, are shown as whole bytes with no
        // scaling.
        if (bytes < 1024)
        {
            return $"{bytes} B";
        }

        var value = bytes / 1024d;
        var unit = "KB";

        // Each check works on the already-divided value: 5,242,880 bytes gives 5120 KB, then 5 MB.
        if (value >= 1024)
        {
            value /= 1024d;
            unit = "MB";
        }

        if (value >= 1024)
        {
            value /= 1024d;
            unit = "GB";
        }

        // At most one decimal place, with a trailing zero dropped: 1024 bytes prints "1 KB", 1536
        // prints "1.5 KB".
        return $"{value:0.#} {unit}";
    }
}
