/*
 * Shows a selected element's name, a detail line and a copy button. Each of the three bindable
 * properties sends its change callback to ApplyState, which rewrites both labels and the button
 * from the current values. Because of that, the order in which properties are set does not matter.
 * A button click only raises CopyRequested with empty arguments, so handlers read what they need
 * from the properties.
 */
using System;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Layouts;

namespace Melreto.Studio.Controls;

[XamlCompilation(XamlCompilationOptions.Compile)]
internal sealed partial class VisualTreeInspectorSelectionSummaryView : ContentView
 {
  /// <summary>
  /// TwoWay is the default mode, so a binding that gives no mode writes changes made on the view
  /// back to its source.
  /// </summary>
  public static readonly BindableProperty DisplayNameProperty =
   BindableProperty.Create(
    nameof(DisplayName),
    typeof(string),
    typeof(VisualTreeInspectorSelectionSummaryView),
    string.Empty,
    BindingMode.TwoWay,
    propertyChanged: HandleStatePropertyChanged);

  public static readonly BindableProperty DetailSummaryProperty =
   BindableProperty.Create(
    nameof(DetailSummary),
    typeof(string),
    typeof(VisualTreeInspectorSelectionSummaryView),
    string.Empty,
    BindingMode.TwoWay,
    propertyChanged: HandleStatePropertyChanged);

  public static readonly BindableProperty CanCopyElementReferenceProperty =
   BindableProperty.Create(
    nameof(CanCopyElementReference),
    typeof(bool),
    typeof(VisualTreeInspectorSelectionSummaryView),
    false,
    BindingMode.TwoWay,
    propertyChanged: HandleStatePropertyChanged);

  public VisualTreeInspectorSelectionSummaryView()
   {
    InitializeComponent();
    // Must run after InitializeComponent, which creates the named labels and button. It shows the
    // starting values, because the change callback does not fire for a property's default value.
    ApplyState();
   }

  public event EventHandler? CopyRequested;

  public string DisplayName
   {
    get => (string)GetValue(DisplayNameProperty);
    set => SetValue(DisplayNameProperty, value);
   }

  public string DetailSummary
   {
    get => (string)GetValue(DetailSummaryProperty);
    set => SetValue(DetailSummaryProperty, value);
   }

  public bool CanCopyElementReference
   {
    get => (bool)GetValue(CanCopyElementReferenceProperty);
    set => SetValue(CanCopyElementReferenceProperty, value);
   }

  private static void HandleStatePropertyChanged(BindableObject bindable, object oldValue, object newValue)
   {
    ((VisualTreeInspectorSelectionSummaryView)bindable).ApplyState();
   }

  private void ApplyState()
   {
    // The ?? maps a null set through a binding to an empty label.
    displayNameLabel.Text = DisplayName ?? string.Empty;
    detailSummaryLabel.Text = DetailSummary ?? string.Empty;
    // With false the button is both disabled and hidden, so the copy action cannot be reached.
    copyButton.IsEnabled = CanCopyElementReference;
    copyButton.IsVisible = CanCopyElementReference;
   }

  private void HandleCopyButtonClicked(object? sender, EventArgs e)
   {
    CopyRequested?.Invoke(this, EventArgs.Empty);
   }
 }
