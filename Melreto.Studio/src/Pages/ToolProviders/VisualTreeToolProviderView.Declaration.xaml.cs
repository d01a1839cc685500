using Melreto.Studio.ViewModels;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;

namespace Melreto.Studio.Pages.ToolProviders;

internal sealed partial class VisualTreeToolProviderView : ContentView
{
}
