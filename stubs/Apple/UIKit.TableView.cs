// Stands in for UIKit's table view: rows come from the source, and the cells of the rows in view
// are dequeued, filled by the source and laid out, as UIKit does on screen.
using CoreGraphics;
using Foundation;
using ObjCRuntime;

namespace UIKit;

public enum UITableViewCellSeparatorStyle
{
    None,
    SingleLine,
}

public enum UITableViewCellSelectionStyle
{
    None,
    Blue,
    Gray,
    Default,
}

public enum UITableViewRowAnimation
{
    Fade,
    Right,
    Left,
    Top,
    Bottom,
    None,
}

public enum UITableViewScrollPosition
{
    None,
    Top,
    Middle,
    Bottom,
}

public abstract class UITableViewSource : NSObject
{
    public virtual nint NumberOfSections(UITableView tableView) => 1;

    public abstract nint RowsInSection(UITableView tableView, nint section);

    public virtual nfloat GetHeightForRow(UITableView tableView, NSIndexPath indexPath) => tableView.RowHeight;

    public abstract UITableViewCell GetCell(UITableView tableView, NSIndexPath indexPath);

    public virtual UIContextMenuConfiguration? GetContextMenuConfiguration(UITableView tableView, NSIndexPath indexPath, CGPoint point) => null;
}

public class UITableViewCell : UIView
{
    public UITableViewCell(NativeHandle handle)
        : base(handle)
    {
        AddSubview(ContentView);
    }

    public UIView ContentView { get; } = new();

    public UITableViewCellSelectionStyle SelectionStyle { get; set; }

    internal string? ReuseIdentifier { get; set; }

    public virtual void PrepareForReuse()
    {
    }

    public override void LayoutSubviews() => ContentView.Frame = Bounds;
}

public class UITableView : UIScrollView
{
    private readonly Dictionary<string, Type> cellTypes = [];
    private readonly Dictionary<string, Stack<UITableViewCell>> reusableCells = [];
    private readonly List<UITableViewCell> visibleCells = [];
    private int[] rowCounts = [];
    private int updateDepth;

    public UITableViewSource? Source { get; set; }

    public nfloat RowHeight { get; set; } = 44;

    public bool AllowsSelection { get; set; } = true;

    public UITableViewCellSeparatorStyle SeparatorStyle { get; set; }

    public UIColor? SeparatorColor { get; set; }

    public UIEdgeInsets SeparatorInset { get; set; }

    /// <summary>The cells of the rows in view, top to bottom.</summary>
    public UITableViewCell[] VisibleCells => [.. visibleCells];

    public void RegisterClassForCellReuse(Type cellType, string reuseIdentifier) => cellTypes[reuseIdentifier] = cellType;

    public nint NumberOfRowsInSection(nint section) => section < rowCounts.Length ? rowCounts[section] : 0;

    public UITableViewCell DequeueReusableCell(string reuseIdentifier, NSIndexPath indexPath)
    {
        if (reusableCells.TryGetValue(reuseIdentifier, out var pool) && pool.TryPop(out var reused))
        {
            reused.PrepareForReuse();
            return reused;
        }

        if (!cellTypes.TryGetValue(reuseIdentifier, out var cellType))
        {
            throw new InvalidOperationException($"No cell class is registered for '{reuseIdentifier}'.");
        }

        var cell = (UITableViewCell)Activator.CreateInstance(cellType, NativeHandle.Zero)!;
        cell.ReuseIdentifier = reuseIdentifier;
        return cell;
    }

    public void ReloadData()
    {
        rowCounts = ReadRowCounts();
        ShowVisibleRows();
    }

    public void BeginUpdates() => updateDepth++;

    public void EndUpdates()
    {
        if (--updateDepth == 0)
        {
            ShowVisibleRows();
        }
    }

    /// <summary>UIKit's rule: after an insert the source must report the old count plus the rows inserted.</summary>
    public void InsertRows(NSIndexPath[] atIndexPaths, UITableViewRowAnimation withRowAnimation)
    {
        // The source is read and checked on every call, even between BeginUpdates and EndUpdates,
        // where UIKit checks the whole batch once at EndUpdates.
        var counts = ReadRowCounts();
        foreach (var group in atIndexPaths.GroupBy(path => path.Section))
        {
            var expected = NumberOfRowsInSection(group.Key) + group.Count();
            if (group.Key >= counts.Length || counts[group.Key] != expected)
            {
                throw new InvalidOperationException(
                    $"Invalid update: section {group.Key} should hold {expected} rows after the insert.");
            }
        }

        rowCounts = counts;
        if (updateDepth == 0)
        {
            ShowVisibleRows();
        }
    }

    public void ReloadRows(NSIndexPath[] atIndexPaths, UITableViewRowAnimation withRowAnimation)
    {
        if (atIndexPaths.Any(path => path.Row >= NumberOfRowsInSection(path.Section)))
        {
            throw new InvalidOperationException("Attempt to reload a row that does not exist.");
        }

        // Refills every visible row rather than only the given ones, as UIKit would.
        ShowVisibleRows();
    }

    public void ScrollToRow(NSIndexPath indexPath, UITableViewScrollPosition atScrollPosition, bool animated)
    {
        // Only the row is used: the offset assumes section 0 and rows of RowHeight each. Position
        // None is treated as Top, whereas UIKit's None scrolls only as far as needed to bring the
        // row into view.
        var rowTop = indexPath.Row * RowHeight;
        var viewport = Bounds.Height;
        nfloat offset = atScrollPosition switch
        {
            UITableViewScrollPosition.Bottom => rowTop + RowHeight - viewport,
            UITableViewScrollPosition.Middle => rowTop + (RowHeight - viewport) / 2,
            _ => rowTop,
        };
        var maximum = Math.Max(0, (double)(NumberOfRowsInSection(0) * RowHeight - viewport));
        ContentOffset = new CGPoint(0, (nfloat)Math.Clamp((double)offset, 0, maximum));
        ShowVisibleRows();
    }

    /// <summary>A resize keeps the offset within the content, as UIKit does (a scroll made while the height was 0 would show nothing).</summary>
    public override void LayoutSubviews()
    {
        ContentOffset = new CGPoint(0, (nfloat)Math.Clamp((double)ContentOffset.Y, 0, Math.Max(0, (double)(NumberOfRowsInSection(0) * RowHeight - Bounds.Height))));
        ShowVisibleRows();
    }

    private int[] ReadRowCounts()
    {
        if (Source is null)
        {
            return [];
        }

        var sections = (int)Source.NumberOfSections(this);
        return [.. Enumerable.Range(0, sections).Select(section => (int)Source.RowsInSection(this, section))];
    }

    /// <summary>Dequeues and fills a cell for every row of section 0 between the offset and the bottom edge.</summary>
    private void ShowVisibleRows()
    {
        foreach (var cell in visibleCells)
        {
            cell.RemoveFromSuperview();
            if (cell.ReuseIdentifier is { } identifier)
            {
                (reusableCells.TryGetValue(identifier, out var pool) ? pool : reusableCells[identifier] = new()).Push(cell);
            }
        }

        visibleCells.Clear();
        if (Source is null || RowHeight <= 0)
        {
            return;
        }

        var count = (int)NumberOfRowsInSection(0);
        // Only section 0 is shown, each row RowHeight high; GetHeightForRow is never asked, unlike
        // UIKit, which takes row heights from the source.
        var first = Math.Max(0, (int)(ContentOffset.Y / RowHeight));
        var last = Math.Min(count, (int)Math.Ceiling((double)((ContentOffset.Y + Bounds.Height) / RowHeight)));
        for (var row = first; row < last; row++)
        {
            var cell = Source.GetCell(this, NSIndexPath.FromRowSection(row, 0));
            cell.Frame = new CGRect(0, row * RowHeight - ContentOffset.Y, Bounds.Width, RowHeight);
            AddSubview(cell);
            cell.LayoutIfNeeded();
            visibleCells.Add(cell);
        }
    }
}

public abstract class UIMenuElement : NSObject
{
    public string Title { get; private protected init; } = string.Empty;
}

public delegate void UIActionHandler(UIAction action);

public sealed class UIAction : UIMenuElement
{
    public UIActionHandler Handler { get; private init; } = _ => { };

    public static UIAction Create(string title, UIImage? image, string? identifier, UIActionHandler handler)
        => new() { Title = title, Handler = handler };
}

public sealed class UIImage : NSObject
{
}

public sealed class UIMenu : UIMenuElement
{
    public UIMenuElement[] Children { get; private init; } = [];

    public static UIMenu Create(UIMenuElement[] children) => new() { Children = children };
}

public delegate UIMenu? UIContextMenuActionProvider(UIMenuElement[] suggestedActions);

public sealed class UIContextMenuConfiguration : NSObject
{
    public UIContextMenuActionProvider? ActionProvider { get; private init; }

    public static UIContextMenuConfiguration Create(NSObject? identifier, object? previewProvider, UIContextMenuActionProvider? actionProvider)
        => new() { ActionProvider = actionProvider };
}
