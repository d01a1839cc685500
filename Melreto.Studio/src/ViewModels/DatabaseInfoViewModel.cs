/*
 * Describes one database file in a selectable list. Name, full and relative path, root alias, size
 * and last-modified text are set once through init accessors; only IsSelected changes afterwards.
 * Each accessor skips an unchanged value and otherwise raises a notification. It also raises
 * DetailSummary when one of its three parts changes, since that line joins the root alias,
 * relative path and readable size.
 */
using Melreto.Studio.Mvvm;

namespace Melreto.Studio.ViewModels;

internal sealed class DatabaseInfoViewModel : BaseViewModel
{
    private readonly string databaseName = string.Empty;
    private readonly string databasePath = string.Empty;
    private readonly string relativePath = string.Empty;
    private readonly string rootAlias = string.Empty;
    private readonly long sizeBytes;
    private readonly string lastModifiedUtc = string.Empty;
    private bool isSelected;

    public required string Name
    {
        get => databaseName;
        init
        {
            if (string.Equals(databaseName, value, StringComparison.Ordinal))
            {
                return;
            }

            databaseName = value;
            OnPropertyChanged(nameof(Name));
        }
    }

    public required string Path
    {
        get => databasePath;
        init
        {
            if (string.Equals(databasePath, value, StringComparison.Ordinal))
            {
                return;
            }

            databasePath = value;
            OnPropertyChanged(nameof(Path));
        }
    }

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
            OnPropertyChanged(nameof(DetailSummary));
            OnPropertyChanged(nameof(RelativePath));
        }
    }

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
            OnPropertyChanged(nameof(DetailSummary));
            OnPropertyChanged(nameof(RootAlias));
        }
    }

    /// <summary>
    /// Not required, so it stays 0 when omitted, and DetailSummary then shows 0 B.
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
            OnPropertyChanged(nameof(DetailSummary));
            OnPropertyChanged(nameof(SizeBytes));
        }
    }

    public required string LastModifiedUtc
    {
        get => lastModifiedUtc;
        init
        {
            if (string.Equals(lastModifiedUtc, value, StringComparison.Ordinal))
            {
                return;
            }

            lastModifiedUtc = value;
            OnPropertyChanged(nameof(LastModifiedUtc));
        }
    }

    public string DetailSummary
        => $"{RootAlias} · {RelativePath} · {FormatBytes(SizeBytes)}";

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
            OnPropertyChanged(nameof(IsSelected));
        }
    }

    /// <summary>
    /// Below 1024 bytes, including negative counts, the raw number is printed. Otherwise the size
    /// is divided into KB, and again into MB once it reaches 1024 KB, shown with at most one
    /// decimal. E.g. 1536 gives 1.5 KB; 5,000,000 gives 4882.8 KB, then 4.8 MB; larger sizes stay
    /// in MB.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        if (bytes < 1024)
        {
            return $"{bytes} B";
        }

        double value = bytes / 1024d;
        var unit = "KB";
        if (value >= 1024)
        {
            value /= 1024;
            unit = "MB";
        }

        return $"{value:0.#} {unit}";
    }
}
