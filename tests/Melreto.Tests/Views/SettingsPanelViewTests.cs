/*
 * In a SettingsPanelView, enters a path that does not exist in the 'adb path' entry and clicks
 * Validate. It then checks that the panel shows the status text naming that path.
 */
using Melreto.Studio.Pages.WorkspacePanels;
using Microsoft.Maui.Controls;

namespace Melreto.Tests.Views;

[Collection(GlobalStateCollection.Name)]
public sealed class SettingsPanelViewTests
{
    [Fact]
    public void Validate_adb_shows_the_outcome_in_the_panel()
    {
        StudioViewsFixture.Run(async views =>
        {
            var workspace = views.CreateWorkspace();
            var panel = new SettingsPanelView(workspace);
            var missing = Path.Combine(views.Folder, "no-adb");
            StudioViews.Descendants(panel).OfType<Entry>().First(entry => entry.Placeholder == "adb path").Text = missing;

            StudioViews.Button(panel, "Validate").SendClicked();

            // Validation finishes asynchronously, so the test polls until the status names the
            // path.
            await views.WaitForAsync(() => workspace.Settings.AdbStatusText.Contains(missing));
            Assert.Contains(StudioViews.Descendants(panel).OfType<Label>(), label => label.Text == workspace.Settings.AdbStatusText);
        });
    }
}
