/*
 * Describes one sidebar entry for a workspace feature, with text fixed at construction and two
 * flags that a view can toggle and bind to.
 */
using Melreto.Studio.Mvvm;
using Melreto.Studio.ViewModels;

namespace Melreto.Studio.Models;

internal sealed class WorkspaceSidebarItemViewModel : BaseViewModel
{
    private bool isSelected;
    private bool isIndicatorVisible;

    /// <summary>
    /// Normalizes the inputs: a blank title falls back to the feature's ToString() text and other
    /// titles are trimmed, so "  Logs " becomes "Logs". A blank glyph or indicator description
    /// becomes empty rather than null.
    /// </summary>
    public WorkspaceSidebarItemViewModel(
        FeatureTab feature,
        string title,
        string iconGlyph,
        string? indicatorDescription = null)
    {
        Feature = feature;
        Title = string.IsNullOrWhiteSpace(title)
            ? feature.ToString()
            : title.Trim();
        IconGlyph = string.IsNullOrWhiteSpace(iconGlyph)
            ? string.Empty
            : iconGlyph.Trim();
        IndicatorDescription = string.IsNullOrWhiteSpace(indicatorDescription)
            ? string.Empty
            : indicatorDescription.Trim();
    }

    public FeatureTab Feature { get; }

    public string Title { get; }

    public string IconGlyph { get; }

    public string IndicatorDescription { get; }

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

    /// <summary>
    /// Whether the indicator shows is separate from IndicatorDescription, which only holds its
    /// text. Like IsSelected, the setter raises a notification only on an actual change.
    /// </summary>
    public bool IsIndicatorVisible
    {
        get => isIndicatorVisible;
        set
        {
            if (isIndicatorVisible == value)
                return;

            isIndicatorVisible = value;
            OnPropertyChanged(nameof(IsIndicatorVisible));
        }
    }
}
