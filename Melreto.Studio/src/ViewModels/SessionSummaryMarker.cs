/*
 * Immutable value pairing a marker's tone and glyph with its title and message text.
 */
namespace Melreto.Studio.ViewModels;

internal readonly record struct SessionSummaryMarker(
    SessionSummaryMarkerTone Tone,
    string Glyph,
    string Title,
    string Message);
