/// <summary>
/// Files and folders copied from the device app at one moment, stored under
/// <c>artifacts/{ArtifactDirectoryName}/</c> in the session folder.
/// </summary>
public sealed record SessionArtifactSnapshot
{
    public string SnapshotId { get; init; } = string.Empty;

    public DateTimeOffset CapturedAtUtc { get; init; }

    public string Source { get; init; } = string.Empty;

    public string RootAlias { get; init; } = string.Empty;

    public string? RootPath { get; init; }

    public string RelativePath { get; init; } = string.Empty;

    public string Name { get; init; } = string.Empty;

    public string Kind { get; init; } = string.Empty;

    public string ArtifactDirectoryName { get; init; } = string.Empty;

    public int DirectoryCount { get; init; }

    public int FileCount { get; init; }

    public long ByteCount { get; init; }

    public bool Truncated { get; init; }

    public IReadOnlyList<SessionArtifactEntry> Entries { get; init; } = [];
}

/// <summary>
/// One file or folder of an artifact snapshot. <see cref="SnapshotRelativePath"/> places it in the
/// snapshot's tree; <see cref="ArchiveRelativePath"/> is where its copy lies in the snapshot folder.
/// </summary>
public sealed record SessionArtifactEntry
{
    public string Name { get; init; } = string.Empty;

    public string RootAlias { get; init; } = string.Empty;

    public string RelativePath { get; init; } = string.Empty;

    public string SnapshotRelativePath { get; init; } = string.Empty;

    public string Kind { get; init; } = string.Empty;

    public long SizeBytes { get; init; }

    public string FileExtension { get; init; } = string.Empty;

    public string MimeType { get; init; } = string.Empty;

    public string LastModifiedUtc { get; init; } = string.Empty;

    public string ArchiveRelativePath { get; init; } = string.Empty;
}

/// <summary>
/// Artifact paths are '/'-separated and relative, with no leading, trailing or doubled separators.
/// </summary>
public static class SessionArtifactPathNormalizer
{
    /// <summary>
    /// Backslashes become '/', empty and "." segments are dropped; null or blank gives "".
    /// </summary>
    public static string Normalize(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return string.Empty;
        }

        var segments = path.Trim()
            .Replace('\\', '/')
            .Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(segment => segment != ".");
        return string.Join('/', segments);
    }

    /// <summary>
    /// "a/b/c" gives "a/b"; a top-level path gives "".
    /// </summary>
    public static string GetParentPath(string? path)
    {
        var normalized = Normalize(path);
        var separatorIndex = normalized.LastIndexOf('/');
        return separatorIndex < 0 ? string.Empty : normalized[..separatorIndex];
    }
}
