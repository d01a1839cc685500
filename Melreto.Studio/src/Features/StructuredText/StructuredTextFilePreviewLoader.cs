namespace Melreto.Studio.Features.StructuredText;

/// <summary>
/// Reads a local text file into a viewer request; binary and very large files are refused.
/// </summary>
internal static class StructuredTextFilePreviewLoader
{
    private const long MaximumPreviewBytes = 8 * 1024 * 1024;

    public static StructuredTextFilePreviewResult TryLoad(string path, string? name, string? mimeType)
    {
        var displayName = string.IsNullOrWhiteSpace(name) ? Path.GetFileName(path) : name.Trim();
        try
        {
            var file = new FileInfo(path);
            if (!file.Exists)
                return StructuredTextFilePreviewResult.Failure($"'{displayName}' no longer exists.");

            if (file.Length > MaximumPreviewBytes)
                return StructuredTextFilePreviewResult.Failure($"'{displayName}' is too large to preview ({file.Length / (1024 * 1024)} MB).");

            var bytes = File.ReadAllBytes(path);
            // A NUL byte marks binary content, which the text viewer cannot show.
            if (Array.IndexOf(bytes, (byte)0) >= 0)
                return StructuredTextFilePreviewResult.Failure($"'{displayName}' is not a text file.");

            var request = new StructuredTextViewerRequest
            {
                Title = displayName,
                Text = new StreamReader(new MemoryStream(bytes), detectEncodingFromByteOrderMarks: true).ReadToEnd(),
                Kind = StructuredTextKind.Auto,
                FileName = displayName,
                MimeType = mimeType,
                SourcePath = path,
                ByteSize = file.Length
            };
            return new StructuredTextFilePreviewResult(true, request, string.Empty);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return StructuredTextFilePreviewResult.Failure($"Studio cannot read '{displayName}': {exception.Message}");
        }
    }
}

internal sealed record StructuredTextFilePreviewResult(bool IsSuccess, StructuredTextViewerRequest? Request, string Message)
{
    public static StructuredTextFilePreviewResult Failure(string message) => new(false, null, message);
}
