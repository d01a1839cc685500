/*
 * Renders a single-page studio shell from a workspace view model: a sidebar of section buttons
 * with counts and server status, a top bar, and one panel chosen by the workspace's selected
 * feature. The component keeps no copy of the data, and every render reads the view models
 * directly, so it must re-render whenever they change. OnParametersSet attaches one shared handler
 * to the property and collection notifications of the workspace and its sub-models, and that
 * handler queues StateHasChanged through InvokeAsync. Clicks and checkbox changes write back into
 * the view models or pass navigation to a routing service. Dispose detaches every subscription the
 * component recorded.
 */
using System.Collections.Specialized;
using System.ComponentModel;
using Melreto.Studio.Models;
using Melreto.Studio.ViewModels;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Melreto.Studio.Blazor;

/// <summary>
/// Root Blazor prototype surface for the Melreto Studio shell.
/// </summary>
public class StudioPrototypeApp : ComponentBase, IDisposable
{
    /// <summary>
    /// The model cast from the Model parameter. It is null when no parameter was given or the value
    /// is not a WorkspaceViewModel, and then BuildRenderTree shows only the fallback message.
    /// OnParametersSet compares it by reference with Model to decide whether the subscriptions must
    /// be rebuilt.
    /// </summary>
    private WorkspaceViewModel? workspace;
    /// <summary>
    /// Set by Dispose before the subscriptions are removed. A notification that is already being
    /// delivered is then ignored instead of scheduling a render on a component that has been torn
    /// down.
    /// </summary>
    private bool disposed;

    /// <summary>
    /// Typed as object, so any value can be passed. Only a WorkspaceViewModel instance produces the
    /// shell, and anything else, including null, renders the fallback section.
    /// </summary>
    [Parameter]
    public object? Model { get; set; }

    /// <summary>
    /// Rebuilds the change subscriptions only when a different Model instance arrives. Passing the
    /// same object again returns at once and keeps the existing handlers. Without that check each
    /// parameter pass would stack another set of subscriptions, and every change would then trigger
    /// several renders.
    /// </summary>
    protected override void OnParametersSet()
    {
        // This is also true when both are null, so a component that never received a model does
        // nothing on each parameter pass. A non-workspace Model is not equal to the null field. It
        // passes through, unsubscribes nothing, and leaves the field null again.
        if (ReferenceEquals(workspace, Model))
        {
            return;
        }

        // Detaches from the previous model first. Otherwise the old view models would keep calling
        // HandleStateChanged and keep this component reachable through their event lists.
        this.Unsubscribe();
        this.workspace = Model as WorkspaceViewModel;
        // With no workspace there is nothing to observe, and the next render draws the fallback
        // message.
        if (this.workspace is null)
        {
            return;
        }

        // Property changes on the workspace and on each sub-model, such as SelectedFeature or the
        // status texts, all go to one handler. The subscriptions bind to the sub-model instances
        // present at this moment, and only a new Model instance makes this method take them again.
        this.Observe(this.workspace);
        this.Observe(this.workspace.Apps);
        this.Observe(this.workspace.Dashboard);
        this.Observe(this.workspace.Tools);
        this.Observe(this.workspace.Mcp);
        this.Observe(this.workspace.Settings);
        this.Observe(this.workspace.LeadCapture);
        this.Observe(this.workspace.Feedback);

        // Collections are observed separately because adding or removing items raises
        // CollectionChanged, not PropertyChanged. Each collection listed here backs a count, a
        // list or a tree drawn in one of the panels or in the sidebar meta text.
        this.ObserveCollection(this.workspace.Apps.Apps);
        this.ObserveCollection(this.workspace.Apps.Configs);
        this.ObserveCollection(this.workspace.Apps.SelectedAppConfigs);
        this.ObserveCollection(this.workspace.Apps.HostAddresses);
        this.ObserveCollection(this.workspace.Apps.SharedTeams);
        this.ObserveCollection(this.workspace.Dashboard.FilteredSessions);
        this.ObserveCollection(this.workspace.Dashboard.GroupedSessions);
        this.ObserveCollection(this.workspace.Dashboard.SharedTeams);
        this.ObserveCollection(this.workspace.Dashboard.SharedSessions);
        this.ObserveCollection(this.workspace.Tools.ConnectedApps);
        this.ObserveCollection(this.workspace.Tools.ToolProviders);
        this.ObserveCollection(this.workspace.Tools.ToolDefinitionTreeNodes);
        this.ObserveCollection(this.workspace.Mcp.ConnectedApps);
        this.ObserveCollection(this.workspace.Mcp.AvailableTools);
        this.ObserveCollection(this.workspace.Mcp.AuditLogEntries);
    }

    /// <summary>
    /// Builds the whole shell in one pass. Each frame gets a fixed sequence number, which the
    /// renderer uses to match frames between renders. The numbers therefore belong to a position in
    /// the source, not to data, and loops reuse the same numbers for every item they emit.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // Without a workspace model the whole shell is replaced by static markup, and no member of
        // the workspace is read.
        if (this.workspace is null)
        {
            // Static markup is added as one frame. It carries no data and needs no null-forgiving
            // access.
            __builder.AddMarkupContent(0,
                "<main class=\"prototype-fallback\"><section><p class=\"eyebrow\">Melreto Studio</p>\n" +
                "            <h1>Workspace unavailable</h1>\n" +
                "            <p>The Blazor shell did not receive a workspace model.</p></section></main>");
            return;
        }

        // Outer layout: a sidebar with the navigation and server status, followed by the main area
        // holding the top bar and the active panel.
        __builder.OpenElement(1, "div");
        __builder.AddAttribute(2, "class", "studio-shell");
        __builder.OpenElement(3, "aside");
        __builder.AddAttribute(4, "class", "sidebar");
        __builder.AddAttribute(5, "aria-label", "Workspace sections");
        // The brand block is fixed text, so it is emitted as one markup frame instead of separate
        // elements.
        __builder.AddMarkupContent(6,
            "<div class=\"brand-block\"><div class=\"brand-mark\">A</div>\n" +
            "                <div><div class=\"brand-title\">Melreto Studio</div>\n" +
            "                    <div class=\"brand-subtitle\">Blazor Hybrid v1</div></div></div>\n\n            ");

        __builder.OpenElement(7, "nav");
        __builder.AddAttribute(8, "class", "nav-list");
        // One button is drawn for each entry of NavItems, in declaration order. No keys are set,
        // so the renderer matches the buttons by position from one render to the next, and the
        // fixed static list keeps those positions stable.
        foreach (PrototypeNavItem item in NavItems)
        {
            __builder.OpenElement(9, "button");
            __builder.AddAttribute(10, "type", "button");
            // The selected class follows workspace.SelectedFeature. The highlight therefore moves
            // when the workspace reports a new feature, not at the moment of the click.
            __builder.AddAttribute(11, "class", GetNavClass(item.Feature));
            // The lambda captures this iteration's loop variable, so each button navigates to its
            // own feature. Because this component is the callback's receiver, it re-renders after
            // the returned task completes.
            __builder.AddAttribute(12, "onclick", EventCallback.Factory.Create(this, () => NavigateAsync(item.Feature)));
            __builder.OpenElement(13, "span");
            __builder.AddAttribute(14, "class", "nav-label");
            __builder.AddContent(15, item.Label);
            __builder.CloseElement();
            __builder.AddMarkupContent(16, "\n                        ");
            __builder.OpenElement(17, "span");
            __builder.AddAttribute(18, "class", "nav-meta");
            // The right-hand text for each section, such as a count or a status, comes from
            // GetNavMeta.
            __builder.AddContent(19, GetNavMeta(item.Feature));
            __builder.CloseElement();
            __builder.CloseElement();
        }
        __builder.CloseElement(); // /nav
        __builder.AddMarkupContent(20, "\n\n            ");

        // Connection block: a dot whose class marks a live session, then the settings server
        // status and the MCP endpoint beneath it.
        __builder.OpenElement(21, "section");
        __builder.AddAttribute(22, "class", "sidebar-status");

        __builder.OpenElement(23, "span");
        // Only a class is set. The span stays empty, and its look comes from the status-dot and
        // is-live classes.
        __builder.AddAttribute(24, "class", GetConnectionClass());
        __builder.CloseElement();
        __builder.AddMarkupContent(25, "\n                ");
        __builder.OpenElement(26, "div");
        __builder.OpenElement(27, "strong");
        // The server status also heads the Runtime card on the settings panel. Both read the same
        // property, so they always agree.
        __builder.AddContent(28, this.workspace.Settings.ServerStatus);
        __builder.CloseElement();
        __builder.AddMarkupContent(29, "\n                    ");
        __builder.OpenElement(30, "span");
        __builder.AddContent(31, this.workspace.Mcp.ServerEndpoint);
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(32, "\n\n        ");

        // The main area holds the top bar and exactly one feature panel.
        __builder.OpenElement(33, "main");
        __builder.AddAttribute(34, "class", "workspace");

        __builder.OpenElement(35, "header");
        __builder.AddAttribute(36, "class", "topbar");
        __builder.OpenElement(37, "div");
        __builder.OpenElement(38, "p");
        __builder.AddAttribute(39, "class", "eyebrow");
        // The enum value is written as text, so the eyebrow shows the member name while the
        // heading shows the friendlier title from GetPageTitle.
        __builder.AddContent(40, this.workspace.SelectedFeature);
        __builder.CloseElement();
        __builder.AddMarkupContent(41, "\n                    ");
        __builder.OpenElement(42, "h1");
        __builder.AddContent(43, GetPageTitle());
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(44, "\n                ");
        // The top bar pills repeat the profile status and the studio version, which the sidebar
        // also shows as meta text for Profile and Settings.
        __builder.OpenElement(45, "div");
        __builder.AddAttribute(46, "class", "topbar-actions");
        __builder.OpenElement(47, "span");
        __builder.AddAttribute(48, "class", "status-pill");
        __builder.AddContent(49, this.workspace.LeadCapture.ProfileStatusDisplay);
        __builder.CloseElement();
        __builder.AddMarkupContent(50, "\n                    ");
        __builder.OpenElement(51, "span");
        __builder.AddAttribute(52, "class", "status-pill");
        __builder.AddContent(53, this.workspace.Settings.StudioVersionDisplay);
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();

        // Exactly one panel is drawn. Dashboard has no case of its own: it and any other enum
        // value fall to the default branch. This matches GetPageTitle and NavigateAsync, which
        // both map unlisted values to the dashboard.
        switch (this.workspace.SelectedFeature)
        {
            case FeatureTab.Apps:
                // Each panel is a RenderFragment. The renderer invokes it inline while adding this
                // content, so it reads the workspace during this same render.
                __builder.AddContent(54, RenderAppsPanel());
                break;
            case FeatureTab.Tools:
                __builder.AddContent(55, RenderToolsPanel());
                break;
            case FeatureTab.Profile:
                __builder.AddContent(56, RenderProfilePanel());
                break;
            case FeatureTab.Settings:
                __builder.AddContent(57, RenderSettingsPanel());
                break;
            default:
                __builder.AddContent(58, RenderDashboardPanel());
                break;
        }

        // Closes main and then the shell div. These closes pair with the opens made before the
        // sidebar, so an added element must keep the open and close calls balanced.
        __builder.CloseElement(); // /main
        __builder.CloseElement(); // /div.studio-shell
    }

    /// <summary>
    /// Dashboard panel: four metric cards, then the session list beside the detail of the selected
    /// session. The fragment uses the null-forgiving operator because it is only added to the tree
    /// after BuildRenderTree has checked that workspace is not null.
    /// </summary>
    private RenderFragment RenderDashboardPanel()
    {
        return __builder =>
        {
            __builder.OpenElement(59, "section");
            __builder.AddAttribute(60, "class", "panel-grid");

            __builder.OpenElement(61, "div");
            __builder.AddAttribute(62, "class", "metric-grid");

            __builder.OpenElement(63, "article");
            __builder.AddAttribute(64, "class", "metric-card");
            __builder.AddMarkupContent(65, "<span>Local sessions</span>\n                ");
            __builder.OpenElement(66, "strong");
            // This counts the whole filtered collection, not the rows drawn below. With 30
            // filtered sessions the card reads 30 while the list shows 24.
            __builder.AddContent(67, this.workspace!.Dashboard.FilteredSessions.Count);
            __builder.CloseElement();
            __builder.AddMarkupContent(68, "\n                ");
            __builder.OpenElement(69, "small");
            __builder.AddContent(70, this.workspace.Dashboard.FilterSummary);
            __builder.CloseElement();
            __builder.CloseElement();

            __builder.AddMarkupContent(71, "\n            ");
            __builder.OpenElement(72, "article");
            __builder.AddAttribute(73, "class", "metric-card");
            __builder.AddMarkupContent(74, "<span>Live apps</span>\n                ");
            __builder.OpenElement(75, "strong");
            // LINQ over the filtered sessions counts those flagged live. It enumerates the full
            // collection on every render and does not depend on the 24-row cap.
            __builder.AddContent(76, this.workspace!.Dashboard.FilteredSessions.Count(session => session.IsLive));
            __builder.CloseElement();
            __builder.AddMarkupContent(77, "\n                ");
            __builder.OpenElement(78, "small");
            // The text is chosen from HasConnectedSession, the same flag that turns the sidebar
            // status dot live.
            __builder.AddContent(79, this.workspace.HasConnectedSession ? "Connected session active" : "No active live session");
            __builder.CloseElement();
            __builder.CloseElement();

            __builder.AddMarkupContent(80, "\n            ");
            __builder.OpenElement(81, "article");
            __builder.AddAttribute(82, "class", "metric-card");
            __builder.AddMarkupContent(83, "<span>Registered apps</span>\n                ");
            __builder.OpenElement(84, "strong");
            // Registered apps are counted from the apps model, so this number matches the Apps
            // card and the Apps sidebar meta.
            __builder.AddContent(85, this.workspace!.Apps.Apps.Count);
            __builder.CloseElement();
            __builder.AddMarkupContent(86, "\n                ");
            __builder.OpenElement(87, "small");
            __builder.AddContent(88, this.workspace.Apps.TeamAppSyncStatusText);
            __builder.CloseElement();
            __builder.CloseElement();

            __builder.AddMarkupContent(89, "\n            ");
            __builder.OpenElement(90, "article");
            __builder.AddAttribute(91, "class", "metric-card");
            __builder.AddMarkupContent(92, "<span>MCP clients</span>\n                ");
            __builder.OpenElement(93, "strong");
            __builder.AddContent(94, this.workspace!.Mcp.ConnectedClientCount);
            __builder.CloseElement();
            __builder.AddMarkupContent(95, "\n                ");
            __builder.OpenElement(96, "small");
            __builder.AddContent(97, this.workspace.Mcp.LastRequestDisplay);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();

            __builder.AddMarkupContent(98, "\n\n        ");
            __builder.OpenElement(99, "section");
            __builder.AddAttribute(100, "class", "split");

            __builder.OpenElement(101, "article");
            __builder.AddAttribute(102, "class", "surface");
            __builder.OpenElement(103, "div");
            __builder.AddAttribute(104, "class", "section-heading");
            __builder.OpenElement(105, "div");
            __builder.OpenElement(106, "h2");
            // Both the list title and its status line come from the dashboard model, so their
            // wording follows the model's current filter state.
            __builder.AddContent(107, this.workspace!.Dashboard.SessionSidebarTitle);
            __builder.CloseElement();
            __builder.AddMarkupContent(108, "\n                        ");
            __builder.OpenElement(109, "p");
            __builder.AddContent(110, this.workspace.Dashboard.SessionSidebarStatusText);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(111, "\n                    ");
            __builder.OpenElement(112, "button");
            __builder.AddAttribute(113, "type", "button");
            __builder.AddAttribute(114, "class", "quiet-button");
            // The method group is bound directly to the dashboard model. Because this component is
            // the callback's receiver, a render follows the click even if the model raises no
            // notification.
            __builder.AddAttribute(115, "onclick", EventCallback.Factory.Create(this, this.workspace!.Dashboard.ClearFilters));
            // When the attribute value is false, the renderer omits disabled entirely. The button
            // is therefore enabled exactly while filters are active.
            __builder.AddAttribute(116, "disabled", !this.workspace!.Dashboard.HasActiveFilters);
            __builder.AddContent(117, "Clear filters");
            __builder.CloseElement();
            __builder.CloseElement();

            __builder.AddMarkupContent(118, "\n\n                ");
            __builder.OpenElement(119, "div");
            __builder.AddAttribute(120, "class", "scroll-list");
            // An empty filtered list shows the model's empty-state message instead of rows.
            if (this.workspace!.Dashboard.FilteredSessions.Count == 0)
            {
                __builder.OpenElement(121, "p");
                __builder.AddAttribute(122, "class", "empty-state");
                __builder.AddContent(123, this.workspace.Dashboard.EmptyStateMessage);
                __builder.CloseElement();
            }
            else
            {
                // Only the first 24 sessions are drawn, in the collection's order, which bounds
                // the number of rows. The metric card above still reports the full count.
                foreach (SessionViewModel session in this.workspace.Dashboard.FilteredSessions.Take(24))
                {
                    __builder.OpenElement(124, "button");
                    __builder.AddAttribute(125, "type", "button");
                    // The selected state comes from each session's own IsSelected flag, not from a
                    // comparison with SelectedSession.
                    __builder.AddAttribute(126, "class", GetSessionRowClass(session));
                    // The lambda captures this iteration's session. SelectSession passes it to the
                    // dashboard model and then asks for a render.
                    __builder.AddAttribute(127, "onclick", EventCallback.Factory.Create(this, () => SelectSession(session)));
                    __builder.OpenElement(128, "span");
                    __builder.OpenElement(129, "strong");
                    __builder.AddContent(130, session.DisplayTitle);
                    __builder.CloseElement();
                    __builder.AddMarkupContent(131, "\n                                    ");
                    __builder.OpenElement(132, "small");
                    __builder.AddContent(133, session.SessionListTimestampText);
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.AddMarkupContent(134, "\n                                ");
                    __builder.OpenElement(135, "span");
                    __builder.AddAttribute(136, "class", "row-side");
                    __builder.OpenElement(137, "em");
                    // Status is written as text with AddContent. A non-string value is turned into
                    // its string form.
                    __builder.AddContent(138, session.Status);
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
            }
            __builder.CloseElement();
            __builder.CloseElement();

            __builder.AddMarkupContent(139, "\n\n            ");
            __builder.OpenElement(140, "article");
            __builder.AddAttribute(141, "class", "surface");
            __builder.OpenElement(142, "div");
            __builder.AddAttribute(143, "class", "section-heading");
            __builder.OpenElement(144, "div");
            __builder.AddMarkupContent(145, "<h2>Session detail</h2>\n                        ");
            __builder.OpenElement(146, "p");
            // The heading falls back to placeholder text when nothing is selected. The detail
            // block below makes the same null check.
            __builder.AddContent(147, this.workspace!.Dashboard.SelectedSession?.SessionId ?? "No session selected");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            // The selection is read once into a local, so the null test and every detail row use
            // one instance.
            var sessionDetail = this.workspace.Dashboard.SelectedSession;
            if (sessionDetail is not null)
            {
                __builder.OpenElement(148, "div");
                __builder.AddAttribute(149, "class", "detail-stack");

                __builder.OpenElement(150, "h3");
                __builder.AddContent(151, sessionDetail.DisplayTitle);
                __builder.CloseElement();
                __builder.AddMarkupContent(152, "\n                        ");
                __builder.OpenElement(153, "div");
                __builder.AddAttribute(154, "class", "detail-grid");
                __builder.AddMarkupContent(155, "<span>App</span>");
                __builder.OpenElement(156, "strong");
                __builder.AddContent(157, sessionDetail.AppIdentityDisplay);
                __builder.CloseElement();
                __builder.AddMarkupContent(158, "\n                            ");
                __builder.AddMarkupContent(159, "<span>Status</span>");
                __builder.OpenElement(160, "strong");
                __builder.AddContent(161, sessionDetail.Status);
                __builder.CloseElement();
                __builder.AddMarkupContent(162, "\n                            ");
                __builder.AddMarkupContent(163, "<span>Remote</span>");
                __builder.OpenElement(164, "strong");
                __builder.AddContent(165, sessionDetail.RemoteAddress);
                __builder.CloseElement();
                __builder.AddMarkupContent(166, "\n                            ");
                __builder.AddMarkupContent(167, "<span>Timeline</span>");
                __builder.OpenElement(168, "strong");
                // The Timeline row joins the created time and the duration with a middle dot
                // inside a single strong element.
                __builder.AddContent(169, sessionDetail.CreatedDisplay);
                __builder.AddContent(170, " · ");
                __builder.AddContent(171, sessionDetail.DurationDisplay);
                __builder.CloseElement();
                __builder.AddMarkupContent(172, "\n                            ");
                __builder.AddMarkupContent(173, "<span>Logs</span>");
                __builder.OpenElement(174, "strong");
                // Counts of the log entries and the analyses held by the selected session.
                __builder.AddContent(175, sessionDetail.LogSource.Count);
                __builder.CloseElement();
                __builder.AddMarkupContent(176, "\n                            ");
                __builder.AddMarkupContent(177, "<span>Analyses</span>");
                __builder.OpenElement(178, "strong");
                __builder.AddContent(179, sessionDetail.Analyses.Count);
                __builder.CloseElement();
                __builder.AddMarkupContent(180, "\n                            ");
                __builder.AddMarkupContent(181, "<span>Cache</span>");
                __builder.OpenElement(182, "strong");
                __builder.AddContent(183, sessionDetail.CacheSizeDisplay);
                __builder.CloseElement();
                __builder.CloseElement();

                __builder.CloseElement();
            }
            else
            {
                // The empty-state markup replaces the whole detail stack when no session is
                // selected.
                __builder.AddMarkupContent(184, "<p class=\"empty-state\">Select a recorded session.</p>");
            }

            __builder.CloseElement();
            __builder.CloseElement();

            __builder.CloseElement();
        };
    }

    /// <summary>
    /// Apps panel: metric cards for apps, configs, host addresses and shared teams, then the app
    /// list beside the selected app's profile and its connection configs. Like the other fragments,
    /// it relies on BuildRenderTree's null check for the workspace.
    /// </summary>
    private RenderFragment RenderAppsPanel()
    {
        return __builder =>
        {
            __builder.OpenElement(185, "section");
            __builder.AddAttribute(186, "class", "panel-grid");

            __builder.OpenElement(187, "div");
            __builder.AddAttribute(188, "class", "metric-grid");
            __builder.OpenElement(189, "article");
            __builder.AddAttribute(190, "class", "metric-card");
            __builder.AddMarkupContent(191, "<span>Apps</span>\n                ");
            __builder.OpenElement(192, "strong");
            // Total registered apps. The list below draws all of them, so this count always
            // matches the number of rows.
            __builder.AddContent(193, this.workspace!.Apps.Apps.Count);
            __builder.CloseElement();
            __builder.AddMarkupContent(194, "\n                ");
            __builder.OpenElement(195, "small");
            __builder.AddContent(196, this.workspace.Apps.AppSelectionPlaceholderTitle);
            __builder.CloseElement();
            __builder.CloseElement();

            __builder.AddMarkupContent(197, "\n            ");
            __builder.OpenElement(198, "article");
            __builder.AddAttribute(199, "class", "metric-card");
            __builder.AddMarkupContent(200, "<span>Configs</span>\n                ");
            __builder.OpenElement(201, "strong");
            // This counts every config in the apps model, not only those of the selected app shown
            // further down.
            __builder.AddContent(202, this.workspace!.Apps.Configs.Count);
            __builder.CloseElement();
            __builder.AddMarkupContent(203, "\n                ");
            __builder.OpenElement(204, "small");
            __builder.AddContent(205, this.workspace.Apps.PairingQrPlaceholderTitle);
            __builder.CloseElement();
            __builder.CloseElement();

            __builder.AddMarkupContent(206, "\n            ");
            __builder.OpenElement(207, "article");
            __builder.AddAttribute(208, "class", "metric-card");
            __builder.AddMarkupContent(209, "<span>Host addresses</span>\n                ");
            __builder.OpenElement(210, "strong");
            __builder.AddContent(211, this.workspace!.Apps.HostAddresses.Count);
            __builder.CloseElement();
            __builder.AddMarkupContent(212, "\n                ");
            __builder.OpenElement(213, "small");
            // The Wi-Fi name is shown only when the model reports one. Otherwise the card shows a
            // generic label.
            __builder.AddContent(214, this.workspace.Apps.HasWifiName ? this.workspace.Apps.WifiName : "Local network");
            __builder.CloseElement();
            __builder.CloseElement();

            __builder.AddMarkupContent(215, "\n            ");
            __builder.OpenElement(216, "article");
            __builder.AddAttribute(217, "class", "metric-card");
            __builder.AddMarkupContent(218, "<span>Team sync</span>\n                ");
            __builder.OpenElement(219, "strong");
            __builder.AddContent(220, this.workspace!.Apps.SharedTeams.Count);
            __builder.CloseElement();
            __builder.AddMarkupContent(221, "\n                ");
            __builder.OpenElement(222, "small");
            __builder.AddContent(223, this.workspace.Apps.TeamAppSyncStatusText);
            __builder.CloseElement();
            __builder.CloseElement();

            __builder.CloseElement();

            __builder.AddMarkupContent(224, "\n\n        ");
            __builder.OpenElement(225, "section");
            __builder.AddAttribute(226, "class", "split");

            __builder.OpenElement(227, "article");
            __builder.AddAttribute(228, "class", "surface");
            __builder.OpenElement(229, "div");
            __builder.AddAttribute(230, "class", "section-heading");
            __builder.OpenElement(231, "div");
            __builder.AddMarkupContent(232, "<h2>Registered apps</h2>\n                        ");
            __builder.OpenElement(233, "p");
            // The count is worded through FormatCount: 1 gives "1 app", while 0 and 3 give "0
            // apps" and "3 apps".
            __builder.AddContent(234, FormatCount(this.workspace!.Apps.Apps.Count, "app", "apps"));
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(235, "\n                    ");
            __builder.OpenElement(236, "button");
            __builder.AddAttribute(614, "type", "button");
            __builder.AddAttribute(615, "class", "quiet-button");
            // RefreshConfigs is bound as a method group on the apps model. Changes show through
            // the observed collections and through the receiver's render after the click.
            __builder.AddAttribute(616, "onclick", EventCallback.Factory.Create(this, this.workspace!.Apps.RefreshConfigs));
            __builder.AddContent(617, "Refresh");
            __builder.CloseElement();
            __builder.CloseElement();

            __builder.AddMarkupContent(237, "\n                ");
            __builder.OpenElement(238, "div");
            __builder.AddAttribute(239, "class", "scroll-list");
            // An empty app list shows the model's placeholder message instead of rows.
            if (this.workspace!.Apps.Apps.Count == 0)
            {
                __builder.OpenElement(240, "p");
                __builder.AddAttribute(241, "class", "empty-state");
                __builder.AddContent(242, this.workspace.Apps.AppSelectionPlaceholderMessage);
                __builder.CloseElement();
            }
            else
            {
                // Every app is listed with no cap, unlike the dashboard sessions and the config
                // rows.
                foreach (AppViewModel app in this.workspace.Apps.Apps)
                {
                    __builder.OpenElement(243, "button");
                    __builder.AddAttribute(244, "type", "button");
                    __builder.AddAttribute(245, "class", GetAppRowClass(app));
                    // The lambda captures this iteration's app. SelectApp selects by AppId, not by
                    // instance, and then requests a render.
                    __builder.AddAttribute(246, "onclick", EventCallback.Factory.Create(this, () => SelectApp(app)));
                    __builder.OpenElement(247, "span");
                    __builder.OpenElement(248, "strong");
                    __builder.AddContent(249, app.Name);
                    __builder.CloseElement();
                    __builder.AddMarkupContent(250, "\n                                    ");
                    __builder.OpenElement(251, "small");
                    __builder.AddContent(252, app.AppId);
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.AddMarkupContent(253, "\n                                ");
                    __builder.OpenElement(254, "span");
                    __builder.AddAttribute(255, "class", "row-side");
                    __builder.OpenElement(256, "em");
                    // The row side shows the app's session summary and last-seen text as prepared
                    // by the app model.
                    __builder.AddContent(257, app.SessionSummary);
                    __builder.CloseElement();
                    __builder.AddMarkupContent(258, "\n                                    ");
                    __builder.OpenElement(259, "small");
                    __builder.AddContent(260, app.LastSeenDisplay);
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
            }
            __builder.CloseElement();
            __builder.CloseElement();

            __builder.AddMarkupContent(261, "\n\n            ");
            __builder.OpenElement(262, "article");
            __builder.AddAttribute(263, "class", "surface");
            __builder.OpenElement(264, "div");
            __builder.AddAttribute(265, "class", "section-heading");
            __builder.OpenElement(266, "div");
            __builder.AddMarkupContent(267, "<h2>App profile</h2>\n                        ");
            __builder.OpenElement(268, "p");
            // The heading shows the AppId of the selection, or placeholder text when none is
            // selected.
            __builder.AddContent(269, this.workspace!.Apps.SelectedApp?.AppId ?? "No app selected");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            // The selection is read once, so the null check and every row of the profile use the
            // same app.
            var selectedApp = this.workspace.Apps.SelectedApp;
            if (selectedApp is not null)
            {
                __builder.OpenElement(270, "div");
                __builder.AddAttribute(271, "class", "detail-stack");
                __builder.OpenElement(272, "h3");
                __builder.AddContent(273, selectedApp.Name);
                __builder.CloseElement();
                __builder.AddMarkupContent(274, "\n                        ");
                __builder.OpenElement(275, "div");
                __builder.AddAttribute(276, "class", "detail-grid");
                __builder.AddMarkupContent(277, "<span>Package</span>");
                __builder.OpenElement(278, "strong");
                __builder.AddContent(279, selectedApp.AppId);
                __builder.CloseElement();
                __builder.AddMarkupContent(280, "\n                            ");
                __builder.AddMarkupContent(281, "<span>Sessions</span>");
                __builder.OpenElement(282, "strong");
                __builder.AddContent(283, selectedApp.SessionCount);
                __builder.CloseElement();
                __builder.AddMarkupContent(284, "\n                            ");
                __builder.AddMarkupContent(285, "<span>Analyses</span>");
                __builder.OpenElement(286, "strong");
                __builder.AddContent(287, selectedApp.AnalysisCount);
                __builder.CloseElement();
                __builder.AddMarkupContent(288, "\n                            ");
                __builder.AddMarkupContent(289, "<span>Configs</span>");
                __builder.OpenElement(290, "strong");
                __builder.AddContent(291, selectedApp.ConfigCount);
                __builder.CloseElement();
                __builder.AddMarkupContent(292, "\n                            ");
                __builder.AddMarkupContent(293, "<span>Codebase</span>");
                __builder.OpenElement(294, "strong");
                // A null codebase path is shown as "Not set".
                __builder.AddContent(295, selectedApp.CodebasePath ?? "Not set");
                __builder.CloseElement();
                __builder.AddMarkupContent(296, "\n                            ");
                __builder.AddMarkupContent(297, "<span>Source</span>");
                __builder.OpenElement(298, "strong");
                // Apps that came from team sync show their source text. All others are labelled
                // Local.
                __builder.AddContent(299, selectedApp.OriginatedFromTeamSync ? selectedApp.SourceDisplayText : "Local");
                __builder.CloseElement();
                __builder.CloseElement();

                __builder.AddMarkupContent(300, "\n\n                        ");
                __builder.OpenElement(301, "div");
                __builder.AddAttribute(302, "class", "subsection");
                __builder.AddMarkupContent(303, "<h4>Connection profiles</h4>");
                // Configs come from SelectedAppConfigs, which this component observes, so the rows
                // refresh when that collection changes.
                if (this.workspace.Apps.SelectedAppConfigs.Count == 0)
                {
                    __builder.AddMarkupContent(304, "<p class=\"empty-state\">No profiles for this app.</p>");
                }
                else
                {
                    // At most eight configs are listed for the selected app, in the collection's
                    // order.
                    foreach (ConfigItemViewModel config in this.workspace.Apps.SelectedAppConfigs.Take(8))
                    {
                        __builder.OpenElement(305, "div");
                        __builder.AddAttribute(306, "class", "inline-row");
                        __builder.OpenElement(307, "span");
                        __builder.AddContent(308, config.Status);
                        __builder.CloseElement();
                        __builder.AddMarkupContent(309, "\n                                        ");
                        __builder.OpenElement(310, "strong");
                        __builder.AddContent(311, config.ConfigId);
                        __builder.CloseElement();
                        __builder.AddMarkupContent(312, "\n                                        ");
                        __builder.OpenElement(313, "small");
                        __builder.AddContent(314, "Expires ");
                        // The stored UTC expiry is converted to the machine's local time zone and
                        // formatted as year-month-day followed by 24-hour hours and minutes.
                        __builder.AddContent(315, config.ExpiresAtUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm"));
                        __builder.CloseElement();
                        __builder.CloseElement();
                    }
                }

                __builder.CloseElement();
                __builder.CloseElement();
            }
            else
            {
                // Shown instead of the whole profile block when no app is selected.
                __builder.AddMarkupContent(316, "<p class=\"empty-state\">Select an app to inspect its profile and pairing configs.</p>");
            }

            __builder.CloseElement();
            __builder.CloseElement();

            __builder.CloseElement();
        };
    }

    /// <summary>
    /// Tools panel: metrics on connected apps, tool groups, MCP bridges and the audit log, then the
    /// connected-app list beside the provider tiles and the tool definition tree. It reads both the
    /// tools model and the MCP model.
    /// </summary>
    private RenderFragment RenderToolsPanel()
    {
        return __builder =>
        {
            __builder.OpenElement(317, "section");
            __builder.AddAttribute(318, "class", "panel-grid");

            __builder.OpenElement(319, "div");
            __builder.AddAttribute(320, "class", "metric-grid");
            __builder.OpenElement(321, "article");
            __builder.AddAttribute(322, "class", "metric-card");
            __builder.AddMarkupContent(323, "<span>Live bridges</span>\n                ");
            __builder.OpenElement(324, "strong");
            // The number of apps in the tools model's connected list, which the sidebar also shows
            // as the bridge count.
            __builder.AddContent(325, this.workspace!.Tools.ConnectedApps.Count);
            __builder.CloseElement();
            __builder.AddMarkupContent(326, "\n                ");
            __builder.OpenElement(327, "small");
            __builder.AddContent(328, this.workspace.Tools.HeaderSummary);
            __builder.CloseElement();
            __builder.CloseElement();

            __builder.AddMarkupContent(329, "\n            ");
            __builder.OpenElement(330, "article");
            __builder.AddAttribute(331, "class", "metric-card");
            __builder.AddMarkupContent(332, "<span>Tool groups</span>\n                ");
            __builder.OpenElement(333, "strong");
            __builder.AddContent(334, this.workspace!.Tools.ToolProviders.Count);
            __builder.CloseElement();
            __builder.AddMarkupContent(335, "\n                ");
            __builder.OpenElement(336, "small");
            __builder.AddContent(337, this.workspace.Tools.CatalogStatus);
            __builder.CloseElement();
            __builder.CloseElement();

            __builder.AddMarkupContent(338, "\n            ");
            __builder.OpenElement(339, "article");
            __builder.AddAttribute(340, "class", "metric-card");
            __builder.AddMarkupContent(341, "<span>MCP bridge</span>\n                ");
            __builder.OpenElement(342, "strong");
            // This card reads the MCP model rather than the tools model, as do the audit log card
            // and the empty-state text below.
            __builder.AddContent(343, this.workspace!.Mcp.EnabledBridgeCount);
            __builder.CloseElement();
            __builder.AddMarkupContent(344, "\n                ");
            __builder.OpenElement(345, "small");
            __builder.AddContent(346, this.workspace.Mcp.ServerStatus);
            __builder.CloseElement();
            __builder.CloseElement();

            __builder.AddMarkupContent(347, "\n            ");
            __builder.OpenElement(348, "article");
            __builder.AddAttribute(349, "class", "metric-card");
            __builder.AddMarkupContent(350, "<span>Audit log</span>\n                ");
            __builder.OpenElement(351, "strong");
            __builder.AddContent(352, this.workspace!.Mcp.AuditLogEntries.Count);
            __builder.CloseElement();
            __builder.AddMarkupContent(353, "\n                ");
            __builder.OpenElement(354, "small");
            __builder.AddContent(355, this.workspace.Mcp.AuditLogSummary);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();

            __builder.AddMarkupContent(356, "\n\n        ");
            __builder.OpenElement(357, "section");
            __builder.AddAttribute(358, "class", "split");
            __builder.OpenElement(359, "article");
            __builder.AddAttribute(360, "class", "surface");
            __builder.OpenElement(361, "div");
            __builder.AddAttribute(362, "class", "section-heading");
            __builder.OpenElement(363, "div");
            __builder.AddMarkupContent(364, "<h2>Connected apps</h2>\n                        ");
            __builder.OpenElement(365, "p");
            // The same summary as the first metric card, repeated as the list subtitle.
            __builder.AddContent(366, this.workspace.Tools.HeaderSummary);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(367, "\n                    ");
            __builder.OpenElement(368, "button");
            __builder.AddAttribute(369, "type", "button");
            __builder.AddAttribute(370, "class", "primary-button");
            // RefreshToolsAsync checks CanRefreshTools again, so a click is skipped if the flag
            // has turned false since the last render.
            __builder.AddAttribute(371, "onclick", EventCallback.Factory.Create(this, RefreshToolsAsync));
            // The button is disabled while the model cannot refresh. When the value is false the
            // attribute is dropped, leaving the button enabled.
            __builder.AddAttribute(372, "disabled", !this.workspace!.Tools.CanRefreshTools);
            __builder.AddContent(373, "Refresh tools");
            __builder.CloseElement();
            __builder.CloseElement();

            __builder.AddMarkupContent(374, "\n\n                ");
            __builder.OpenElement(375, "div");
            __builder.AddAttribute(376, "class", "scroll-list");
            if (this.workspace!.Tools.ConnectedApps.Count == 0)
            {
                __builder.OpenElement(377, "p");
                __builder.AddAttribute(378, "class", "empty-state");
                // The empty-state text comes from the MCP model, not from the tools model.
                __builder.AddContent(379, this.workspace.Mcp.EmptyStateDescription);
                __builder.CloseElement();
            }
            else
            {
                // Every connected app is listed with no cap.
                foreach (ToolConnectedAppViewModel app in this.workspace.Tools.ConnectedApps)
                {
                    __builder.OpenElement(380, "button");
                    __builder.AddAttribute(381, "type", "button");
                    __builder.AddAttribute(382, "class", GetToolAppRowClass(app));
                    // Selecting an app is asynchronous: the handler sets the selection and awaits
                    // a tool refresh, and the component re-renders when that task finishes.
                    __builder.AddAttribute(383, "onclick", EventCallback.Factory.Create(this, () => SelectToolAppAsync(app)));
                    __builder.OpenElement(384, "span");
                    __builder.OpenElement(385, "strong");
                    __builder.AddContent(386, app.DisplayName);
                    __builder.CloseElement();
                    __builder.AddMarkupContent(387, "\n                                    ");
                    __builder.OpenElement(388, "small");
                    __builder.AddContent(389, app.StatusSummary);
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.AddMarkupContent(390, "\n                                ");
                    __builder.OpenElement(391, "span");
                    __builder.AddAttribute(392, "class", "row-side");
                    __builder.OpenElement(393, "em");
                    __builder.AddContent(394, app.AppStateDisplay);
                    __builder.CloseElement();
                    __builder.AddMarkupContent(395, "\n                                    ");
                    __builder.OpenElement(396, "small");
                    __builder.AddContent(397, app.DeviceSummary);
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
            }
            __builder.CloseElement();
            __builder.CloseElement();

            __builder.AddMarkupContent(398, "\n\n            ");
            __builder.OpenElement(399, "article");
            __builder.AddAttribute(400, "class", "surface");
            __builder.OpenElement(401, "div");
            __builder.AddAttribute(402, "class", "section-heading");
            __builder.OpenElement(403, "div");
            __builder.AddMarkupContent(404, "<h2>Tool catalog</h2>\n                        ");
            __builder.OpenElement(405, "p");
            __builder.AddContent(406, this.workspace.Tools.ToolDefinitionExplorerSummary);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            // Provider tiles appear only when at least one provider exists. Otherwise the catalog
            // goes straight to the tree list.
            if (this.workspace.Tools.ToolProviders.Count > 0)
            {
                __builder.OpenElement(407, "div");
                __builder.AddAttribute(408, "class", "provider-grid");
                foreach (ToolProviderItemViewModel provider in this.workspace.Tools.ToolProviders)
                {
                    __builder.OpenElement(409, "button");
                    __builder.AddAttribute(410, "type", "button");
                    __builder.AddAttribute(411, "class", GetProviderClass(provider));
                    // The lambda captures this iteration's provider. The tile's highlight comes
                    // from the provider's own IsSelected flag.
                    __builder.AddAttribute(412, "onclick", EventCallback.Factory.Create(this, () => SelectProvider(provider)));
                    __builder.OpenElement(413, "strong");
                    __builder.AddContent(414, provider.Title);
                    __builder.CloseElement();
                    __builder.AddMarkupContent(415, "\n                                ");
                    __builder.OpenElement(416, "small");
                    __builder.AddContent(417, provider.ToolCountSummary);
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                __builder.CloseElement();
            }

            __builder.OpenElement(418, "div");
            __builder.AddAttribute(419, "class", "scroll-list compact");
            // With no nodes, the catalog status text serves as the empty-state message.
            if (this.workspace.Tools.ToolDefinitionTreeNodes.Count == 0)
            {
                __builder.OpenElement(420, "p");
                __builder.AddAttribute(421, "class", "empty-state");
                __builder.AddContent(422, this.workspace.Tools.CatalogStatus);
                __builder.CloseElement();
            }
            else
            {
                // At most 18 nodes are drawn, in the flat order of the collection. Nesting is
                // shown only through the indent.
                foreach (ToolDefinitionTreeNodeViewModel node in this.workspace.Tools.ToolDefinitionTreeNodes.Take(18))
                {
                    __builder.OpenElement(423, "button");
                    __builder.AddAttribute(424, "type", "button");
                    __builder.AddAttribute(425, "class", GetToolNodeClass(node));
                    // The indent is twelve pixels per level, capped at level 6. Level 0 gives 0px,
                    // level 2 gives 24px, and level 9 gives 72px. The value is set as a CSS custom
                    // property, which the stylesheet can read.
                    __builder.AddAttribute(426, "style", "--indent:" + (Math.Min(node.Level, 6) * 12) + "px");
                    __builder.AddAttribute(427, "onclick", EventCallback.Factory.Create(this, () => SelectToolNode(node)));
                    __builder.OpenElement(428, "span");
                    __builder.OpenElement(429, "strong");
                    __builder.AddContent(430, node.Title);
                    __builder.CloseElement();
                    __builder.AddMarkupContent(431, "\n                                    ");
                    __builder.OpenElement(432, "small");
                    __builder.AddContent(433, node.Subtitle);
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.AddMarkupContent(434, "\n                                ");
                    __builder.OpenElement(435, "span");
                    __builder.AddAttribute(436, "class", "row-side");
                    __builder.OpenElement(437, "em");
                    __builder.AddContent(438, node.CountSummary);
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
            }
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();

            __builder.CloseElement();
        };
    }

    /// <summary>
    /// Profile panel: an identity card, account details and the feedback settings, all read from
    /// the lead capture and feedback models. It has no controls, so nothing in this panel writes
    /// back to the models.
    /// </summary>
    private RenderFragment RenderProfilePanel()
    {
        return __builder =>
        {
            __builder.OpenElement(439, "section");
            __builder.AddAttribute(440, "class", "panel-grid");

            __builder.OpenElement(441, "section");
            __builder.AddAttribute(442, "class", "profile-layout");

            __builder.OpenElement(443, "article");
            __builder.AddAttribute(444, "class", "surface profile-card");
            __builder.OpenElement(445, "div");
            __builder.AddAttribute(446, "class", "avatar");
            // Initials, name and email come straight from the lead capture model. This component
            // applies no fallback to them.
            __builder.AddContent(447, this.workspace!.LeadCapture.ProfileInitials);
            __builder.CloseElement();
            __builder.AddMarkupContent(448, "\n                ");
            __builder.OpenElement(449, "h2");
            __builder.AddContent(450, this.workspace.LeadCapture.ProfileDisplayName);
            __builder.CloseElement();
            __builder.AddMarkupContent(451, "\n                ");
            __builder.OpenElement(452, "p");
            __builder.AddContent(453, this.workspace.LeadCapture.ProfileEmail);
            __builder.CloseElement();
            __builder.AddMarkupContent(454, "\n                ");
            __builder.OpenElement(455, "span");
            __builder.AddAttribute(456, "class", "status-pill");
            // The authenticated account text appears as a pill under the identity card.
            __builder.AddContent(457, this.workspace.LeadCapture.AuthenticatedAccountDisplay);
            __builder.CloseElement();
            __builder.CloseElement();

            __builder.AddMarkupContent(458, "\n\n            ");
            __builder.OpenElement(459, "article");
            __builder.AddAttribute(460, "class", "surface");
            __builder.OpenElement(461, "div");
            __builder.AddAttribute(462, "class", "section-heading");
            __builder.OpenElement(463, "div");
            __builder.AddMarkupContent(464, "<h2>Account</h2>\n                        ");
            __builder.OpenElement(465, "p");
            // The profile status also appears in the top bar pill and in the Profile sidebar meta.
            __builder.AddContent(466, this.workspace.LeadCapture.ProfileStatusDisplay);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(467, "\n                ");
            __builder.OpenElement(468, "div");
            __builder.AddAttribute(469, "class", "detail-grid");
            __builder.AddMarkupContent(470, "<span>Company</span>");
            __builder.OpenElement(471, "strong");
            __builder.AddContent(472, this.workspace.LeadCapture.ProfileCompany);
            __builder.CloseElement();
            __builder.AddMarkupContent(473, "\n                    ");
            __builder.AddMarkupContent(474, "<span>Account ID</span>");
            __builder.OpenElement(475, "strong");
            __builder.AddContent(476, this.workspace.LeadCapture.ProfileAccountId);
            __builder.CloseElement();
            __builder.AddMarkupContent(477, "\n                    ");
            __builder.AddMarkupContent(478, "<span>Method</span>");
            __builder.OpenElement(479, "strong");
            __builder.AddContent(480, this.workspace.LeadCapture.ProfileAuthenticationMethod);
            __builder.CloseElement();
            __builder.AddMarkupContent(481, "\n                    ");
            __builder.AddMarkupContent(482, "<span>Authenticated</span>");
            __builder.OpenElement(483, "strong");
            __builder.AddContent(484, this.workspace.LeadCapture.ProfileAuthenticatedAtDisplay);
            __builder.CloseElement();
            __builder.AddMarkupContent(485, "\n                    ");
            __builder.AddMarkupContent(486, "<span>Registered</span>");
            __builder.OpenElement(487, "strong");
            __builder.AddContent(488, this.workspace.LeadCapture.ProfileLeadCapturedAtDisplay);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();

            __builder.AddMarkupContent(489, "\n\n            ");
            __builder.OpenElement(490, "article");
            __builder.AddAttribute(491, "class", "surface");
            __builder.OpenElement(492, "div");
            __builder.AddAttribute(493, "class", "section-heading");
            __builder.OpenElement(494, "div");
            __builder.AddMarkupContent(495, "<h2>Feedback</h2>\n                        ");
            __builder.OpenElement(496, "p");
            // The same feature-tag summary heads this card and fills the Selected area row below.
            __builder.AddContent(497, this.workspace.Feedback.SelectedFeatureTagSummary);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(498, "\n                ");
            __builder.OpenElement(499, "div");
            __builder.AddAttribute(500, "class", "detail-grid");
            __builder.AddMarkupContent(501, "<span>Selected area</span>");
            __builder.OpenElement(502, "strong");
            __builder.AddContent(503, this.workspace.Feedback.SelectedFeatureTagSummary);
            __builder.CloseElement();
            __builder.AddMarkupContent(504, "\n                    ");
            __builder.AddMarkupContent(505, "<span>Logs</span>");
            __builder.OpenElement(506, "strong");
            // The two log flags are rendered as "Included" or "Excluded" text, not as toggles.
            __builder.AddContent(507, this.workspace.Feedback.IncludeStudioLogs ? "Included" : "Excluded");
            __builder.CloseElement();
            __builder.AddMarkupContent(508, "\n                    ");
            __builder.AddMarkupContent(509, "<span>MCP audit</span>");
            __builder.OpenElement(510, "strong");
            __builder.AddContent(511, this.workspace.Feedback.IncludeMcpLogs ? "Included" : "Excluded");
            __builder.CloseElement();
            __builder.CloseElement();

            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();

            __builder.CloseElement();
        };
    }

    /// <summary>
    /// Settings panel: runtime details and preferences side by side, then an update status card.
    /// The theme buttons and the two checkboxes are the only inputs, and each writes straight into
    /// the settings model.
    /// </summary>
    private RenderFragment RenderSettingsPanel()
    {
        return __builder =>
        {
            __builder.OpenElement(512, "section");
            __builder.AddAttribute(513, "class", "panel-grid");

            __builder.OpenElement(514, "section");
            __builder.AddAttribute(515, "class", "split");

            __builder.OpenElement(516, "article");
            __builder.AddAttribute(517, "class", "surface");
            __builder.OpenElement(518, "div");
            __builder.AddAttribute(519, "class", "section-heading");
            __builder.OpenElement(520, "div");
            __builder.AddMarkupContent(521, "<h2>Runtime</h2>\n                        ");
            __builder.OpenElement(522, "p");
            // The Runtime heading shows the same server status as the sidebar.
            __builder.AddContent(523, this.workspace!.Settings.ServerStatus);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(524, "\n                ");
            __builder.OpenElement(525, "div");
            __builder.AddAttribute(526, "class", "detail-grid");
            __builder.AddMarkupContent(527, "<span>Version</span>");
            __builder.OpenElement(528, "strong");
            __builder.AddContent(529, this.workspace.Settings.StudioVersionDisplay);
            __builder.CloseElement();
            __builder.AddMarkupContent(530, "\n                    ");
            __builder.AddMarkupContent(531, "<span>Host name</span>");
            __builder.OpenElement(532, "strong");
            __builder.AddContent(533, this.workspace.Settings.HostName);
            __builder.CloseElement();
            __builder.AddMarkupContent(534, "\n                    ");
            __builder.AddMarkupContent(535, "<span>Host ID</span>");
            __builder.OpenElement(536, "strong");
            __builder.AddContent(537, this.workspace.Settings.HostId);
            __builder.CloseElement();
            __builder.AddMarkupContent(538, "\n                    ");
            __builder.AddMarkupContent(539, "<span>Data path</span>");
            __builder.OpenElement(540, "strong");
            __builder.AddContent(541, this.workspace.Settings.DataPath);
            __builder.CloseElement();
            __builder.AddMarkupContent(542, "\n                    ");
            __builder.AddMarkupContent(543, "<span>MCP audit path</span>");
            __builder.OpenElement(544, "strong");
            __builder.AddContent(545, this.workspace.Settings.McpTrafficAuditDirectoryPath);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();

            __builder.AddMarkupContent(546, "\n\n            ");
            __builder.OpenElement(547, "article");
            __builder.AddAttribute(548, "class", "surface");
            __builder.OpenElement(549, "div");
            __builder.AddAttribute(550, "class", "section-heading");
            __builder.OpenElement(551, "div");
            __builder.AddMarkupContent(552, "<h2>Preferences</h2>\n                        ");
            __builder.OpenElement(553, "p");
            // The heading falls back to the word Theme when no option is selected.
            __builder.AddContent(554, this.workspace.Settings.SelectedThemeOption?.Name ?? "Theme");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();

            __builder.AddMarkupContent(555, "\n\n                ");
            __builder.OpenElement(556, "div");
            __builder.AddAttribute(557, "class", "segmented");
            // One segment button is drawn per available theme. The selected one is found by
            // reference in GetThemeClass.
            foreach (ThemeOptionViewModel theme in this.workspace.Settings.AvailableThemes)
            {
                __builder.OpenElement(558, "button");
                __builder.AddAttribute(559, "type", "button");
                __builder.AddAttribute(560, "class", GetThemeClass(theme));
                // The lambda captures this iteration's theme for SelectTheme.
                __builder.AddAttribute(561, "onclick", EventCallback.Factory.Create(this, () => SelectTheme(theme)));
                __builder.AddContent(562, theme.Name);
                __builder.CloseElement();
            }
            __builder.CloseElement();

            __builder.AddMarkupContent(563, "\n\n                ");
            __builder.OpenElement(564, "label");
            __builder.AddAttribute(565, "class", "toggle-row");
            __builder.AddMarkupContent(566, "<span><strong>MCP logs</strong>\n                        <small>Capture recent MCP bridge activity in Studio.</small></span>\n                    ");
            __builder.OpenElement(567, "input");
            __builder.AddAttribute(568, "type", "checkbox");
            // checked is a bool attribute, so false removes it and the box renders unchecked. The
            // box reflects the model state on each render instead of holding its own.
            __builder.AddAttribute(569, "checked", this.workspace.Settings.IsMcpLogCaptureEnabled);
            // The typed callback passes the change event to SetMcpLogCapture, which converts its
            // value with ReadCheckbox.
            __builder.AddAttribute(570, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, SetMcpLogCapture));
            __builder.CloseElement();
            __builder.CloseElement();

            __builder.AddMarkupContent(571, "\n\n                ");
            __builder.OpenElement(572, "label");
            __builder.AddAttribute(573, "class", "toggle-row");
            __builder.AddMarkupContent(574, "<span><strong>Full MCP traffic</strong>\n                        <small>Persist complete bridge traffic to disk.</small></span>\n                    ");
            __builder.OpenElement(575, "input");
            __builder.AddAttribute(576, "type", "checkbox");
            __builder.AddAttribute(577, "checked", this.workspace.Settings.IsFullMcpTrafficCaptureEnabled);
            // Same pattern as the MCP log toggle, but it writes the full-traffic capture flag.
            __builder.AddAttribute(578, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, SetFullMcpTrafficCapture));
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();

            __builder.CloseElement();

            __builder.AddMarkupContent(579, "\n\n        ");
            __builder.OpenElement(580, "article");
            __builder.AddAttribute(581, "class", "surface");
            __builder.OpenElement(582, "div");
            __builder.AddAttribute(583, "class", "section-heading");
            __builder.OpenElement(584, "div");
            __builder.AddMarkupContent(585, "<h2>Updates</h2>\n                    ");
            __builder.OpenElement(586, "p");
            __builder.AddContent(587, this.workspace.Settings.UpdaterStatusMessage);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(588, "\n            ");
            __builder.OpenElement(589, "div");
            __builder.AddAttribute(590, "class", "detail-grid columns");
            __builder.AddMarkupContent(591, "<span>Configured</span>");
            __builder.OpenElement(592, "strong");
            // The updater flags appear as On or Off through FormatBoolean.
            __builder.AddContent(593, FormatBoolean(this.workspace.Settings.IsUpdaterConfigured));
            __builder.CloseElement();
            __builder.AddMarkupContent(594, "\n                ");
            __builder.AddMarkupContent(595, "<span>Started</span>");
            __builder.OpenElement(596, "strong");
            __builder.AddContent(597, FormatBoolean(this.workspace.Settings.IsUpdaterStarted));
            __builder.CloseElement();
            __builder.AddMarkupContent(598, "\n                ");
            __builder.AddMarkupContent(599, "<span>Preview channel</span>");
            __builder.OpenElement(600, "strong");
            __builder.AddContent(601, FormatBoolean(this.workspace.Settings.UsesPreviewUpdateChannel));
            __builder.CloseElement();
            __builder.AddMarkupContent(602, "\n                ");
            __builder.AddMarkupContent(603, "<span>Latest</span>");
            __builder.OpenElement(604, "strong");
            // The latest and minimum versions are shown as the settings model provides them, with
            // no formatting here.
            __builder.AddContent(605, this.workspace.Settings.LatestUpdateVersion);
            __builder.CloseElement();
            __builder.AddMarkupContent(606, "\n                ");
            __builder.AddMarkupContent(607, "<span>Required</span>");
            __builder.OpenElement(608, "strong");
            __builder.AddContent(609, this.workspace.Settings.MinimumRequiredVersion);
            __builder.CloseElement();
            __builder.AddMarkupContent(610, "\n                ");
            __builder.AddMarkupContent(611, "<span>Last check</span>");
            __builder.OpenElement(612, "strong");
            __builder.AddContent(613, this.workspace.Settings.LastUpdateCheckDisplay);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();

            __builder.CloseElement();
        };
    }

    /// <summary>
    /// Adds the shared handler and records the source, so Unsubscribe can detach it later. Calling
    /// this twice for one source adds two handlers and two list entries, and Unsubscribe then
    /// removes both, one per entry.
    /// </summary>
    private void Observe(INotifyPropertyChanged source)
    {
        source.PropertyChanged += HandleStateChanged;
        this.propertySources.Add(source);
    }

    /// <summary>
    /// Collection counterpart of Observe. It keeps a separate list because the event type differs.
    /// </summary>
    private void ObserveCollection(INotifyCollectionChanged source)
    {
        source.CollectionChanged += HandleStateChanged;
        this.collectionSources.Add(source);
    }

    /// <summary>
    /// One handler serves both event kinds: the method group converts to either delegate because
    /// both argument types derive from EventArgs, and the arguments are ignored. Notifications may
    /// arrive on any thread, so the render request is posted through InvokeAsync onto the
    /// renderer's dispatcher.
    /// </summary>
    private void HandleStateChanged(object? sender, EventArgs e)
    {
        // After Dispose, no further renders are requested.
        if (this.disposed)
        {
            return;
        }

        // Each notification queues its own render request, so a burst of changes asks for several
        // renders. The task is discarded, and the handler does not wait for the render.
        _ = this.InvokeAsync(this.StateHasChanged);
    }

    /// <summary>
    /// Maps the clicked section to a navigation route, builds an in-app link for it and passes it
    /// to the routing service, which is resolved from the container on every click. This method
    /// never sets SelectedFeature, and the highlighted tab and panel follow the workspace value
    /// once it changes.
    /// </summary>
    private Task NavigateAsync(FeatureTab feature)
    {
        // Any enum value not listed, including Dashboard, maps to the dashboard route.
        Melreto.Studio.Navigation.NavigationRoute route = feature switch
        {
            FeatureTab.Apps => Melreto.Studio.Navigation.NavigationRoute.Apps,
            FeatureTab.Tools => Melreto.Studio.Navigation.NavigationRoute.Tools,
            FeatureTab.Profile => Melreto.Studio.Navigation.NavigationRoute.Profile,
            FeatureTab.Settings => Melreto.Studio.Navigation.NavigationRoute.Settings,
            _ => Melreto.Studio.Navigation.NavigationRoute.Dashboard
        };
        // The returned task comes from the routing service. The button's callback awaits it before
        // this component re-renders.
        return Melreto.Infrastructure.IOC.Resolver.Resolve<Melreto.Studio.Routing.IRoutingService>().Execute(
            Melreto.Studio.Navigation.AppLinkBuilder.Build(route),
            Melreto.Studio.Navigation.NavigationRequestSource.InApp);
    }

    /// <summary>
    /// The call is null-conditional, so without a workspace only the render request runs.
    /// </summary>
    private void SelectSession(SessionViewModel session)
    {
        this.workspace?.Dashboard.SelectSingleSession(session);
        // An explicit render request, in addition to the one the callback's receiver triggers
        // after the handler returns.
        this.StateHasChanged();
    }

    /// <summary>
    /// Selection goes through AppId, so the apps model resolves which app is selected.
    /// </summary>
    private void SelectApp(AppViewModel app)
    {
        this.workspace?.Apps.SelectApp(app.AppId);
        this.StateHasChanged();
    }

    /// <summary>
    /// Sets the tools selection first and then awaits the refresh, so the refresh starts with the
    /// new app already selected. There is no StateHasChanged call here: the event callback
    /// re-renders after the task, and the observed collections request renders as they change.
    /// </summary>
    private async Task SelectToolAppAsync(Melreto.Studio.Models.ToolConnectedAppViewModel app)
    {
        if (this.workspace is null)
        {
            return;
        }

        this.workspace.Tools.SelectedApp = app;
        await this.workspace.Tools.RefreshSelectedAppToolsAsync();
    }

    /// <summary>
    /// Comparing with true treats a null workspace as false, so nothing runs without a model.
    /// </summary>
    private async Task RefreshToolsAsync()
    {
        if (this.workspace?.Tools.CanRefreshTools == true)
        {
            await this.workspace.Tools.RefreshSelectedAppToolsAsync();
        }
    }

    /// <summary>
    /// Writes the provider selection and requests a render. The tile highlight reads each
    /// provider's IsSelected flag.
    /// </summary>
    private void SelectProvider(ToolProviderItemViewModel provider)
    {
        if (this.workspace is null)
        {
            return;
        }

        this.workspace.Tools.SelectedProvider = provider;
        this.StateHasChanged();
    }

    /// <summary>
    /// Same pattern as SelectProvider, applied to the tool definition tree nodes.
    /// </summary>
    private void SelectToolNode(Melreto.Studio.Models.ToolDefinitionTreeNodeViewModel node)
    {
        if (this.workspace is null)
        {
            return;
        }

        this.workspace.Tools.SelectedToolDefinitionNode = node;
        this.StateHasChanged();
    }

    /// <summary>
    /// Theme segments compare by reference with SelectedThemeOption. The assigned instance comes
    /// from AvailableThemes, so the button that was clicked is the one that lights up.
    /// </summary>
    private void SelectTheme(ThemeOptionViewModel theme)
    {
        if (this.workspace is null)
        {
            return;
        }

        this.workspace.Settings.SelectedThemeOption = theme;
        this.StateHasChanged();
    }

    /// <summary>
    /// Writes the parsed checkbox state into settings. No explicit render call is made, because the
    /// callback's receiver re-renders and settings changes are observed.
    /// </summary>
    private void SetMcpLogCapture(ChangeEventArgs args)
    {
        if (this.workspace is not null)
        {
            this.workspace.Settings.IsMcpLogCaptureEnabled = ReadCheckbox(args);
        }
    }

    /// <summary>
    /// Same pattern as SetMcpLogCapture, for the full-traffic capture flag.
    /// </summary>
    private void SetFullMcpTrafficCapture(ChangeEventArgs args)
    {
        if (this.workspace is not null)
        {
            this.workspace.Settings.IsFullMcpTrafficCaptureEnabled = ReadCheckbox(args);
        }
    }

    /// <summary>
    /// Heading text for each feature. A null workspace gives a null switch input, which only the
    /// discard arm matches, so the title is then Dashboard.
    /// </summary>
    private string GetPageTitle() => this.workspace?.SelectedFeature switch
    {
        FeatureTab.Apps => "Apps",
        FeatureTab.Tools => "Tools and MCP",
        FeatureTab.Profile => "Profile",
        FeatureTab.Settings => "Settings",
        _ => "Dashboard"
    };

    /// <summary>
    /// With a null workspace the comparison is false for every feature, so no item is highlighted.
    /// </summary>
    private string GetNavClass(FeatureTab feature) =>
        this.workspace?.SelectedFeature == feature ? "nav-item is-selected" : "nav-item";

    /// <summary>
    /// Sidebar right-hand text. Apps, Tools and the default case go through FormatCount, so two
    /// connected apps give "2 bridges" and one session gives "1 session". Profile and Settings show
    /// status text instead.
    /// </summary>
    private string GetNavMeta(FeatureTab feature)
    {
        if (this.workspace is null)
        {
            return string.Empty;
        }

        return feature switch
        {
            FeatureTab.Apps => FormatCount(this.workspace.Apps.Apps.Count, "app", "apps"),
            FeatureTab.Tools => FormatCount(this.workspace.Tools.ConnectedApps.Count, "bridge", "bridges"),
            FeatureTab.Profile => this.workspace.LeadCapture.ProfileStatusDisplay,
            FeatureTab.Settings => this.workspace.Settings.StudioVersionDisplay,
            _ => FormatCount(this.workspace.Dashboard.FilteredSessions.Count, "session", "sessions")
        };
    }

    /// <summary>
    /// Comparing with true turns a missing workspace into the plain dot.
    /// </summary>
    private string GetConnectionClass() =>
        this.workspace?.HasConnectedSession == true ? "status-dot is-live" : "status-dot";

    /// <summary>
    /// Each row-class helper appends is-selected to its base class when the item's own flag is set.
    /// The helpers are static because they read only the item.
    /// </summary>
    private static string GetSessionRowClass(SessionViewModel session) =>
        session.IsSelected ? "list-row is-selected" : "list-row";

    private static string GetAppRowClass(AppViewModel app) =>
        app.IsSelected ? "list-row is-selected" : "list-row";

    private static string GetToolAppRowClass(Melreto.Studio.Models.ToolConnectedAppViewModel app) =>
        app.IsSelected ? "list-row is-selected" : "list-row";

    private static string GetProviderClass(ToolProviderItemViewModel provider) =>
        provider.IsSelected ? "provider-tile is-selected" : "provider-tile";

    private static string GetToolNodeClass(Melreto.Studio.Models.ToolDefinitionTreeNodeViewModel node) =>
        node.IsSelected ? "tool-node is-selected" : "tool-node";

    /// <summary>
    /// The comparison is by reference, so a theme object that only equals the selected one does not
    /// count as selected.
    /// </summary>
    private string GetThemeClass(ThemeOptionViewModel theme) =>
        ReferenceEquals(this.workspace?.Settings.SelectedThemeOption, theme) ? "segment is-selected" : "segment";

    /// <summary>
    /// Only a count of exactly one takes the singular: 1 gives "1 app", while 0 gives "0 apps" and
    /// negative values also take the plural.
    /// </summary>
    private static string FormatCount(int count, string singular, string plural) =>
        count == 1 ? $"1 {singular}" : $"{count} {plural}";

    private static string FormatBoolean(bool value) => value ? "On" : "Off";

    /// <summary>
    /// Change events may carry the checkbox value as a bool or as text. A bool is used as it is.
    /// Text is accepted only if bool.TryParse reads it, which ignores case and surrounding
    /// whitespace, so "True" gives true. Null, unreadable text or any other type gives false.
    /// </summary>
    private static bool ReadCheckbox(ChangeEventArgs args) => args.Value switch
    {
        bool value => value,
        string text when bool.TryParse(text, out bool parsed) => parsed,
        _ => false
    };

    /// <summary>
    /// Removes the shared handler from every recorded source, then empties both lists, so a second
    /// call, such as Dispose after a model change, does nothing.
    /// </summary>
    private void Unsubscribe()
    {
        foreach (INotifyPropertyChanged source in this.propertySources)
        {
            source.PropertyChanged -= HandleStateChanged;
        }

        foreach (INotifyCollectionChanged source in this.collectionSources)
        {
            source.CollectionChanged -= HandleStateChanged;
        }

        // The lists are cleared only after both loops, so each recorded source is detached exactly
        // once per entry.
        this.propertySources.Clear();
        this.collectionSources.Clear();
    }

    /// <summary>
    /// Every source subscribed by Observe and ObserveCollection. Keeping them means the exact
    /// instances can be detached even after the workspace has replaced its sub-models.
    /// </summary>
    private readonly List<INotifyPropertyChanged> propertySources = [];
    private readonly List<INotifyCollectionChanged> collectionSources = [];

    /// <summary>
    /// Marks the component as disposed before detaching, so a notification that arrives during or
    /// after the removal does not queue a render.
    /// </summary>
    public void Dispose()
    {
        this.disposed = true;
        this.Unsubscribe();
    }

    /// <summary>
    /// Pairs a feature with its sidebar label.
    /// </summary>
    private sealed record PrototypeNavItem(FeatureTab Feature, string Label);

    /// <summary>
    /// The order here is the order of the sidebar buttons. It is shared static data, built once for
    /// all instances.
    /// </summary>
    private static readonly PrototypeNavItem[] NavItems =
    [
        new PrototypeNavItem(FeatureTab.Dashboard, "Dashboard"),
        new PrototypeNavItem(FeatureTab.Apps, "Apps"),
        new PrototypeNavItem(FeatureTab.Tools, "Tools"),
        new PrototypeNavItem(FeatureTab.Profile, "Profile"),
        new PrototypeNavItem(FeatureTab.Settings, "Settings")
    ];
}
