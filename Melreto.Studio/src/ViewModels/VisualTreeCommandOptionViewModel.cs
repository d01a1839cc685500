/*
 * Describes one selectable command choice: a name and detail fixed at creation through init
 * accessors, plus a mutable IsSelected flag. Unchanged values are skipped, with strings compared
 * ordinally, and each change raises only its own notification.
 */
using Melreto.Studio.Mvvm;

namespace Melreto.Studio.ViewModels;

internal sealed class VisualTreeCommandOptionViewModel : BaseViewModel
{
    private bool isSelected;

    public required string CommandName
    {
        get;
        init
        {
            if (string.Equals(field, value, StringComparison.Ordinal))
            {
                return;
            }

            field = value;
            OnPropertyChanged(nameof(CommandName));
        }
    }

    public required string Detail
    {
        get;
        init
        {
            if (string.Equals(field, value, StringComparison.Ordinal))
            {
                return;
            }

            field = value;
            OnPropertyChanged(nameof(Detail));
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
