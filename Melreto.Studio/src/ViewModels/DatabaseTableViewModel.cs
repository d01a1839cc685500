/*
 * Describes one table-like database object in a selectable list. Its name, type, SQL text and
 * column summary are fixed at creation through required init accessors, and only IsSelected
 * changes afterwards. Each accessor returns early on an unchanged value, comparing strings
 * ordinally, and otherwise stores it and raises a notification for that property.
 */
using Melreto.Studio.Mvvm;

namespace Melreto.Studio.ViewModels;

internal sealed class DatabaseTableViewModel : BaseViewModel
{
    private readonly string tableName = string.Empty;
    private readonly string objectType = string.Empty;
    private readonly string sql = string.Empty;
    private readonly string columnSummary = string.Empty;
    private bool isSelected;

    public required string Name
    {
        get => tableName;
        init
        {
            if (string.Equals(tableName, value, StringComparison.Ordinal))
            {
                return;
            }

            tableName = value;
            OnPropertyChanged(nameof(Name));
        }
    }

    public required string Type
    {
        get => objectType;
        init
        {
            if (string.Equals(objectType, value, StringComparison.Ordinal))
            {
                return;
            }

            objectType = value;
            OnPropertyChanged(nameof(Type));
        }
    }

    public required string Sql
    {
        get => sql;
        init
        {
            if (string.Equals(sql, value, StringComparison.Ordinal))
            {
                return;
            }

            sql = value;
            OnPropertyChanged(nameof(Sql));
        }
    }

    public required string ColumnSummary
    {
        get => columnSummary;
        init
        {
            if (string.Equals(columnSummary, value, StringComparison.Ordinal))
            {
                return;
            }

            columnSummary = value;
            OnPropertyChanged(nameof(ColumnSummary));
        }
    }

    /// <summary>
    /// The equality guard raises a notification only when the selection actually flips.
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
            OnPropertyChanged(nameof(IsSelected));
        }
    }
}
