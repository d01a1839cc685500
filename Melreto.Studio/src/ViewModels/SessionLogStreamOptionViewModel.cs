namespace Melreto.Studio.ViewModels;

/// <summary>
/// Represents one entry in the Studio live-log stream picker.
/// </summary>
internal sealed class SessionLogStreamOptionViewModel
{
    public required string DisplayText { get; init; }

    public string? StreamId { get; init; }

    /// <summary>
    /// A null, empty or whitespace id means the entry stands for all streams rather than one named
    /// stream.
    /// </summary>
    public bool IsAllStreams => string.IsNullOrWhiteSpace(StreamId);
}
