/*
 * Records a captured artifact snapshot as an outcome plus entries, and carries each entry's file
 * metadata between the workspace view model and session artifacts. ArtifactSnapshotEntry.FromEntry
 * copies a FileSystemEntryViewModel and adds the two snapshot-specific paths.
 * ToSessionArtifactEntry later copies every field onward unchanged.
 */
namespace Melreto.Studio.ViewModels;

/// <summary>
/// Captures the result of taking an artifact snapshot.
/// </summary>
internal readonly record struct ArtifactSnapshotCaptureResult(bool IsSuccess, string Message, IReadOnlyList<ArtifactSnapshotEntry> Entries, bool Truncated)
{
    public static ArtifactSnapshotCaptureResult Success(IReadOnlyList<ArtifactSnapshotEntry> entries, bool truncated)
    {
        // The message is fixed; only the entry list and the truncation flag vary between
        // successful captures.
        return new ArtifactSnapshotCaptureResult(true, "Artifact snapshot captured.", entries, truncated);
    }

    public static ArtifactSnapshotCaptureResult Failure(string message)
    {
        // An empty array rather than null lets callers enumerate Entries without checking
        // IsSuccess; Truncated is always false here.
        return new ArtifactSnapshotCaptureResult(false, message, Array.Empty<ArtifactSnapshotEntry>(), false);
    }
}

internal sealed class ArtifactSnapshotEntry
{
    public required string Name { get; init; }
    public required string RootAlias { get; init; }
    public required string RelativePath { get; init; }
    public required string SnapshotRelativePath { get; init; }
    public required string Kind { get; init; }
    public long SizeBytes { get; init; }
    public string FileExtension { get; init; } = string.Empty;
    public string MimeType { get; init; } = string.Empty;
    public string LastModifiedUtc { get; init; } = string.Empty;
    public string ArchiveRelativePath { get; init; } = string.Empty;

    /// <summary>
    /// The match ignores case, so "Directory" and "DIRECTORY" both count; any other Kind, including
    /// an empty one, makes IsFile true.
    /// </summary>
    public bool IsDirectory => string.Equals(Kind, "directory", StringComparison.OrdinalIgnoreCase);

    public bool IsFile => !IsDirectory;

    public SessionArtifactEntry ToSessionArtifactEntry()
    {
        return new SessionArtifactEntry
        {
            Name = Name,
            RootAlias = RootAlias,
            RelativePath = RelativePath,
            SnapshotRelativePath = SnapshotRelativePath,
            Kind = Kind,
            SizeBytes = SizeBytes,
            FileExtension = FileExtension,
            MimeType = MimeType,
            LastModifiedUtc = LastModifiedUtc,
            ArchiveRelativePath = ArchiveRelativePath
        };
    }

    /// <summary>
    /// Only the snapshot and archive paths come from the caller; every other field is copied from
    /// the view-model row.
    /// </summary>
    public static ArtifactSnapshotEntry FromEntry(FileSystemEntryViewModel entry, string snapshotRelativePath, string archiveRelativePath)
    {
        return new ArtifactSnapshotEntry
        {
            Name = entry.Name,
            RootAlias = entry.RootAlias,
            RelativePath = entry.RelativePath,
            SnapshotRelativePath = snapshotRelativePath,
            Kind = entry.Kind,
            SizeBytes = entry.SizeBytes,
            FileExtension = entry.FileExtension,
            MimeType = entry.MimeType,
            LastModifiedUtc = entry.LastModifiedUtc,
            ArchiveRelativePath = archiveRelativePath
        };
    }
}
