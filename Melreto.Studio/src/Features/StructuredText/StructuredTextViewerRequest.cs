namespace Melreto.Studio.Features.StructuredText;

/// <summary>
/// Text to show in the structured text viewer, with what is known about where it came from.
/// </summary>
internal sealed record StructuredTextViewerRequest
{
    public string? Title { get; init; }

    public string? Subtitle { get; init; }

    public string? Text { get; init; }

    public StructuredTextKind Kind { get; init; } = StructuredTextKind.Auto;

    public string? FileName { get; init; }

    public string? MimeType { get; init; }

    public string? SourcePath { get; init; }

    public long? ByteSize { get; init; }
}
