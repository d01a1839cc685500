/*
 * Adds one static three-second interval to the partial panel class.
 */
namespace Melreto.Studio.Pages.WorkspacePanels;

internal sealed partial class AppsPanelView : PanelViewBase
{
	/// <summary>
	/// Static readonly, so every instance shares this single value.
	/// </summary>
	private static readonly TimeSpan PromptClipboardToastDisplayInterval = TimeSpan.FromSeconds(3);
}
