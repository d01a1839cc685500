// Stands in for Apple's CoreAnimation layer: the border and corner of a view.
using CoreGraphics;

namespace CoreAnimation;

public sealed class CALayer
{
    public nfloat CornerRadius { get; set; }

    public nfloat BorderWidth { get; set; }

    public CGColor? BorderColor { get; set; }
}
