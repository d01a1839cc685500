using Microsoft.Maui.Graphics;

namespace Melreto.Studio.ViewModels;

/// <summary>
/// One toggleable entry in the telemetry chart legend (a data channel or an overlay layer).
/// </summary>
internal sealed record SessionTelemetryLegendItemViewModel(
    SessionTelemetryLegendItemKind Kind,
    byte? ChannelId,
    string Label,
    Color SwatchColor,
    string IconGlyph,
    bool IsSelected,
    bool IsAvailable)
{
    public bool IsAnnotationsToggle => Kind == SessionTelemetryLegendItemKind.Annotations;

    public bool HasIconGlyph => !string.IsNullOrWhiteSpace(IconGlyph);

    /// <summary>
    /// An icon glyph takes precedence; the color swatch shows only when the glyph is blank.
    /// </summary>
    public bool ShowSwatch => !HasIconGlyph;
}
