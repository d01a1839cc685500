/*
 * Holds a root rectangle's position and size as four required, immutable doubles.
 */
namespace Melreto.Studio.ViewModels;

internal sealed class VisualTreeGeometryContext
{
    public required double RootX { get; init; }
    
    public required double RootY { get; init; }
    
    public required double RootWidth { get; init; }
    
    public required double RootHeight { get; init; }
}
