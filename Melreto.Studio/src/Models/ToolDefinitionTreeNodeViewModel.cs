/*
 * Represents one node of a displayed tree of remote tool definitions: categories, scopes, tools,
 * schemas and schema parts, distinguished by Kind. Structure and content are fixed at
 * initialization. Computed properties derive the icon, indentation, expand glyph and counts from
 * them, and TotalToolCount recurses through Children. Only IsExpanded and IsSelected change
 * afterwards, each raising notifications for itself and for what depends on it.
 */
using Melreto.Studio.Mvvm;
using Microsoft.Maui;
using System.Collections.Generic;

namespace Melreto.Studio.Models;

internal sealed class ToolDefinitionTreeNodeViewModel : BaseViewModel
{
    private readonly string nodeId;
    private readonly ToolDefinitionTreeNodeKind kind;
    private readonly string title;
    private readonly string subtitle;
    private readonly int level;
    private readonly IReadOnlyList<ToolDefinitionTreeNodeViewModel> children;
    private readonly RemoteToolDefinitionViewModel toolDefinition;
    /// <summary>
    /// Defaults to empty, so HasDetailJson is false for nodes that never set it.
    /// </summary>
    private readonly string detailJson = string.Empty;
    private bool isExpanded;
    private bool isSelected;

    public required string NodeId
    {
        get => nodeId;
        init
        {
            if (string.Equals(nodeId, value, StringComparison.Ordinal))
                return;
            nodeId = value;
            OnPropertyChanged(nameof(NodeId));
        }
    }

    public required ToolDefinitionTreeNodeKind Kind
    {
        get => kind;
        init
        {
            if (kind == value)
                return;
            kind = value;
            // IconGlyph is derived from Kind, so it is announced alongside it.
            OnPropertyChanged(nameof(IconGlyph));
            OnPropertyChanged(nameof(Kind));
        }
    }

    public required string Title
    {
        get => title;
        init
        {
            if (string.Equals(title, value, StringComparison.Ordinal))
                return;
            title = value;
            OnPropertyChanged(nameof(Title));
        }
    }

    public required string Subtitle
    {
        get => subtitle;
        init
        {
            if (string.Equals(subtitle, value, StringComparison.Ordinal))
                return;
            subtitle = value;
            OnPropertyChanged(nameof(Subtitle));
        }
    }

    public required int Level
    {
        get => level;
        init
        {
            if (level == value)
                return;
            level = value;
            // IndentMargin is computed from Level and is announced with it.
            OnPropertyChanged(nameof(IndentMargin));
            OnPropertyChanged(nameof(Level));
        }
    }

    /// <summary>
    /// A null list would make CanExpand and TotalToolCount throw, so leaf nodes need an empty list.
    /// </summary>
    public required IReadOnlyList<ToolDefinitionTreeNodeViewModel> Children
    {
        get => children;
        init
        {
            if (Equals(children, value))
                return;
            children = value;
            // Init-only, so these notifications can fire only while the object initializer runs;
            // they cover every computed property that reads Children.
            OnPropertyChanged(nameof(CanExpand));
            OnPropertyChanged(nameof(ExpandGlyph));
            OnPropertyChanged(nameof(TotalToolCount));
            OnPropertyChanged(nameof(CountSummary));
            OnPropertyChanged(nameof(Children));
        }
    }

    /// <summary>
    /// Optional; a non-null value marks the node as a tool, which changes IsTool, TotalToolCount
    /// and CountSummary.
    /// </summary>
    public RemoteToolDefinitionViewModel ToolDefinition
    {
        get => toolDefinition;
        init
        {
            if (Equals(toolDefinition, value))
                return;
            toolDefinition = value;
            OnPropertyChanged(nameof(IsTool));
            OnPropertyChanged(nameof(TotalToolCount));
            OnPropertyChanged(nameof(CountSummary));
            OnPropertyChanged(nameof(ToolDefinition));
        }
    }

    public string DetailJson
    {
        get => detailJson;
        init
        {
            if (string.Equals(detailJson, value, StringComparison.Ordinal))
                return;
            detailJson = value;
            OnPropertyChanged(nameof(HasDetailJson));
            OnPropertyChanged(nameof(DetailJson));
        }
    }

    public bool CanExpand => Children.Count > 0;

    public bool IsTool => ToolDefinition is not null;

    public bool HasDetailJson => !string.IsNullOrWhiteSpace(DetailJson);

    /// <summary>
    /// A tool node counts as one regardless of its children, and any other node sums its children
    /// recursively. For example, a category whose scopes hold 3 and 2 tools reports 5.
    /// </summary>
    public int TotalToolCount => IsTool ? 1 : Children.Sum(child => child.TotalToolCount);

    /// <summary>
    /// A tool shows its definition's ScopeSummary, and any other node shows its recursive count,
    /// such as "5 tool definition(s)".
    /// </summary>
    public string CountSummary => IsTool
        ? ToolDefinition.ScopeSummary
        : $"{TotalToolCount} tool definition(s)";

    /// <summary>
    /// Indents 16 units per level on the left side only, so Level 2 gives a left margin of 32.
    /// </summary>
    public Thickness IndentMargin => new(Level * 16, 0, 0, 0);

    public bool IsExpanded
    {
        get => isExpanded;
        set
        {
            if (isExpanded == value)
                return;
            isExpanded = value;
            // ExpandGlyph reads IsExpanded, so it is announced as well.
            OnPropertyChanged(nameof(ExpandGlyph));
            OnPropertyChanged(nameof(IsExpanded));
        }
    }

    /// <summary>
    /// Empty when the node has no children, so leaves show no expander; otherwise one of two glyphs
    /// is chosen by IsExpanded.
    /// </summary>
    public string ExpandGlyph => CanExpand
        ? IsExpanded ? "\uE136" : "\uE13A"
        : string.Empty;

    /// <summary>
    /// Chosen by Kind, with a fallback glyph for any other value; ArgumentsSchema and SchemaBranch
    /// share one glyph.
    /// </summary>
    public string IconGlyph => Kind switch
    {
        ToolDefinitionTreeNodeKind.Category => "\uE256",
        ToolDefinitionTreeNodeKind.Scope => "\uE24A",
        ToolDefinitionTreeNodeKind.Tool => "\uE946",
        ToolDefinitionTreeNodeKind.ArgumentsSchema => "\uE67C",
        ToolDefinitionTreeNodeKind.ResultSchema => "\uE860",
        ToolDefinitionTreeNodeKind.SchemaProperty => "\uE1BC",
        ToolDefinitionTreeNodeKind.SchemaBranch => "\uE67C",
        _ => "\uE23A"
    };

    public bool IsSelected
    {
        get => isSelected;
        set
        {
            if (isSelected == value)
                return;
            isSelected = value;
            OnPropertyChanged(nameof(IsSelected));
        }
    }
}
