/*
 * Wraps one SharedSessionAttachment for display, recomputing every property from it on each read,
 * with no caching. It supplies a fallback file name, formatted size and local creation time, a
 * combined summary line, and an icon glyph picked by file extension.
 */
using System.IO;
using Melreto.Studio.Mvvm;
using Melreto.Studio.Services;

namespace Melreto.Studio.ViewModels;

/// <summary>
/// Represents a single shared-session attachment row in the UI.
/// </summary>
internal sealed class SessionAttachmentViewModel : BaseViewModel
{
    public SessionAttachmentViewModel(SharedSessionAttachment attachment)
    {
        Attachment = attachment;
    }

    public SharedSessionAttachment Attachment { get; }

    public Guid Id => Attachment.Id;
    public string Name => Attachment.Name;

    /// <summary>
    /// Uses StoragePath when OriginalFileName is null, empty or whitespace only.
    /// </summary>
    public string OriginalFileName
        => string.IsNullOrWhiteSpace(Attachment.OriginalFileName)
            ? Attachment.StoragePath
            : Attachment.OriginalFileName;

    public string Notes => Attachment.Notes;

    public bool HasNotes => !string.IsNullOrWhiteSpace(Notes);

    public string SizeDisplay => SessionCleanupPolicy.FormatByteSize(Attachment.ByteSize, false);

    /// <summary>
    /// Converts CreatedAt to local time before formatting.
    /// </summary>
    public string CreatedDisplay => Attachment.CreatedAt.ToLocalTime().ToString("MMM d, yyyy h:mm tt");

    public string DetailSummary => $"{OriginalFileName} - {SizeDisplay} - {CreatedDisplay}";

    public string IconGlyph => ResolveIconGlyph(OriginalFileName);

    /// <summary>
    /// Lowercasing makes the match case-insensitive, so "photo.JPG" gets the image glyph; any
    /// unlisted or missing extension falls to the default.
    /// </summary>
    private static string ResolveIconGlyph(string fileName)
        => Path.GetExtension(fileName).ToLowerInvariant() switch
        {
            ".png" or ".jpg" or ".jpeg" or ".webp" => "\uE2CA",
            ".zip" => "\uE958",
            ".txt" or ".csv" or ".json" or ".md" => "\uE0A8",
            _ => "\uE23A"
        };
}
