/*
 * UI tests drive the workspace page through a shared views fixture: each opens the page, opens a
 * sidebar panel by its label, presses buttons found by their text, then polls until a condition on
 * the page or panel holds. Belonging to the global-state collection keeps them from running in
 * parallel with other tests in that collection.
 */
using Melreto.Infrastructure.IOC;
using Melreto.Studio.Pages;
using Melreto.Studio.Pages.WorkspacePanels;
using Melreto.Studio.Services;
using Melreto.Studio.ViewModels;
using Microsoft.Maui.Controls;

namespace Melreto.Tests.Views;

[Collection(GlobalStateCollection.Name)]
public sealed class WorkspacePageTests
{
    [Fact]
    public void Sidebar_opens_settings_and_its_mcp_logs_button_opens_the_audit_log()
    {
        StudioViewsFixture.Run(async views =>
        {
            var page = views.OpenWorkspacePage();

            var settings = await views.OpenPanelAsync<SettingsPanelView>(page, "Settings");
            StudioViews.Button(settings, "View MCP Logs").SendClicked();

            // The modal is not on the stack right after the click, so the test waits for the audit
            // log page to be the topmost modal.
            await views.WaitForAsync(() => page.Navigation.ModalStack.LastOrDefault() is McpAuditLogPage);
        });
    }

    [Fact]
    public void Apps_panel_issues_a_pairing_config_for_a_new_app_and_lists_it()
    {
        StudioViewsFixture.Run(async views =>
        {
            var page = views.OpenWorkspacePage();
            ((WorkspaceViewModel)page.BindingContext).Apps.Initialize();
            var apps = await views.OpenPanelAsync<AppsPanelView>(page, "Apps");

            StudioViews.Button(apps, "New App").SendClicked();
            // The entries are captured once, so the check after the catalog rebuild reads the same
            // Entry instances and shows whether the typed draft survived.
            var entries = StudioViews.Descendants(apps).OfType<Entry>().ToList();
            entries.Single(entry => entry.Placeholder == "Name").Text = "Shop";
            // Another app becoming known rebuilds the catalog; the draft, still without an id, stays.
            Resolver.Resolve<IKnownAppsDataSource>().EnsureKnown("com.example.other", "Other");
            Assert.Equal("Shop", entries.Single(entry => entry.Placeholder == "Name").Text);
            entries.Single(entry => entry.Placeholder == "App ID").Text = "com.example.shop";
            StudioViews.Button(apps, "Issue Pairing Config").SendClicked();

            // Issuing finishes later, so success is any descendant bound to a config item whose
            // AppId matches the one typed.
            await views.WaitForAsync(() => StudioViews.Descendants(apps).Any(element => element.BindingContext is ConfigItemViewModel { AppId: "com.example.shop" }));
        });
    }
}
