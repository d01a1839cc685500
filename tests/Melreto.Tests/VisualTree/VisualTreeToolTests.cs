/*
 * Starts the resolver's HostRuntime on loopback with free ports, launches the agent as a separate
 * dotnet process paired through a freshly issued config, and checks what the tools view model
 * builds from the agent's tree: flattening order, depth, absolute bounds, overlay ratio and
 * selection by id. InitializeAsync sets the ports before starting the runtime. DisposeAsync kills
 * the agent, stops the runtime and finally disposes the exports folder. The agent prints its
 * session id on standard output, and the test uses that id to select the connected app.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Melreto.Host;
using Melreto.Infrastructure.IOC;
using Melreto.Pairing;
using Melreto.Studio.Features.Tools;
using Melreto.Studio.Platforms.MacCatalyst.Services;
using Melreto.Studio.Services;
using Melreto.Studio.ViewModels;
using Melreto.Tests.Daemon;
using Melreto.Tests.Settings;

namespace Melreto.Tests.VisualTree;

/// <summary>
/// The tools view model over the resolver's HostRuntime on 127.0.0.1, with the stand-in agent
/// serving sample-tree.json.
/// </summary>
[Collection(GlobalStateCollection.Name)]
public sealed class VisualTreeToolTests : IAsyncLifetime
{
    /// <summary>
    /// Supplies the folder where the agent's sandbox and device identity files are written.
    /// </summary>
    private readonly StudioTestExports exports = new();
    private readonly HostRuntime runtime = Resolver.Resolve<HostRuntime>();
    /// <summary>
    /// Set only by StartAgentAsync, so DisposeAsync uses null-conditional calls for runs that never
    /// started an agent.
    /// </summary>
    private Process? agent;

    public async Task InitializeAsync()
    {
        // Binding to port 0 makes the OS pick a free UDP port, which becomes the discovery port.
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        (runtime.AgentListenAddress, runtime.DiscoveryPort, runtime.McpPort) =
            (IPAddress.Loopback, ((IPEndPoint)udp.Client.LocalEndPoint!).Port, McpStdioDaemonTests.FreePort());
        // Released explicitly before StartAsync so the runtime can bind that same port; the using
        // alone would hold it until the method ends.
        udp.Dispose();
        await runtime.StartAsync();
    }

    public async Task DisposeAsync()
    {
        agent?.Kill();
        agent?.Dispose();
        await runtime.StopAsync();
        exports.Dispose();
    }

    [Fact]
    public async Task The_tree_of_the_agent_is_flattened_with_overlays_and_a_node_is_selected_by_id()
    {
        var tools = new ToolsViewModel(runtime, Resolver.Resolve<IKnownAppsDataSource>(), new MacCatalystStudioPickerService(), new NoProviders());
        string sessionId = await StartAgentAsync();
        var selected = await tools.SelectConnectedAppBySessionIdAsync(sessionId);

        var refreshed = await tools.VisualTree.RefreshTreeAsync();
        bool found = tools.VisualTree.SelectNode("refresh");

        // Both messages go into the failure text, so whichever step failed explains itself.
        Assert.True(selected.IsSuccess && refreshed.IsSuccess, selected.Message + refreshed.Message);
        Assert.Equal(
            ["catalog-page", "catalog-stack", "search", "status", "refresh", "banner"],
            tools.VisualTree.Nodes.Select(node => node.NodeId));
        var refresh = tools.VisualTree.SelectedNode!;
        Assert.True(found && refresh.IsSelected);
        Assert.Equal(("Microsoft.Maui.Controls.Button · Refresh", 2), (refresh.DisplayName, refresh.Depth));
        Assert.Equal((16d, 112d), (refresh.AbsoluteBounds!.X, refresh.AbsoluteBounds.Y));
        // Exactly one overlay rectangle exists after selection; its TopRatio is the Y of 112
        // divided by 844, compared to six decimal places.
        Assert.Equal(112d / 844, Assert.Single(tools.VisualTree.OverlayRects).TopRatio, 6);
        // A failed selection returns false and keeps the earlier selection, as the next assertion
        // checks.
        Assert.False(tools.VisualTree.SelectNode("no-such-node"));
        Assert.Same(refresh, tools.VisualTree.SelectedNode);

        // The compact snapshot filed into the session rebuilds the same overlay on a 2x screenshot.
        Assert.True(runtime.TryGetSessionSnapshot(sessionId, out var session));
        var saved = Assert.Single(session!.VisualTreeSnapshots);
        // A 780 by 1688 screenshot is twice 844 tall, so Y scales along with the height and the
        // ratio stays 112/844.
        var replayed = VisualTreeToolViewModel.BuildSnapshotNodes(
            VisualTreeToolViewModel.CreatePayloadWithInferredScreenshotCoordinateSpace(saved.Payload, 780, 1688));
        Assert.Equal(112d / 844, replayed.Single(node => node.NodeId == "refresh").OverlayRect!.TopRatio, 6);
    }


    private async Task<string> StartAgentAsync()
    {
        Assert.True(PairingConfigDuration.TryParse("1H", out var duration, out _));
        // Issue returns the config whose DesktopPath is handed to the agent through --config.
        string config = Resolver.Resolve<IPairingConfigService>().Issue("Shop", "com.example.shop", duration).DesktopPath;
        var startInfo = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardInput = true };
        foreach (string argument in new[]
        {
            Path.Combine(AppContext.BaseDirectory, "melreto-agent.dll"), "--config", config, "--folder", Path.Combine(exports.Folder, "sandbox"),
            "--identity", Path.Combine(exports.Folder, "device.json"), "--host", "127.0.0.1", "--discovery-port", runtime.DiscoveryPort.ToString(),
            "--tree", Path.Combine(AppContext.BaseDirectory, "sample-tree.json")
        })
        {
            // ArgumentList passes each argument as is, so paths containing spaces need no quoting.
            startInfo.ArgumentList.Add(argument);
        }

        agent = Process.Start(startInfo)!;
        // Bounds the whole wait for the connected line; once the 30 seconds pass, ReadLineAsync is
        // cancelled and the test fails.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        // ReadLineAsync yields null at end of stream, which ends the loop.
        while (await agent.StandardOutput.ReadLineAsync(timeout.Token) is { } line)
        {
            if (line.StartsWith("connected session=", StringComparison.Ordinal))
            {
                // For "connected session=abc", splitting on spaces gives "session=abc", and
                // cutting off the eight characters of "session=" leaves "abc".
                return line.Split(' ')[1]["session=".Length..];
            }
        }

        throw new InvalidOperationException("The agent exited before it connected.");
    }

    /// <summary>
    /// The provider list is not under test here.
    /// </summary>
    private sealed class NoProviders : IToolProviderRepository
    {
        /// <summary>
        /// Returns an empty list whatever tool ids are available.
        /// </summary>
        public IReadOnlyList<ToolProviderItemViewModel> GetProviders(IReadOnlySet<string> availableToolIds) => [];
    }
}
