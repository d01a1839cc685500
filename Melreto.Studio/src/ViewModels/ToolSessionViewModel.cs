/*
 * Defines the view-model parts of a visual-tree property editor: records for screenshots, number
 * fields and editor factories, an editor that groups value fields and hands JSON creation to a
 * supplied delegate, and the field view model itself. Each field keeps a raw string as its source
 * of truth and derives a boolean and a selected option from it. Edits to those derived values
 * write back to the raw string. An isSynchronizing flag lets a change on one side update the other
 * once without re-entering. Fields are built only through the static factories, which set the
 * kind, placeholder and height for each editor style.
 */
using System.Collections.ObjectModel;
using Melreto.Studio.Mvvm;
using Melreto.Studio.Services;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Graphics;
namespace Melreto.Studio.ViewModels;

internal sealed record ToolSessionScreenshotSnapshot(
    string FrameId,
    string ImagePath,
    DateTimeOffset CapturedAtUtc,
    int Width,
    int Height,
    string Format);

internal sealed record VisualTreeNumberFieldDefinition(
    string Key,
    string Label,
    double Value);

/// <summary>
/// Pairs a predicate that decides whether an editor applies to a bindable property with a factory
/// that builds that editor.
/// </summary>
internal sealed record VisualTreePropertyEditorDefinition(
    Func<VisualTreeBindablePropertyViewModel, bool> IsMatch,
    Func<VisualTreeBindablePropertyViewModel, VisualTreePropertyEditorViewModel> Create);

internal sealed class VisualTreePropertyEditorViewModel : BaseViewModel
{
    /// <summary>
    /// Receives the editor itself, so it can read field values through FindField and turn them into
    /// JSON or an error message.
    /// </summary>
    private readonly CreateValueJsonDelegate createValueJson;

    internal VisualTreePropertyEditorViewModel(
        string title,
        IEnumerable<VisualTreeValueEditorFieldViewModel> fields,
        CreateValueJsonDelegate createValueJson)
    {
        Title = title;
        this.createValueJson = createValueJson;
        // Fields are added in enumeration order, which is the order they appear in Fields.
        foreach (var field in fields)
        {
            Fields.Add(field);
        }
    }

    public string Title { get; }

    public ObservableCollection<VisualTreeValueEditorFieldViewModel> Fields { get; } = [];

    public bool TryCreateValueJson(
        VisualTreeBindablePropertyViewModel property,
        out string? valueJson,
        out string? error)
    {
        return createValueJson(this, property, out valueJson, out error);
    }

    internal VisualTreeValueEditorFieldViewModel? FindField(string key)
    {
        // Matches keys ordinally and case-sensitively, returning the first field with that key or
        // null when none has it.
        return Fields.FirstOrDefault(field => string.Equals(field.Key, key, StringComparison.Ordinal));
    }

    internal delegate bool CreateValueJsonDelegate(
        VisualTreePropertyEditorViewModel editor,
        VisualTreeBindablePropertyViewModel property,
        out string? valueJson,
        out string? error);
}

internal sealed class VisualTreeValueEditorFieldViewModel : BaseViewModel
{
    private string rawValue;
    private bool boolValue;
    private string selectedOption = string.Empty;
    private bool isSynchronizing;

    private VisualTreeValueEditorFieldViewModel(
        VisualTreeValueEditorFieldKind kind,
        string key,
        string label,
        string rawValue,
        string placeholder,
        IReadOnlyList<string> options,
        bool isMultiline,
        double minimumHeightRequest)
    {
        Kind = kind;
        Key = key;
        Label = label;
        this.rawValue = rawValue;
        Placeholder = placeholder;
        Options = options;
        IsMultiline = isMultiline;
        MinimumHeightRequest = minimumHeightRequest;
        // Derives BoolValue and SelectedOption from the initial text under the sync guard, so
        // construction does not rewrite the raw value.
        ApplyRawValueToDerivedState(rawValue);
    }

    public VisualTreeValueEditorFieldKind Kind { get; }

    public string Key { get; }

    public string Label { get; }

    public string Placeholder { get; }

    public IReadOnlyList<string> Options { get; }

    public bool IsMultiline { get; }

    public double MinimumHeightRequest { get; }

    public string RawValue
    {
        get => rawValue;
        set
        {
            if (string.Equals(rawValue, value, StringComparison.Ordinal))
            {
                return;
            }

            var normalized = value ?? string.Empty;
            if (!SetProperty(ref rawValue, normalized))
            {
                return;
            }

            // ColorPreview is computed from RawValue, so every real change to the text must
            // announce it too.
            OnPropertyChanged(nameof(ColorPreview));
            // When the change came from BoolValue or SelectedOption through SetRawValue, deriving
            // is skipped so the setter that started the change is not overwritten by a value
            // re-derived from its own output.
            if (!isSynchronizing)
            {
                ApplyRawValueToDerivedState(normalized);
            }
        }
    }

    public bool BoolValue
    {
        get => boolValue;
        set
        {
            if (boolValue == value)
            {
                return;
            }

            // Under the guard the flag only mirrors the text; outside it, a toggle writes "true"
            // or "false" back to RawValue.
            if (!SetProperty(ref boolValue, value) || isSynchronizing)
            {
                return;
            }

            SetRawValue(value ? "true" : "false");
        }
    }

    public string SelectedOption
    {
        get => selectedOption;
        set
        {
            if (string.Equals(selectedOption, value, StringComparison.Ordinal))
            {
                return;
            }

            // Snaps the choice to a listed option whenever Options is not empty, so this setter
            // passes only a listed spelling on to RawValue.
            var normalized = NormalizeSelectedOption(value);
            if (!SetProperty(ref selectedOption, normalized) || isSynchronizing)
            {
                return;
            }

            SetRawValue(normalized);
        }
    }

    /// <summary>
    /// Shows transparent for any text the parser rejects with an exception.
    /// </summary>
    public Color ColorPreview => TryCreateColorPreview(RawValue, out var color)
        ? color
        : Colors.Transparent;

    public static VisualTreeValueEditorFieldViewModel Text(
        string key,
        string label,
        string rawValue,
        string placeholder = "Raw value",
        bool isMultiline = false)
    {
        // Multiline text boxes ask for a minimum height of 120, while every other field uses 44.
        return new VisualTreeValueEditorFieldViewModel(
            VisualTreeValueEditorFieldKind.Text,
            key,
            label,
            rawValue,
            placeholder,
            [],
            isMultiline,
            isMultiline ? 120 : 44);
    }

    public static VisualTreeValueEditorFieldViewModel Number(
        string key,
        string label,
        string rawValue,
        string placeholder = "0")
    {
        return new VisualTreeValueEditorFieldViewModel(
            VisualTreeValueEditorFieldKind.Number,
            key,
            label,
            rawValue,
            placeholder,
            [],
            false,
            44);
    }

    public static VisualTreeValueEditorFieldViewModel Boolean(
        string key,
        string label,
        bool value)
    {
        // The boolean is stored as the lowercase text "true" or "false", which
        // ApplyRawValueToDerivedState reads back case-insensitively.
        return new VisualTreeValueEditorFieldViewModel(
            VisualTreeValueEditorFieldKind.Boolean,
            key,
            label,
            value ? "true" : "false",
            string.Empty,
            [],
            false,
            44);
    }

    public static VisualTreeValueEditorFieldViewModel Color(
        string key,
        string label,
        string rawValue)
    {
        return new VisualTreeValueEditorFieldViewModel(
            VisualTreeValueEditorFieldKind.Color,
            key,
            label,
            rawValue,
            "#RRGGBB",
            [],
            false,
            44);
    }

    public static VisualTreeValueEditorFieldViewModel Choice(
        string key,
        string label,
        IReadOnlyList<string> options,
        string selectedValue)
    {
        var field = new VisualTreeValueEditorFieldViewModel(
            VisualTreeValueEditorFieldKind.Options,
            key,
            label,
            selectedValue,
            string.Empty,
            options,
            false,
            44);
        // The constructor has already derived SelectedOption, so this assignment finds an equal
        // value and returns. The next line then replaces the raw text with the matched option. For
        // example, with options Start, Center and End, " center " ends as RawValue "Center" and
        // "middle" ends as "Start".
        field.SelectedOption = field.NormalizeSelectedOption(selectedValue);
        field.RawValue = field.SelectedOption;
        return field;
    }

    private void SetRawValue(string value)
    {
        // Sets the guard so RawValue stores the text without deriving BoolValue and SelectedOption
        // again. The finally block clears the guard even if a change handler throws.
        isSynchronizing = true;
        try
        {
            RawValue = value;
        }
        finally
        {
            isSynchronizing = false;
        }
    }

    private void ApplyRawValueToDerivedState(string value)
    {
        isSynchronizing = true;
        try
        {
            // Only "True" in any case, after trimming, counts as true; anything else, including
            // "1" or "yes", makes the flag false.
            BoolValue = string.Equals(value.Trim(), bool.TrueString, StringComparison.OrdinalIgnoreCase);
            SelectedOption = NormalizeSelectedOption(value);
        }
        finally
        {
            isSynchronizing = false;
        }
    }

    private string NormalizeSelectedOption(string? value)
    {
        // Fields without options keep the value as given, with null mapped to an empty string.
        if (Options.Count == 0)
        {
            return value ?? string.Empty;
        }

        // Matches the trimmed input case-insensitively and returns the option's own spelling;
        // unmatched input falls back to the first option.
        var normalized = value?.Trim() ?? string.Empty;
        return Options.FirstOrDefault(option => string.Equals(option, normalized, StringComparison.OrdinalIgnoreCase))
               ?? Options[0];
    }

    private static bool TryCreateColorPreview(string rawValue, out Color color)
    {
        try
        {
            // Written in full because inside this class the bare name Color also refers to the
            // Color factory method.
            color = Microsoft.Maui.Graphics.Color.FromArgb(rawValue.Trim());
            return true;
        }
        catch
        {
            color = Colors.Transparent;
            return false;
        }
    }
}
