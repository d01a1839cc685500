/*
 * Shows the Fields collection of the view model assigned to Editor as the bindable-layout items of
 * fieldsHost, re-applying that source in the constructor and whenever Editor changes.
 */
using Melreto.Studio.ViewModels;

namespace Melreto.Studio.Controls;

internal sealed partial class VisualTreePropertyEditorView : ContentView
{
	public static readonly BindableProperty EditorProperty =
		BindableProperty.Create(
			nameof(Editor),
			typeof(VisualTreePropertyEditorViewModel),
			typeof(VisualTreePropertyEditorView),
			defaultBindingMode: BindingMode.OneWay,
			propertyChanged: HandleEditorPropertyChanged);

	public VisualTreePropertyEditorView()
	{
		InitializeComponent();
		// Runs after InitializeComponent, which creates fieldsHost; at this point Editor is still
		// null.
		ApplyState();
	}

	public VisualTreePropertyEditorViewModel? Editor
	{
		get => (VisualTreePropertyEditorViewModel?)GetValue(EditorProperty);
		set => SetValue(EditorProperty, value);
	}

	private static void HandleEditorPropertyChanged(BindableObject bindable, object oldValue, object newValue)
	{
		((VisualTreePropertyEditorView)bindable).ApplyState();
	}

	private void ApplyState()
	{
		// A null Editor gives a null items source, which leaves the layout empty.
		BindableLayout.SetItemsSource(fieldsHost, Editor?.Fields);
	}
}
