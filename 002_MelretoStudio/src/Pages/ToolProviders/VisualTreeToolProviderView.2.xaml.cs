using Melreto.Studio.ViewModels;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;

namespace Melreto.Studio.Pages.ToolProviders;

[XamlFilePath("Pages/ToolProviders/VisualTreeToolProviderView.xaml")]
internal sealed partial class VisualTreeToolProviderView : ContentView
{
}
