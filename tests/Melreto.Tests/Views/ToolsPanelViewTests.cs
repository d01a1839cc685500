/*
 * Starts the Studio's resolved HostRuntime on loopback with fresh ports and issues a pairing
 * config for an app. An agent process launched with that config gives the Tools panel a real
 * connected app. The test checks the provider cards and switches to the visual tree provider. It
 * also checks that artifact queries raise property changes on the main thread and that the tool
 * definitions explorer builds nodes. The finally block kills the agent and stops the runtime even
 * when an assertion fails.
 */
using System.Diagnostics;
using System.Net;
using Melreto.Host;
using Melreto.Infrastructure.IOC;
using Melreto.Pairing;
using Melreto.Studio.Models;
using Melreto.Studio.Pages;
using Melreto.Studio.Pages.ToolProviders;
using Melreto.Studio.Pages.WorkspacePanels;
using Melreto.Studio.ViewModels;
using Melreto.Tests.Daemon;
using Microsoft.Maui.Controls;

namespace Melreto.Tests.Views;

/// <summary>
/// The Tools panel against the stand-in agent, paired with a config the Studio issued and linked
/// to the HostRuntime the Studio's resolver built, on 127.0.0.1.
/// </summary>
[Collection(GlobalStateCollection.Name)]
public sealed class ToolsPanelViewTests
{
    [Fact]
    public void Tools_panel_lists_the_agents_tool_groups_and_hosts_the_chosen_groups_view()
    {
        StudioViewsFixture.Run(async views =>
        {
            // The listen address and both ports are set before StartAsync so the runtime starts
            // with them.
            var runtime = Resolver.Resolve<HostRuntime>();
            (runtime.AgentListenAddress, runtime.DiscoveryPort, runtime.McpPort) = (IPAddress.Loopback, McpStdioDaemonTests.FreePort(), McpStdioDaemonTests.FreePort());
            await runtime.StartAsync();
            // The duration has to parse before a config can be issued.
            Assert.True(PairingConfigDuration.TryParse("1H", out var duration, out _));
            // DesktopPath is the issued config file handed to the agent.
            var config = Resolver.Resolve<global::IPairingConfigService>().Issue("Shop", "com.example.shop", duration).DesktopPath;
            using var agent = StartAgent(views.Folder, config, runtime.DiscoveryPort);
            try
            {
                var workspace = views.CreateWorkspace();
                // Appearing is called by hand because no page lifecycle raises it here.
                workspace.Tools.Initialize();
                var panel = new ToolsPanelView(workspace);
                panel.Appearing();

                // The only connected app is selected on its own; its catalog names five groups.
                await views.WaitForAsync(() => Cards<ToolProviderItemViewModel>(panel).Count() == 5);
                // Cards are Borders bound to provider items, and they appear once the app's
                // catalog loads. File System comes first and is shown by default.
                Assert.Equal(
                    ["File System", "Database", "Navigation State", "Artifacts", "Visual Tree"],
                    Cards<ToolProviderItemViewModel>(panel).Select(card => ((ToolProviderItemViewModel)card.BindingContext).Title));
                Assert.IsType<FileSystemToolProviderView>(Host(panel).Content);

                // The last card is Visual Tree, per the order asserted above.
                StudioViews.Tap(Cards<ToolProviderItemViewModel>(panel).Last());
                var visualTree = Assert.IsType<VisualTreeToolProviderView>(Host(panel).Content);
                var refresh = StudioViews.Descendants(visualTree).OfType<Label>().First(label => label.Text == "Refresh Tree");
                // The tap recognizer sits on the label's parent, so the parent is tapped.
                StudioViews.Tap((View)refresh.Parent);
                await views.WaitForAsync(() => workspace.Tools.VisualTree.Nodes.Count > 0);

                // The artifacts catalog updates bound state, so its continuation stays on the main thread.
                var changedOffMainThread = false;
                // The compound |= keeps the flag true once any change arrives off the main thread.
                workspace.Tools.Artifacts.PropertyChanged += (_, _) => changedOffMainThread |= !Microsoft.Maui.ApplicationModel.MainThread.IsMainThread;
                Assert.True((await workspace.Tools.Artifacts.QueryArtifactsAsync()).IsSuccess);
                Assert.False(changedOffMainThread);

                var explorer = new ToolDefinitionsExplorerPage(workspace.Tools);
                Assert.NotEmpty(StudioViews.Descendants(explorer).Where(element => element.BindingContext is ToolDefinitionTreeNodeViewModel));
            }
            finally
            {
                // Killed before the runtime stops; the using declaration only disposes the Process
                // object afterwards.
                agent.Kill();
                await runtime.StopAsync();
            }
        });
    }

    /// <summary>
    /// Cards are matched by the type of their binding context, so only cards of that item kind
    /// count.
    /// </summary>
    private static IEnumerable<View> Cards<T>(ToolsPanelView panel)
        => StudioViews.Descendants(panel).OfType<Border>().Where(border => border.BindingContext is T);

    private static ContentView Host(ToolsPanelView panel) => panel.FindByName<ContentView>("toolProviderHost");

    private static Process StartAgent(string folder, string config, int discoveryPort)
    {
        // Unlike the start test's agent, this one also gets --tree with sample-tree.json from the
        // test output folder.
        var startInfo = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        string[] arguments =
        [
            Path.Combine(AppContext.BaseDirectory, "melreto-agent.dll"), "--config", config, "--folder", Path.Combine(folder, "sandbox"),
            "--identity", Path.Combine(folder, "device.json"), "--host", "127.0.0.1", "--discovery-port", discoveryPort.ToString(),
            "--tree", Path.Combine(AppContext.BaseDirectory, "sample-tree.json"),
        ];
        arguments.ToList().ForEach(startInfo.ArgumentList.Add);
        return Process.Start(startInfo)!;
    }
}
