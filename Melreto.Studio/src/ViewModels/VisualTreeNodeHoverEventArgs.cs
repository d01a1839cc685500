namespace Melreto.Studio.ViewModels;

/// <summary>
/// A node of the live inspector's tree that the pointer entered or that was picked; null clears.
/// </summary>
internal sealed class VisualTreeNodeHoverEventArgs(VisualTreeNodeViewModel? node) : EventArgs
{
    public VisualTreeNodeViewModel? Node { get; } = node;
}
