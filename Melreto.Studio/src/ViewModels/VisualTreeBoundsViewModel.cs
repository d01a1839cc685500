/*
 * Holds a rectangle's position and size as immutable doubles and writes them through ToJson as a
 * JSON object keyed x, y, width and height.
 */
using System.Text.Json.Nodes;

namespace Melreto.Studio.ViewModels;

internal sealed class VisualTreeBoundsViewModel
{
    public required double X { get; init; }
    
    public required double Y { get; init; }
    
    public required double Width { get; init; }
    
    public required double Height { get; init; }

    public JsonObject ToJson()
    {
        return new JsonObject
        {
            ["x"] = X,
            ["y"] = Y,
            ["width"] = Width,
            ["height"] = Height
        };
    }
}
