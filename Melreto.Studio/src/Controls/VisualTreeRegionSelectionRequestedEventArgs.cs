namespace Melreto.Studio.Controls;

/// <summary>
/// A freeform selection on a screenshot, as ratios of the image: a point (X, Y) or a rectangle
/// that also has Width and Height.
/// </summary>
internal sealed class VisualTreeRegionSelectionRequestedEventArgs(
    SessionAnnotationGeometryKind kind,
    double x,
    double y,
    double? widthRatio = null,
    double? heightRatio = null) : EventArgs
{
    public SessionAnnotationGeometryKind Kind { get; } = kind;

    public double X { get; } = x;

    public double Y { get; } = y;

    public double? Width { get; } = widthRatio;

    public double? Height { get; } = heightRatio;
}
