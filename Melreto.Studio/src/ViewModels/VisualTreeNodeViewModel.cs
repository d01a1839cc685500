/*
 * Describes one node of a flattened tree for display: identity strings, depth and child count,
 * page and visibility flags, optional bounds and overlay rectangles, a search string and the JSON
 * object it came from. Every data property is fixed at creation through init accessors; only
 * IsSelected changes later. IndentWidth, DisplayName, DetailSummary and TargetPathSummary are
 * computed on each read, and each init accessor for a field they use raises their notifications
 * too. SearchText here is supplied by the creator, not derived from the other fields.
 */
using System.Text.Json.Nodes;
using Melreto.Studio.Mvvm;

namespace Melreto.Studio.ViewModels;

internal sealed class VisualTreeNodeViewModel : BaseViewModel
{
    private bool isSelected;

    public int TreeIndex
    {
        get;
        init
        {
            if (field == value)
            {
                return;
            }

            field = value;
            OnPropertyChanged(nameof(TreeIndex));
        }
    }

    public required string NodeId
    {
        get;
        init
        {
            if (string.Equals(field, value, StringComparison.Ordinal))
            {
                return;
            }

            field = value;
            // NodeId ends TargetPathSummary, so that summary is re-announced.
            OnPropertyChanged(nameof(TargetPathSummary));
            OnPropertyChanged(nameof(NodeId));
        }
    }

    public required string Type
    {
        get;
        init
        {
            if (string.Equals(field, value, StringComparison.Ordinal))
            {
                return;
            }

            field = value;
            // Type leads DisplayName, so the display text is re-announced.
            OnPropertyChanged(nameof(DisplayName));
            OnPropertyChanged(nameof(Type));
        }
    }

    public required string Kind
    {
        get;
        init
        {
            if (string.Equals(field, value, StringComparison.Ordinal))
            {
                return;
            }

            field = value;
            OnPropertyChanged(nameof(DetailSummary));
            OnPropertyChanged(nameof(Kind));
        }
    }

    public required string Label
    {
        get;
        init
        {
            if (string.Equals(field, value, StringComparison.Ordinal))
            {
                return;
            }

            field = value;
            OnPropertyChanged(nameof(DisplayName));
            OnPropertyChanged(nameof(Label));
        }
    }

    public required string AutomationId
    {
        get;
        init
        {
            if (string.Equals(field, value, StringComparison.Ordinal))
            {
                return;
            }

            field = value;
            // AutomationId appears in both DetailSummary and TargetPathSummary when it is not
            // blank, so both are re-announced.
            OnPropertyChanged(nameof(DetailSummary));
            OnPropertyChanged(nameof(TargetPathSummary));
            OnPropertyChanged(nameof(AutomationId));
        }
    }

    public required string HierarchyPath
    {
        get;
        init
        {
            if (string.Equals(field, value, StringComparison.Ordinal))
            {
                return;
            }

            field = value;
            OnPropertyChanged(nameof(TargetPathSummary));
            OnPropertyChanged(nameof(HierarchyPath));
        }
    }

    public int Depth
    {
        get;
        init
        {
            if (field == value)
            {
                return;
            }

            field = value;
            // IndentWidth is computed from Depth.
            OnPropertyChanged(nameof(IndentWidth));
            OnPropertyChanged(nameof(Depth));
        }
    }

    public int ChildCount
    {
        get;
        init
        {
            if (field == value)
            {
                return;
            }

            field = value;
            OnPropertyChanged(nameof(DetailSummary));
            OnPropertyChanged(nameof(ChildCount));
        }
    }

    public bool IsCurrentPage
    {
        get;
        init
        {
            if (field == value)
            {
                return;
            }

            field = value;
            OnPropertyChanged(nameof(IsCurrentPage));
        }
    }

    public bool IsInActivePage
    {
        get;
        init
        {
            if (field == value)
            {
                return;
            }

            field = value;
            OnPropertyChanged(nameof(IsInActivePage));
        }
    }

    public bool IsHidden
    {
        get;
        init
        {
            if (field == value)
            {
                return;
            }

            field = value;
            OnPropertyChanged(nameof(DetailSummary));
            OnPropertyChanged(nameof(IsHidden));
        }
    }

    public VisualTreeBoundsViewModel? AbsoluteBounds
    {
        get;
        init
        {
            // VisualTreeBoundsViewModel has no Equals override, so this compares references: a new
            // instance holding the same numbers still counts as a change.
            if (Equals(field, value))
            {
                return;
            }

            field = value;
            OnPropertyChanged(nameof(AbsoluteBounds));
        }
    }

    public VisualTreeOverlayRectViewModel? OverlayRect
    {
        get;
        init
        {
            if (Equals(field, value))
            {
                return;
            }

            field = value;
            OnPropertyChanged(nameof(OverlayRect));
        }
    }

    public required IReadOnlyList<VisualTreeOverlayRectViewModel> OverlayRects
    {
        get;
        init
        {
            if (Equals(field, value))
            {
                return;
            }

            field = value;
            OnPropertyChanged(nameof(OverlayRects));
        }
    }

    public required string SearchText
    {
        get;
        init
        {
            if (string.Equals(field, value, StringComparison.Ordinal))
            {
                return;
            }

            field = value;
            OnPropertyChanged(nameof(SearchText));
        }
    }

    public required JsonObject SourceJson
    {
        get;
        init
        {
            if (Equals(field, value))
            {
                return;
            }

            field = value;
            OnPropertyChanged(nameof(SourceJson));
        }
    }

    /// <summary>
    /// Indent is 18 units per depth level, with negative depths treated as 0; for example Depth 3
    /// gives 54 and Depth -1 gives 0.
    /// </summary>
    public double IndentWidth => Math.Max(0, Depth) * 18;

    public string DisplayName
    {
        get
        {
            // Example: Type "Button" and Label "OK" give "Button · OK"; a blank or whitespace
            // Label leaves just "Button".
            if (!string.IsNullOrWhiteSpace(Label))
            {
                return $"{Type} · {Label}";
            }

            return Type;
        }
    }

    public string DetailSummary
    {
        get
        {
            var visibility = IsHidden ? "hidden" : "visible";
            // Example: Kind "element", IsHidden false, AutomationId "Save" and ChildCount 2 give
            // "element · visible · Save · 2 child node(s)"; a blank AutomationId omits that
            // segment.
            if (!string.IsNullOrWhiteSpace(AutomationId))
            {
                return $"{Kind} · {visibility} · {AutomationId} · {ChildCount} child node(s)";
            }

            return $"{Kind} · {visibility} · {ChildCount} child node(s)";
        }
    }

    public string TargetPathSummary
    {
        get
        {
            // Example: HierarchyPath "Root/Grid", AutomationId "Save" and NodeId "n7" give
            // "Root/Grid · automationId=Save · id=n7"; a blank AutomationId leaves "Root/Grid ·
            // id=n7".
            var automationSuffix = string.IsNullOrWhiteSpace(AutomationId) ? string.Empty : $" · automationId={AutomationId}";
            return $"{HierarchyPath}{automationSuffix} · id={NodeId}";
        }
    }

    public bool IsSelected
    {
        get => isSelected;
        set
        {
            if (isSelected == value)
            {
                return;
            }

            SetProperty(ref isSelected, value);
        }
    }
}
