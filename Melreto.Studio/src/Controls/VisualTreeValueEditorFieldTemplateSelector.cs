using Melreto.Studio.ViewModels;
using Microsoft.Maui.Controls;

namespace Melreto.Studio.Controls;

/// <summary>
/// Selects an editor control from the field kind published by the view model. XAML supplies the
/// templates; the selector only makes the presentation branch explicit.
/// </summary>
internal sealed class VisualTreeValueEditorFieldTemplateSelector : DataTemplateSelector
{
	public DataTemplate? TextTemplate { get; set; }

	public DataTemplate? NumberTemplate { get; set; }

	public DataTemplate? BooleanTemplate { get; set; }

	public DataTemplate? ColorTemplate { get; set; }

	public DataTemplate? OptionsTemplate { get; set; }

	protected override DataTemplate? OnSelectTemplate(object item, BindableObject container)
	{
		// Each specialized kind falls back to TextTemplate when its template is unset, and any
		// non-field item gets TextTemplate too.
		return item is VisualTreeValueEditorFieldViewModel field
			? field.Kind switch
			{
				VisualTreeValueEditorFieldKind.Number => NumberTemplate ?? TextTemplate,
				VisualTreeValueEditorFieldKind.Boolean => BooleanTemplate ?? TextTemplate,
				VisualTreeValueEditorFieldKind.Color => ColorTemplate ?? TextTemplate,
				VisualTreeValueEditorFieldKind.Options => OptionsTemplate ?? TextTemplate,
				_ => TextTemplate,
			}
			: TextTemplate;
	}
}
