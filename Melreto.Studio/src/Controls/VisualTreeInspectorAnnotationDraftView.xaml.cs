/*
 * Lets the user draft an annotation for an inspected visual tree target through four bindable
 * properties that drive a summary label, a text entry, a notes editor and a save button. A change
 * to any of them calls ApplyState, which copies all four values into the controls while a flag is
 * raised. The text-changed handlers check that flag, so only user edits write back into the
 * two-way label and notes properties. The save button just raises SaveRequested; subscribers read
 * the draft values from the properties.
 */
using Melreto.Studio.Pages.WorkspacePanels;
using Melreto.Studio.Services;
using System;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;

namespace Melreto.Studio.Controls;

[XamlCompilation(XamlCompilationOptions.Compile)]
internal sealed partial class VisualTreeInspectorAnnotationDraftView : ContentView
{
    public static readonly BindableProperty TargetSummaryProperty =
        BindableProperty.Create(
            nameof(TargetSummary),
            typeof(string),
            typeof(VisualTreeInspectorAnnotationDraftView),
            string.Empty,
            BindingMode.OneWay,
            propertyChanged: HandleStatePropertyChanged);

    public static readonly BindableProperty AnnotationLabelProperty =
        BindableProperty.Create(
            nameof(AnnotationLabel),
            typeof(string),
            typeof(VisualTreeInspectorAnnotationDraftView),
            string.Empty,
            BindingMode.TwoWay,
            propertyChanged: HandleStatePropertyChanged);

    public static readonly BindableProperty AnnotationNotesProperty =
        BindableProperty.Create(
            nameof(AnnotationNotes),
            typeof(string),
            typeof(VisualTreeInspectorAnnotationDraftView),
            string.Empty,
            BindingMode.TwoWay,
            propertyChanged: HandleStatePropertyChanged);

    public static readonly BindableProperty CanSaveProperty =
        BindableProperty.Create(
            nameof(CanSave),
            typeof(bool),
            typeof(VisualTreeInspectorAnnotationDraftView),
            false,
            BindingMode.OneWay,
            propertyChanged: HandleStatePropertyChanged);

    /// <summary>
    /// True only while ApplyState runs, so text changes it causes in the controls are not written
    /// back into the properties.
    /// </summary>
    private bool isApplyingState;

    public VisualTreeInspectorAnnotationDraftView()
    {
        InitializeComponent();
        // Needed because property-changed callbacks do not fire for default values, so without
        // this call the button's enabled state and the control texts would not reflect the
        // empty-string and false defaults.
        ApplyState();
    }

    public event EventHandler? SaveRequested;

    public string TargetSummary
    {
        get => (string)GetValue(TargetSummaryProperty);
        set => SetValue(TargetSummaryProperty, value);
    }

    public string AnnotationLabel
    {
        get => (string)GetValue(AnnotationLabelProperty);
        set => SetValue(AnnotationLabelProperty, value);
    }

    public string AnnotationNotes
    {
        get => (string)GetValue(AnnotationNotesProperty);
        set => SetValue(AnnotationNotesProperty, value);
    }

    public bool CanSave
    {
        get => (bool)GetValue(CanSaveProperty);
        set => SetValue(CanSaveProperty, value);
    }

    private static void HandleStatePropertyChanged(BindableObject bindable, object oldValue, object newValue)
    {
        ((VisualTreeInspectorAnnotationDraftView)bindable).ApplyState();
    }

    private void ApplyState()
    {
        isApplyingState = true;

        try
        {
            targetSummaryLabel.Text = TargetSummary ?? string.Empty;
            SetEntryText(annotationLabelEntry, AnnotationLabel);
            SetEditorText(annotationNotesEditor, AnnotationNotes);
            // The view does not derive this from the label or notes; the binding source decides
            // when saving is allowed.
            saveButton.IsEnabled = CanSave;
        }
        finally
        {
            // Reset in finally so an exception from a control setter cannot leave the flag stuck
            // at true, which would silently drop all later user edits.
            isApplyingState = false;
        }
    }

    private static void SetEntryText(Entry entry, string? text)
    {
        string newText = text ?? string.Empty;
        // Skips the assignment when the text already matches, for example when the two-way binding
        // echoes the user's own keystroke back through ApplyState.
        if (!string.Equals(entry.Text, newText, StringComparison.Ordinal))
        {
            entry.Text = newText;
        }
    }

    private static void SetEditorText(Editor editor, string? text)
    {
        string newText = text ?? string.Empty;
        if (!string.Equals(editor.Text, newText, StringComparison.Ordinal))
        {
            editor.Text = newText;
        }
    }

    private void HandleAnnotationLabelEntryTextChanged(object? sender, TextChangedEventArgs e)
    {
        if (!isApplyingState)
        {
            // Typing "Ab" sets AnnotationLabel to "Ab". The resulting ApplyState finds the entry
            // already holds "Ab" and leaves it untouched.
            AnnotationLabel = e.NewTextValue ?? string.Empty;
        }
    }

    private void HandleAnnotationNotesEditorTextChanged(object? sender, TextChangedEventArgs e)
    {
        if (!isApplyingState)
        {
            AnnotationNotes = e.NewTextValue ?? string.Empty;
        }
    }

    private void HandleSaveButtonClicked(object sender, EventArgs e)
        => SaveRequested?.Invoke(this, EventArgs.Empty);
}
