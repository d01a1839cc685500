/*
 * Converts selections on the live visual tree into annotation data: overlay rectangles in 0 to 1
 * ratios, geometry lists stamped with a frame id and capture time, and target descriptors for
 * either a tree element or a freeform region. A raw selection goes through CreateFreeformRegion to
 * become a clamped overlay rect, which CreateFreeformGeometry and CreateFreeformTarget then read.
 * The element path instead reads the node's OverlayRect and AbsoluteBounds. Both geometry builders
 * return an empty list when the frame id is blank, and each geometry gets a fresh GUID. The
 * remaining helpers tidy notes and build display strings.
 */
namespace Melreto.Studio.Pages.WorkspacePanels;

using Melreto.Studio.Controls;
using Melreto.Studio.ViewModels;

internal static class DashboardLiveVisualTreeAnnotationBuilder
{
    public static VisualTreeOverlayRectViewModel CreateFreeformRegion(VisualTreeRegionSelectionRequestedEventArgs selection)
    {
        // A point selection becomes a small square centred on the click, clamped so the whole
        // marker stays inside the unit square.
        if (selection.Kind == SessionAnnotationGeometryKind.Point)
        {
            // With size 0.018, a click at X = 0.005 gives 0.005 - 0.009 = -0.004, which clamps to
            // 0. A click at X = 0.995 gives 0.986, which clamps to 1 - 0.018 = 0.982.
            const double markerSize = 0.018;
            return new VisualTreeOverlayRectViewModel
            {
                LeftRatio = Math.Clamp(selection.X - (markerSize / 2d), 0, 1 - markerSize),
                TopRatio = Math.Clamp(selection.Y - (markerSize / 2d), 0, 1 - markerSize),
                WidthRatio = markerSize,
                HeightRatio = markerSize,
                Depth = 0
            };
        }

        // The origin is clamped to 0..1 first, so that width and height can be limited to the
        // space left. For example, left 0.9 with width 0.3 yields width 0.1. A missing width or
        // height becomes 0.
        var left = Math.Clamp(selection.X, 0, 1);
        var top = Math.Clamp(selection.Y, 0, 1);
        return new VisualTreeOverlayRectViewModel
        {
            LeftRatio = left,
            TopRatio = top,
            WidthRatio = Math.Clamp(selection.Width.GetValueOrDefault(), 0, 1 - left),
            HeightRatio = Math.Clamp(selection.Height.GetValueOrDefault(), 0, 1 - top),
            Depth = 0
        };
    }

    public static IReadOnlyList<SessionAnnotationGeometry> CreateElementGeometry(
        VisualTreeNodeViewModel node,
        string frameId,
        DateTimeOffset capturedAtUtc)
    {
        var normalizedBounds = node.OverlayRect;
        // A node with no overlay rect, or a blank frame id, produces no geometry at all rather
        // than a placeholder.
        if (normalizedBounds is null || string.IsNullOrWhiteSpace(frameId))
        {
            return Array.Empty<SessionAnnotationGeometry>();
        }

        // An element with zero or negative size is recorded as a point at its top-left corner
        // instead of an empty rectangle.
        if (normalizedBounds.WidthRatio <= 0 || normalizedBounds.HeightRatio <= 0)
        {
            return
            [
                new SessionAnnotationGeometry
                {
                    GeometryId = Guid.NewGuid().ToString("N"),
                    FrameId = frameId.Trim(),
                    CapturedAtUtc = capturedAtUtc,
                    Kind = SessionAnnotationGeometryKind.Point,
                    X = normalizedBounds.LeftRatio,
                    Y = normalizedBounds.TopRatio
                }
            ];
        }

        return
        [
            new SessionAnnotationGeometry
            {
                GeometryId = Guid.NewGuid().ToString("N"),
                FrameId = frameId.Trim(),
                CapturedAtUtc = capturedAtUtc,
                Kind = SessionAnnotationGeometryKind.Rectangle,
                X = normalizedBounds.LeftRatio,
                Y = normalizedBounds.TopRatio,
                Width = normalizedBounds.WidthRatio,
                Height = normalizedBounds.HeightRatio
            }
        ];
    }

    public static IReadOnlyList<SessionAnnotationGeometry> CreateFreeformGeometry(
        VisualTreeOverlayRectViewModel region,
        SessionAnnotationGeometryKind kind,
        string frameId,
        DateTimeOffset capturedAtUtc)
    {
        if (string.IsNullOrWhiteSpace(frameId))
        {
            return Array.Empty<SessionAnnotationGeometry>();
        }

        // A point is taken from the centre of the region, so a marker built by
        // CreateFreeformRegion maps back to the click unless it was clamped. A click at X = 0.005
        // gives left 0 and centre 0.009, not 0.005.
        if (kind == SessionAnnotationGeometryKind.Point)
        {
            return
            [
                new SessionAnnotationGeometry
                {
                    GeometryId = Guid.NewGuid().ToString("N"),
                    FrameId = frameId.Trim(),
                    CapturedAtUtc = capturedAtUtc,
                    Kind = SessionAnnotationGeometryKind.Point,
                    X = Math.Clamp(region.LeftRatio + (region.WidthRatio / 2d), 0, 1),
                    Y = Math.Clamp(region.TopRatio + (region.HeightRatio / 2d), 0, 1)
                }
            ];
        }

        // The region is copied without clamping, so its ratios are stored exactly as the caller
        // built them.
        return
        [
            new SessionAnnotationGeometry
            {
                GeometryId = Guid.NewGuid().ToString("N"),
                FrameId = frameId.Trim(),
                CapturedAtUtc = capturedAtUtc,
                Kind = SessionAnnotationGeometryKind.Rectangle,
                X = region.LeftRatio,
                Y = region.TopRatio,
                Width = region.WidthRatio,
                Height = region.HeightRatio
            }
        ];
    }

    public static SessionAnnotationTarget CreateElementTarget(VisualTreeNodeViewModel node, string visualTreeSnapshotId)
    {
        // Both absolute and normalized bounds are copied into new bounds objects, and each is null
        // when the node lacks that rect.
        return new SessionAnnotationTarget
        {
            Kind = "visualTreeElement",
            Source = "studio.dashboard.liveVisualTree",
            TargetId = node.NodeId,
            VisualTreeSnapshotId = visualTreeSnapshotId,
            Type = node.Type,
            ElementKind = node.Kind,
            Label = node.Label,
            AutomationId = node.AutomationId,
            Depth = node.Depth,
            ChildCount = node.ChildCount,
            AbsoluteBounds = node.AbsoluteBounds == null
                ? null
                : new SessionAnnotationTargetBounds
                {
                    X = node.AbsoluteBounds.X,
                    Y = node.AbsoluteBounds.Y,
                    Width = node.AbsoluteBounds.Width,
                    Height = node.AbsoluteBounds.Height
                },
            NormalizedBounds = node.OverlayRect == null
                ? null
                : new SessionAnnotationTargetBounds
                {
                    X = node.OverlayRect.LeftRatio,
                    Y = node.OverlayRect.TopRatio,
                    Width = node.OverlayRect.WidthRatio,
                    Height = node.OverlayRect.HeightRatio
                }
        };
    }

    public static SessionAnnotationTarget CreateFreeformTarget(VisualTreeOverlayRectViewModel region, string visualTreeSnapshotId)
    {
        // Every call mints a new "region-" id, so two targets built from the same region never
        // share a TargetId. Only normalized bounds are set.
        return new SessionAnnotationTarget
        {
            Kind = "visualTreeRegion",
            Source = "studio.dashboard.liveVisualTree",
            TargetId = $"region-{Guid.NewGuid():N}",
            VisualTreeSnapshotId = visualTreeSnapshotId,
            Type = "ScreenRegion",
            ElementKind = "Region",
            Label = "Selected Region",
            NormalizedBounds = new SessionAnnotationTargetBounds
            {
                X = region.LeftRatio,
                Y = region.TopRatio,
                Width = region.WidthRatio,
                Height = region.HeightRatio
            }
        };
    }

    /// <summary>
    /// Notes that are null or whitespace-only collapse to null, and other notes are trimmed.
    /// </summary>
    public static string? NormalizeNotes(string? notes)
        => string.IsNullOrWhiteSpace(notes) ? null : notes.Trim();

    public static string CreateNodeChoiceLabel(VisualTreeNodeViewModel node, int index)
    {
        // AutomationId is preferred when present and NodeId is the fallback. The index is
        // zero-based but shown one-based, so index 0 with a 120.4 by 30.6 bound reads "1. … ·
        // 120x31".
        var identity = string.IsNullOrWhiteSpace(node.AutomationId) ? node.NodeId : node.AutomationId;
        var bounds = node.AbsoluteBounds == null ? string.Empty : $" · {Math.Round(node.AbsoluteBounds.Width)}x{Math.Round(node.AbsoluteBounds.Height)}";
        return $"{index + 1}. {node.DisplayName} · {identity} · depth {node.Depth}{bounds}";
    }

    /// <summary>
    /// Blank values read "not recorded". Any other value is trimmed and wrapped in backticks for
    /// pasting as inline code.
    /// </summary>
    public static string FormatClipboardValue(string? value)
        => string.IsNullOrWhiteSpace(value) ? "not recorded" : $"`{value!.Trim()}`";
}
