/*
 * Lists the files inside a prepared session zip and describes how each one will be stored. Each
 * descriptor holds the normalized entry path, a storage path under the team and session row, a
 * content type taken from the extension, a kind taken from the location, and the uncompressed
 * size. Read skips directory entries and throws on unsafe paths. It also requires an entry whose
 * normalized path is session.json, and returns the descriptors sorted by path.
 */
using System.IO.Compression;
using System.Text.Json;

namespace Melreto.Studio.Services;

internal sealed record ArchiveEntryDescriptor(
    string EntryPath,
    string StoragePath,
    string ContentType,
    string Kind,
    long ByteSize);

internal static class SharedSessionArchiveDescriptorReader
{
    public static IReadOnlyList<ArchiveEntryDescriptor> Read(
        string archiveFilePath,
        Guid teamId,
        Guid sessionRowId)
    {
        using var fileStream = File.OpenRead(archiveFilePath);
        using var archive = new ZipArchive(fileStream, ZipArchiveMode.Read, leaveOpen: false);
        var descriptors = new List<ArchiveEntryDescriptor>();

        foreach (var entry in archive.Entries)
        {
            // Name is the part after the last slash, so it is empty for directory entries like
            // "images/"; these produce no descriptor.
            if (string.IsNullOrWhiteSpace(entry.Name))
            {
                continue;
            }

            var normalizedEntryPath = SharedSessionStoragePaths.NormalizeArchiveEntryPath(entry.FullName);
            // One empty or unsafe entry fails the whole read instead of being skipped.
            if (string.IsNullOrWhiteSpace(normalizedEntryPath) ||
                SharedSessionStoragePaths.IsUnsafeArchiveEntryPath(normalizedEntryPath))
            {
                throw new InvalidDataException($"The prepared stream contains an unsafe entry path: {entry.FullName}");
            }

            // Example: entry images/a.png gives storage path {team}/{row}/files/images/a.png, type
            // image/png and kind screenshot.
            descriptors.Add(new ArchiveEntryDescriptor(
                normalizedEntryPath,
                $"{teamId:D}/{sessionRowId:D}/files/{normalizedEntryPath}",
                ResolveContentType(normalizedEntryPath),
                ResolveStreamFileKind(normalizedEntryPath),
                Math.Max(0L, entry.Length)));
        }

        if (descriptors.All(static descriptor => !string.Equals(descriptor.EntryPath, "session.json", StringComparison.Ordinal)))
        {
            throw new InvalidDataException("The prepared stream is missing session.json.");
        }

        // An ordinal sort makes the order independent of zip order and culture; uppercase names
        // sort before lowercase.
        return descriptors
            .OrderBy(static descriptor => descriptor.EntryPath, StringComparer.Ordinal)
            .ToArray();
    }

    private static string ResolveContentType(string entryPath)
    {
        // The extension match ignores case, so "shot.PNG" maps to image/png; unknown or missing
        // extensions become octet-stream.
        return Path.GetExtension(entryPath).Trim().ToLowerInvariant() switch
        {
            ".json" => "application/json",
            ".jpg" or ".jpeg" => "image/jpeg",
            ".png" => "image/png",
            ".webp" => "image/webp",
            ".txt" => "text/plain",
            _ => "application/octet-stream"
        };
    }

    private static string ResolveStreamFileKind(string entryPath)
    {
        // Checks run in order, so only the exact root session.json is the manifest. A nested
        // artifacts/session.json is classed as an artifact.
        if (string.Equals(entryPath, "session.json", StringComparison.Ordinal))
        {
            return "session_manifest";
        }

        if (entryPath.StartsWith("images/", StringComparison.Ordinal))
        {
            return "screenshot";
        }

        if (entryPath.StartsWith("artifacts/", StringComparison.Ordinal))
        {
            return "artifact";
        }

        if (entryPath.StartsWith("app-icon.", StringComparison.Ordinal))
        {
            return "app_icon";
        }

        return "asset";
    }
}
