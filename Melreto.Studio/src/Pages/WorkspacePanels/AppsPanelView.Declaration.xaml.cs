using Melreto.Studio.Services;
using Melreto.Studio.ViewModels;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace Melreto.Studio.Pages.WorkspacePanels;

internal sealed partial class AppsPanelView : PanelViewBase
{
}
