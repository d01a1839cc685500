/*
 * Immutable value record of a rectangle with an IsAbsolute flag.
 */
namespace Melreto.Studio.ViewModels;

internal readonly record struct VisualTreeNodeBounds(
    double X,
    double Y,
    double Width,
    double Height,
    bool IsAbsolute);
