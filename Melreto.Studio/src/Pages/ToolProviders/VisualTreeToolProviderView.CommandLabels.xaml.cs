/*
 * Creates the two labels for a visual tree command option, with Text bound to the option's
 * CommandName or its Detail.
 */
using Microsoft.Maui.Controls;
using Melreto.Studio.ViewModels;

namespace Melreto.Studio.Pages.ToolProviders
{
	internal sealed partial class VisualTreeToolProviderView
		: global::Microsoft.Maui.Controls.ContentView
	{
		private static Label CreateCommandNameLabel()
		{
			var label = new Label();
			// The typed lambda binding is resolved against the label's BindingContext, which must
			// be a VisualTreeCommandOptionViewModel for the text to appear.
			label.SetBinding(Label.TextProperty, static (VisualTreeCommandOptionViewModel option) => option.CommandName);
			return label;
		}

		private static Label CreateDetailLabel()
		{
			var label = new Label();
			label.SetBinding(Label.TextProperty, static (VisualTreeCommandOptionViewModel option) => option.Detail);
			return label;
		}
	}
}
