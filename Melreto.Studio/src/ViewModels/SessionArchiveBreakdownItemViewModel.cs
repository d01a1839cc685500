namespace Melreto.Studio.ViewModels;

/// <summary>
/// One slice of a session folder's size chart; Share is the fraction of the whole (0 to 1).
/// </summary>
internal sealed record SessionArchiveBreakdownItemViewModel(
    string Label,
    long SizeBytes,
    string SizeDisplay,
    double Share,
    Color SwatchColor);
