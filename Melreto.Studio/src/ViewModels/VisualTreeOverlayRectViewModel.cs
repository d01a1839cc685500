/*
 * Stores a rectangle as fractions of a root rectangle together with a depth. FromBounds builds one
 * from absolute coordinates, and ToJson serializes the five values.
 */
using System.Text.Json.Nodes;

namespace Melreto.Studio.ViewModels;

internal sealed class VisualTreeOverlayRectViewModel
{
    public required double LeftRatio { get; init; }
    
    public required double TopRatio { get; init; }
    
    public required double WidthRatio { get; init; }
    
    public required double HeightRatio { get; init; }
    
    public required int Depth { get; init; }

    public JsonObject ToJson()
    {
        return new JsonObject
        {
            ["leftRatio"] = LeftRatio,
            ["topRatio"] = TopRatio,
            ["widthRatio"] = WidthRatio,
            ["heightRatio"] = HeightRatio,
            ["depth"] = Depth
        };
    }

    public static VisualTreeOverlayRectViewModel FromBounds(
        double absoluteX,
        double absoluteY,
        double width,
        double height,
        double rootX,
        double rootY,
        double rootWidth,
        double rootHeight,
        int depth)
    {
        // Each edge becomes a 0–1 fraction of the root and is clamped, so any part outside the
        // root is clipped. Example: root (100, 50, 400×200) and node (200, 100, 100×50) give left
        // 0.25, top 0.25, right 0.5 and bottom 0.5, so both the width and height ratios are 0.25.
        var normalizedLeft = ClampRatio((absoluteX - rootX) / rootWidth);
        var normalizedTop = ClampRatio((absoluteY - rootY) / rootHeight);
        var normalizedRight = ClampRatio((absoluteX + width - rootX) / rootWidth);
        var normalizedBottom = ClampRatio((absoluteY + height - rootY) / rootHeight);

        return new VisualTreeOverlayRectViewModel
        {
            LeftRatio = Math.Min(normalizedLeft, normalizedRight),
            TopRatio = Math.Min(normalizedTop, normalizedBottom),
            WidthRatio = Math.Abs(normalizedRight - normalizedLeft),
            HeightRatio = Math.Abs(normalizedBottom - normalizedTop),
            Depth = depth
        };
    }

    private static double ClampRatio(double value)
    {
        // A zero root width or height makes the division infinite or NaN; such edges become 0, so
        // the rectangle collapses to zero size on that axis.
        if (double.IsNaN(value) || double.IsInfinity(value))
        {
            return 0;
        }

        return Math.Clamp(value, 0, 1);
    }
}
