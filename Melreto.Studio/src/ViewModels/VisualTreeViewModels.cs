/*
 * Command targets (Element, BindingContext) and three detail tabs for visual trees.
 */
using System.Text.Json;

namespace Melreto.Studio.ViewModels;

internal enum VisualTreeCommandTargetKind
{
    Element,
    BindingContext
}

internal enum VisualTreeDetailTab
{
    Properties,
    BindingContext,
    Commands
}
