// Stands in for the platform's collection view behind MAUI's ItemsView handlers (CollectionView,
// CarouselView): every item of ItemsSource is realized from its ItemTemplate (or the template its
// DataTemplateSelector picks) with BindingContext = item, and added as a logical child of the
// ItemsView as MAUI's handlers do, so the console's tree and taps reach the cells. The cells follow
// the source's collection changes; without items the EmptyView (or EmptyViewTemplate) is shown.
// Cells are stacked along a LinearItemsLayout's orientation (vertically otherwise).
using System.Collections;
using System.Collections.Specialized;
using System.ComponentModel;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Handlers;
using Microsoft.Maui.Layouts;
using UIKit;

namespace Melreto.Stubs.Apple;

/// <summary>
/// Unlike MAUI's CollectionView, this handler shows no Header or Footer and ignores grouping and
/// selection.
/// </summary>
internal sealed class StandInItemsViewHandler() : ViewHandler<ItemsView, UIView>(ViewMapper, ViewCommandMapper)
{
    private static readonly object EmptyViewItem = new();
    private readonly List<(object? Item, Element Cell)> cells = [];
    private INotifyCollectionChanged? observed;

    protected override UIView CreatePlatformView() => new StandInView();

    protected override void ConnectHandler(UIView platformView)
    {
        base.ConnectHandler(platformView);
        VirtualView.PropertyChanged += OnPropertyChanged;
        Realize();
    }

    protected override void DisconnectHandler(UIView platformView)
    {
        VirtualView.PropertyChanged -= OnPropertyChanged;
        Observe(null);
        cells.ForEach(cell => VirtualView.RemoveLogicalChild(cell.Cell));
        cells.Clear();
        base.DisconnectHandler(platformView);
    }

    private void OnPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(ItemsView.ItemsSource) or nameof(ItemsView.ItemTemplate) or nameof(ItemsView.EmptyView) or nameof(ItemsView.EmptyViewTemplate))
        {
            if (e.PropertyName != nameof(ItemsView.ItemsSource))
            {
                cells.ForEach(cell => VirtualView.RemoveLogicalChild(cell.Cell));
                cells.Clear();
            }

            Realize();
        }
    }

    private void Observe(INotifyCollectionChanged? source)
    {
        if (observed is not null)
        {
            observed.CollectionChanged -= OnCollectionChanged;
        }

        observed = source;
        if (source is not null)
        {
            source.CollectionChanged += OnCollectionChanged;
        }
    }

    private void OnCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e) => Realize();

    /// <summary>Keeps a cell for each item (reusing the cells of items still there, in the source's order).</summary>
    private void Realize()
    {
        var view = VirtualView;
        Observe(view.ItemsSource as INotifyCollectionChanged);
        var items = view.ItemsSource?.Cast<object?>().ToList() ?? [];
        var old = cells.ToList();
        cells.Clear();
        foreach (var item in items)
        {
            var index = old.FindIndex(cell => Equals(cell.Item, item));
            if (index >= 0)
            {
                cells.Add(old[index]);
                old.RemoveAt(index);
                continue;
            }

            var template = view.ItemTemplate?.SelectDataTemplate(item, view);
            var cell = template?.CreateContent() as Element ?? new Label { Text = item?.ToString() };
            cell.BindingContext = item;
            cells.Add((item, cell));
        }

        if (items.Count == 0 && (view.EmptyViewTemplate?.CreateContent() as Element
            ?? view.EmptyView as Element ?? (view.EmptyView is string text ? new Label { Text = text } : null)) is { } empty)
        {
            if (view.EmptyViewTemplate is not null)
            {
                empty.BindingContext = view.EmptyView;
            }

            cells.Add((EmptyViewItem, empty));
        }

        old.ForEach(cell => view.RemoveLogicalChild(cell.Cell));
        for (var position = 0; position < cells.Count; position++)
        {
            view.RemoveLogicalChild(cells[position].Cell);
            view.InsertLogicalChild(position, cells[position].Cell);
        }

        view.InvalidateMeasure();
    }

    private bool Horizontal => VirtualView is StructuredItemsView { ItemsLayout: LinearItemsLayout { Orientation: ItemsLayoutOrientation.Horizontal } }
        or CarouselView { ItemsLayout.Orientation: ItemsLayoutOrientation.Horizontal };

    public override Size GetDesiredSize(double widthConstraint, double heightConstraint)
    {
        IView view = VirtualView;
        double along = 0, across = 0;
        foreach (var cell in cells.Select(cell => cell.Cell).OfType<IView>())
        {
            var size = Horizontal ? cell.Measure(double.PositiveInfinity, heightConstraint) : cell.Measure(widthConstraint, double.PositiveInfinity);
            along += Horizontal ? size.Width : size.Height;
            across = Math.Max(across, Horizontal ? size.Height : size.Width);
        }

        var measured = Horizontal ? new Size(along, across) : new Size(across, along);
        return new Size(
            LayoutManager.ResolveConstraints(widthConstraint, view.Width, measured.Width, view.MinimumWidth, view.MaximumWidth),
            LayoutManager.ResolveConstraints(heightConstraint, view.Height, measured.Height, view.MinimumHeight, view.MaximumHeight));
    }

    /// <summary>
    /// Cells past the frame are placed beyond it with no scrolling, whereas the platform collection
    /// view lets them be scrolled into view.
    /// </summary>
    public override void PlatformArrange(Rect frame)
    {
        PlatformView.Frame = new CoreGraphics.CGRect(frame.X, frame.Y, frame.Width, frame.Height);
        double offset = 0;
        foreach (var cell in cells.Select(cell => cell.Cell).OfType<IView>())
        {
            var size = cell.DesiredSize;
            cell.Arrange(Horizontal ? new Rect(offset, 0, size.Width, frame.Height) : new Rect(0, offset, frame.Width, size.Height));
            // No ItemSpacing is added between cells, unlike MAUI, which spaces them by a
            // LinearItemsLayout's ItemSpacing.
            offset += Horizontal ? size.Width : size.Height;
        }
    }
}
