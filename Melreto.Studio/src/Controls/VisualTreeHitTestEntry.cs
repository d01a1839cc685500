using Melreto.Studio.ViewModels;

namespace Melreto.Studio.Controls;

/// <summary>
/// Pairs a node with its overlay rectangle in local element coordinates for y-buffer hit-testing.
/// </summary>
/// <param name="Node">The immutable node snapshot captured when the rectangle was generated.</param>
/// <param name="Rect">The overlay rectangle in local element-space coordinates confined to the visible viewport.</param>
internal sealed record VisualTreeHitTestEntry(
	VisualTreeNodeViewModel Node,
	VisualTreeOverlayRectViewModel Rect);
