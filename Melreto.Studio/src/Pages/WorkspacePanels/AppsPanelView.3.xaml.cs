/*
 * Shows a clipboard toast message, then hides and clears it after a fixed delay unless a later
 * call has replaced it.
 */
using System.Threading;
using System.Threading.Tasks;
using Melreto.Studio.Pages;
using Melreto.Studio.Services;
using Melreto.Studio.ViewModels;
using Melreto.Studio.Pages.WorkspacePanels.Sections;

namespace Melreto.Studio.Pages.WorkspacePanels;

[Microsoft.Maui.Controls.Xaml.XamlFilePath("Pages/WorkspacePanels/AppsPanelView.xaml")]
internal sealed partial class AppsPanelView : PanelViewBase
{
    private async Task ShowPromptClipboardToastAsync(string message)
    {
        // Each call claims a newer version, so an older call's check after its delay fails and the
        // newer toast stays visible.
        var toastVersion = Interlocked.Increment(ref promptClipboardToastVersion);
        promptClipboardToastLabel.Text = message;
        promptClipboardToast.IsVisible = true;

        await Task.Delay(PromptClipboardToastDisplayInterval);

        if (toastVersion != Volatile.Read(ref promptClipboardToastVersion))
        {
            return;
        }

        // Only the most recent call gets here, so it hides its own message.
        promptClipboardToast.IsVisible = false;
        promptClipboardToastLabel.Text = string.Empty;
    }
}
