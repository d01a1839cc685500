/*
 * Presents one remote tool in a list. All descriptive values, including the argument and result
 * schema JSON, are set once through init accessors, and IsSelected is the only writable state.
 * ScopeSummary and HasKeywords are computed on each read from Category, Scope and Keywords, and
 * the init accessors of those inputs also announce the derived properties.
 */
using Melreto.Studio.Mvvm;

namespace Melreto.Studio.Models;

/// <summary>
/// Represents one remote MCP tool shown in the selected-app tool list.
/// </summary>
internal sealed class McpRemoteToolViewModel : BaseViewModel
{
    /// <summary>
    /// The readonly backing fields are assigned only by the init accessors below. Every one of
    /// those properties is marked required, so an object initializer must set each of them.
    /// </summary>
    readonly string toolId;
    readonly string name;
    readonly string description;
    readonly string category;
    readonly string scope;
    readonly string keywords;
    readonly string argumentsSchemaJson;
    readonly string resultSchemaJson;
    bool isSelected;

    public required string ToolId
    {
        get => toolId;
        init
        {
            if (string.Equals(toolId, value, StringComparison.Ordinal))
            {
                return;
            }

            toolId = value;
            OnPropertyChanged();
        }
    }

    public required string Name
    {
        get => name;
        init
        {
            if (string.Equals(name, value, StringComparison.Ordinal))
            {
                return;
            }

            name = value;
            OnPropertyChanged();
        }
    }

    public required string Description
    {
        get => description;
        init
        {
            if (string.Equals(description, value, StringComparison.Ordinal))
            {
                return;
            }

            description = value;
            OnPropertyChanged();
        }
    }

    public required string Category
    {
        get => category;
        init
        {
            if (string.Equals(category, value, StringComparison.Ordinal))
            {
                return;
            }

            category = value;
            // ScopeSummary is built from this value, so it is announced as well.
            OnPropertyChanged(nameof(ScopeSummary));
            OnPropertyChanged();
        }
    }

    public required string Scope
    {
        get => scope;
        init
        {
            if (string.Equals(scope, value, StringComparison.Ordinal))
            {
                return;
            }

            scope = value;
            OnPropertyChanged(nameof(ScopeSummary));
            OnPropertyChanged();
        }
    }

    public required string Keywords
    {
        get => keywords;
        init
        {
            if (string.Equals(keywords, value, StringComparison.Ordinal))
            {
                return;
            }

            keywords = value;
            OnPropertyChanged(nameof(HasKeywords));
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Kept as raw text. Nothing here parses or formats it, unlike the bodies of the audit entry.
    /// </summary>
    public required string ArgumentsSchemaJson
    {
        get => argumentsSchemaJson;
        init
        {
            if (string.Equals(argumentsSchemaJson, value, StringComparison.Ordinal))
            {
                return;
            }

            argumentsSchemaJson = value;
            OnPropertyChanged();
        }
    }

    public required string ResultSchemaJson
    {
        get => resultSchemaJson;
        init
        {
            if (string.Equals(resultSchemaJson, value, StringComparison.Ordinal))
            {
                return;
            }

            resultSchemaJson = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Example: Category "files" and Scope "read" give "files · read".
    /// </summary>
    public string ScopeSummary => $"{Category} · {Scope}";

    /// <summary>
    /// False when Keywords is empty or only whitespace, for example "  ".
    /// </summary>
    public bool HasKeywords => !string.IsNullOrWhiteSpace(Keywords);

    /// <summary>
    /// Selection flag for the tool list. It notifies only on a real change.
    /// </summary>
    public bool IsSelected
    {
        get => isSelected;
        set
        {
            if (isSelected == value)
            {
                return;
            }

            isSelected = value;
            OnPropertyChanged();
        }
    }
}
