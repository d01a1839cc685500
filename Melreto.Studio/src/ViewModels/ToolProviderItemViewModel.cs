/*
 * Wraps a tool provider as a selectable list entry. Provider text is read through on each access,
 * the tool count is fixed at construction, and IsSelected raises a change notification.
 */
using Melreto.Studio.Features.Tools;
using Melreto.Studio.Mvvm;

namespace Melreto.Studio.ViewModels;

internal sealed class ToolProviderItemViewModel : BaseViewModel
{
    private bool _isSelected;

    public ToolProviderItemViewModel(IToolProvider provider, int availableToolCount)
    {
        Provider = provider ?? throw new ArgumentNullException(nameof(provider));
        // Stored as given and never recomputed.
        AvailableToolCount = availableToolCount;
    }

    public IToolProvider Provider { get; }

    public string ProviderId => Provider.ProviderId;

    public string Title => Provider.Title;

    public string Description => Provider.Description;

    public string IconGlyph => Provider.IconGlyph;

    public int AvailableToolCount { get; }

    public string ToolCountSummary => $"{AvailableToolCount} tool(s) available";

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // Setting the same value raises no notification.
            if (_isSelected == value)
            {
                return;
            }

            _isSelected = value;
            OnPropertyChanged();
        }
    }
}
