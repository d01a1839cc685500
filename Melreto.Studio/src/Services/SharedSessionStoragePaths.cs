/*
 * Builds and checks the storage object paths for shared-session manifests and archive entries.
 */
namespace Melreto.Studio.Services;

internal static class SharedSessionStoragePaths
{
    /// <summary>
    /// The "D" format writes each Guid as hyphenated 36-character text, giving
    /// "{team}/{row}/manifest.json".
    /// </summary>
    public static string BuildManifestStoragePath(Guid teamId, Guid sessionRowId)
        => $"{teamId:D}/{sessionRowId:D}/manifest.json";

    public static string NormalizeArchiveEntryPath(string? entryPath)
        => SharedSessionText.Normalize(entryPath).Replace('\\', '/').TrimStart('/');

    /// <summary>
    /// This splits only on '/', so backslash separators count as segment text until
    /// NormalizeArchiveEntryPath converts them. "a/../b" is unsafe, but "a/..b" is not.
    /// </summary>
    public static bool IsUnsafeArchiveEntryPath(string entryPath)
        => entryPath.Split('/', StringSplitOptions.RemoveEmptyEntries)
            .Any(segment => string.Equals(segment, "..", StringComparison.Ordinal));
}
