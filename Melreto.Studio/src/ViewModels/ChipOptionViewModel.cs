/*
 * Models one selectable chip. The constructor rejects a blank value or label, trims all text, and
 * normalises the optional icon and display text. ToggleCommand routes taps through HandleToggle.
 * When a select action is supplied, the chip passes itself to that action and leaves its
 * IsSelected state to it; otherwise the chip flips IsSelected itself.
 */
using System;
using System.Windows.Input;
using Melreto.Studio.Mvvm;
using Microsoft.Maui.Controls;

namespace Melreto.Studio.ViewModels;

/// <summary>
/// Represents one selectable dropdown chip option.
/// </summary>
internal sealed class ChipOptionViewModel : BaseViewModel
{
    private readonly Action<ChipOptionViewModel>? _toggleAction;
    private bool _isSelected;

    public ChipOptionViewModel(
        string value,
        string label,
        string? iconGlyph = null,
        bool isSelected = false,
        string? iconImagePath = null,
        bool isAvailable = true,
        string? displayText = null,
        Action<ChipOptionViewModel>? selectAction = null)
    {
        // Throws ArgumentException for a null, empty or whitespace value or label, so Value and
        // Label are never blank.
        ArgumentException.ThrowIfNullOrWhiteSpace(value);
        ArgumentException.ThrowIfNullOrWhiteSpace(label);

        Value = value.Trim();
        Label = label.Trim();
        // A blank glyph becomes an empty string, whereas a blank image path becomes null;
        // DisplayText falls back to the trimmed Label.
        IconGlyph = string.IsNullOrWhiteSpace(iconGlyph) ? string.Empty : iconGlyph.Trim();
        IconImagePath = string.IsNullOrWhiteSpace(iconImagePath)
            ? null
            : iconImagePath.Trim();
        DisplayText = string.IsNullOrWhiteSpace(displayText) ? Label : displayText.Trim();
        IsAvailable = isAvailable;
        _toggleAction = selectAction;
        _isSelected = isSelected;
        ToggleCommand = new Command(HandleToggle);
    }

    public string Value { get; }

    public string Label { get; }

    public string DisplayText { get; }

    public string IconGlyph { get; }

    public string? IconImagePath { get; }

    public bool HasIcon => HasIconGlyph || HasIconImagePath;

    public bool HasIconGlyph => !string.IsNullOrWhiteSpace(IconGlyph);

    public bool HasIconImagePath => !string.IsNullOrWhiteSpace(IconImagePath);

    /// <summary>
    /// An image path takes precedence, so the glyph shows only when no image path is set.
    /// </summary>
    public bool ShowIconGlyph => HasIconGlyph && !HasIconImagePath;

    public bool IsAvailable { get; }

    public ICommand ToggleCommand { get; }

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (_isSelected == value)
            {
                return;
            }

            SetProperty(ref _isSelected, value);
        }
    }

    private void HandleToggle()
    {
        // Unavailable chips ignore the command entirely.
        if (!IsAvailable)
        {
            return;
        }

        // Selection is left to the callback; returning here stops the chip from also flipping
        // itself.
        if (_toggleAction is not null)
        {
            _toggleAction(this);
            return;
        }

        IsSelected = !IsSelected;
    }
}
