/*
 * Hosts the workspace shell: a sidebar of feature items, a content host that shows one panel per
 * feature, and a Sessions menu-bar shortcut for deleting selected dashboard sessions. The
 * constructor builds the sidebar items, binds the view model, then applies panel, shortcut,
 * sidebar and layout state. Later property changes on the view model and its dashboard re-run the
 * same apply methods. Panels are created on first selection, cached per FeatureTab, and told when
 * they appear or disappear. The sidebar switches between expanded and compact widths from the page
 * width and manual toggles. Handler removal tears down events, the menu and the binding context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using Melreto.Studio.Controls;
using Melreto.Studio.Models;
using Melreto.Studio.Navigation;
using Melreto.Studio.Pages;
using Melreto.Studio.Pages.WorkspacePanels;
using Melreto.Studio.Routing;
using Melreto.Studio.Services;
using Melreto.Studio.ViewModels;
using Melreto.Studio.Mvvm;
using Melreto.Infrastructure.IOC;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;

namespace Melreto.Studio.Pages;

internal sealed partial class WorkspacePage : ContentPage
{
    /// <summary>
    /// Key string for the Delete Selected Sessions accelerator, combined with Shift in
    /// InitializePlatformShortcutHandlers.
    /// </summary>
    private const string DeleteKeyInput = "\b";

    /// <summary>
    /// Built lazily by InitializePlatformShortcutHandlers and reset to null by
    /// DetachPlatformShortcutHandlers; ApplyPlatformShortcutState treats null as nothing to update.
    /// </summary>
    private MenuBarItem? sessionsShortcutMenuBarItem;
    private MenuFlyoutItem? deleteSelectedSessionsShortcutMenuItem;
    /// <summary>
    /// Width below which ApplyAdaptiveLayout picks the compact sidebar unless it was manually
    /// expanded. For example, width 700 gives compact and 900 gives expanded.
    /// </summary>
    private const double CompactSidebarThreshold = 860;
    /// <summary>
    /// Width of workspaceRoot column 0 when expanded; CompactSidebarWidth is used when collapsed.
    /// </summary>
    private const double ExpandedSidebarWidth = 232;
    private const double CompactSidebarWidth = 72;
    private const double SidebarCollapseButtonSize = 36;
    /// <summary>
    /// Used for both the compact update card and the compact pair button.
    /// </summary>
    private const double CompactUpdateIndicatorSize = 48;

    /// <summary>
    /// One sidebar item per tab, built once in the constructor; its values also back SidebarItems.
    /// </summary>
    private readonly Dictionary<FeatureTab, WorkspaceSidebarItemViewModel> sidebarItemsByFeature;
    /// <summary>
    /// Panel cache filled by ApplyCurrentPanel, so returning to a tab reuses the same view instead
    /// of rebuilding it.
    /// </summary>
    private readonly Dictionary<FeatureTab, View> panelViews = new();
    /// <summary>
    /// Set while a startup warning dialog is awaited, so a second call does not stack another
    /// dialog.
    /// </summary>
    private bool isShowingStartupWarning;
    /// <summary>
    /// Layout state last applied by ApplyAdaptiveLayout. The two manual flags below are set as
    /// opposites by the collapse button.
    /// </summary>
    private bool isSidebarCompact;
    private bool isSidebarManuallyCollapsed;
    private bool isSidebarManuallyExpanded;

    /// <summary>
    /// Event handler, hence async void. All the checks live in
    /// DeleteSelectedSessionsFromActiveDashboardAsync.
    /// </summary>
    private async void DeleteSelectedSessionsShortcutMenuItemOnClicked(object sender, EventArgs e)
    {
        await DeleteSelectedSessionsFromActiveDashboardAsync();
    }

    /// <summary>
    /// Resolved on every access rather than stored.
    /// </summary>
    private static IStudioDialogsService DialogsService => Resolver.Resolve<IStudioDialogsService>();

    public WorkspacePage()
        : this(true)
    {
    }

    /// <summary>
    /// A null view model throws ArgumentNullException in the private constructor.
    /// </summary>
    internal WorkspacePage(WorkspaceViewModel workspaceViewModel)
        : this(false, workspaceViewModel)
    {
    }

    /// <summary>
    /// InitializeComponent runs first because the later steps use named XAML elements. The view
    /// model is bound before ApplyCurrentPanel because the ViewModel property throws without a
    /// WorkspaceViewModel binding context.
    /// </summary>
    private WorkspacePage(bool bindViewModel, WorkspaceViewModel? workspaceViewModel = null)
    {
        InitializeComponent();
        // Dashboard is the only tab whose indicator ApplySidebarState can turn on.
        sidebarItemsByFeature = new()
        {
            [FeatureTab.Apps] = new WorkspaceSidebarItemViewModel(FeatureTab.Apps, "Apps", "\uE390"),
            [FeatureTab.Dashboard] = new WorkspaceSidebarItemViewModel(FeatureTab.Dashboard, "Dashboard", "\uE6D6", "A connected session is active."),
            [FeatureTab.Tools] = new WorkspaceSidebarItemViewModel(FeatureTab.Tools, "Tools", "\uE5D4"),
            [FeatureTab.Profile] = new WorkspaceSidebarItemViewModel(FeatureTab.Profile, "Profile", "\uE4C4"),
            [FeatureTab.Settings] = new WorkspaceSidebarItemViewModel(FeatureTab.Settings, "Settings", "\uE272")
        };
        // Stored once as an array. ApplySidebarItemsState compares this exact instance to avoid
        // resetting the ItemsSource.
        SidebarItems = sidebarItemsByFeature.Values.ToArray();
        ApplySidebarItemsState();
        if (bindViewModel)
        {
            this.BindViewModel();
        }
        else
        {
            this.BindViewModel(workspaceViewModel ?? throw new ArgumentNullException(nameof(workspaceViewModel)));
        }

        Title = "Melreto Studio";

        InitializePlatformShortcutHandlers();
        ApplyCurrentPanel(ViewModel.SelectedFeature);
        ApplyPlatformShortcutState();
        ApplySidebarState();
        ApplyAdaptiveLayout();
        // Also called from OnAppearing. BindEvents unbinds first, so the two calls do not double
        // the handlers.
        BindEvents();
        // Subscribed once here and removed only in OnHandlerChanging.
        SizeChanged += WorkspacePageOnSizeChanged;
    }

    public IReadOnlyList<WorkspaceSidebarItemViewModel> SidebarItems { get; }

    /// <summary>
    /// Throws when BindingContext is not a WorkspaceViewModel, including after teardown sets it to
    /// null. UnbindEvents and CanDeleteSelectedSessionsFromShortcut use a type test instead so they
    /// stay usable then.
    /// </summary>
    private WorkspaceViewModel ViewModel =>
        BindingContext as WorkspaceViewModel ?? throw new InvalidOperationException("WorkspacePage binding context was not WorkspaceViewModel.");

    /// <summary>
    /// Rebinds the handlers removed by OnDisappearing. It also shows a startup warning that became
    /// ready while the page was hidden; that task is not awaited.
    /// </summary>
    protected override void OnAppearing()
    {
        BindEvents();
        base.OnAppearing();
        NotifyPanelAppearing();
        _ = ShowPendingStartupWarningAsync();
    }

    protected override void OnDisappearing()
    {
        UnbindEvents();
        NotifyPanelDisappearing();
        base.OnDisappearing();
    }

    /// <summary>
    /// A null NewHandler means the page is leaving the platform. The menu is removed before the
    /// base call, and the rest runs after it. UnbindEvents must run before BindingContext is set to
    /// null, because it finds the view model through BindingContext.
    /// </summary>
    protected override void OnHandlerChanging(HandlerChangingEventArgs args)
    {
        if (args.NewHandler is null)
        {
            DetachPlatformShortcutHandlers();
        }

        base.OnHandlerChanging(args);
        if (args.NewHandler is null)
        {
            SizeChanged -= WorkspacePageOnSizeChanged;
            UnbindEvents();
            NotifyPanelDisappearing();
            FeaturePanelHost.Content = null;
            BindingContext = null;
        }
    }

    /// <summary>
    /// Rebuilds the shortcut menu after a handler is attached. The builder returns early if the
    /// item still exists, so it never adds a duplicate.
    /// </summary>
    protected override void OnHandlerChanged()
    {
        base.OnHandlerChanged();
        AttachPlatformShortcutHandlers();
    }

    /// <summary>
    /// Builds an app link from the route and arguments and executes it through the routing service
    /// as an in-app request.
    /// </summary>
    private Task NavigateAsync(NavigationRoute route, params RouteArgument[] arguments)
    {
        var url = AppLinkBuilder.Build(route, arguments);
        return Resolver.Resolve<IRoutingService>()
            .Execute(url, NavigationRequestSource.InApp);
    }

    private Task NavigateAsync(NavigationRoute route)
    {
        return NavigateAsync(route, Array.Empty<RouteArgument>());
    }

    /// <summary>
    /// Unbinding first lets this run any number of times with exactly one subscription per event.
    /// </summary>
    private void BindEvents()
    {
        UnbindEvents();
        ViewModel.PropertyChanged += ViewModelOnPropertyChanged;
        ViewModel.Dashboard.PropertyChanged += DashboardOnPropertyChanged;
        ViewModel.StartupWarningReady += ViewModelOnStartupWarningReady;
        ViewModel.LeadCapture.EmailConfirmationRequested += LeadCaptureOnEmailConfirmationRequested;
    }

    /// <summary>
    /// Does nothing when BindingContext is null or of another type.
    /// </summary>
    private void UnbindEvents()
    {
        if (BindingContext is WorkspaceViewModel viewModel)
        {
            viewModel.PropertyChanged -= ViewModelOnPropertyChanged;
            viewModel.Dashboard.PropertyChanged -= DashboardOnPropertyChanged;
            viewModel.StartupWarningReady -= ViewModelOnStartupWarningReady;
            viewModel.LeadCapture.EmailConfirmationRequested -= LeadCaptureOnEmailConfirmationRequested;
        }
    }

    /// <summary>
    /// A tab change re-applies the panel, shortcut enablement and sidebar selection. A
    /// HasConnectedSession change only affects the Dashboard indicator.
    /// </summary>
    private void ViewModelOnPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(WorkspaceViewModel.SelectedFeature))
        {
            ApplyCurrentPanel(ViewModel.SelectedFeature);
            ApplyPlatformShortcutState();
            ApplySidebarState();
            return;
        }

        if (e.PropertyName == nameof(WorkspaceViewModel.HasConnectedSession))
        {
            ApplySidebarState();
        }
    }

    /// <summary>
    /// Only selection and session-mode changes can alter the shortcut's enabled state, so other
    /// dashboard properties are ignored.
    /// </summary>
    private void DashboardOnPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(DashboardViewModel.SelectedSessionCount)
            or nameof(DashboardViewModel.HasMultipleSelectedSessions)
            or nameof(DashboardViewModel.IsLocalSessionsMode)
            or nameof(DashboardViewModel.IsTeamSessionsMode))
        {
            ApplyPlatformShortcutState();
        }
    }

    /// <summary>
    /// All four conditions must hold. For example, on the Dashboard in local mode with
    /// HasMultipleSelectedSessions false, this returns false and the menu item is disabled.
    /// </summary>
    private bool CanDeleteSelectedSessionsFromShortcut()
    {
        var viewModel = BindingContext as WorkspaceViewModel;
        return viewModel is not null &&
               viewModel.SelectedFeature == FeatureTab.Dashboard &&
               viewModel.Dashboard.IsLocalSessionsMode &&
               viewModel.Dashboard.HasMultipleSelectedSessions;
    }

    /// <summary>
    /// Re-checks the conditions at click time and also requires the hosted panel to be a
    /// DashboardPanelView. Otherwise it returns a completed task.
    /// </summary>
    private Task DeleteSelectedSessionsFromActiveDashboardAsync()
    {
        return !CanDeleteSelectedSessionsFromShortcut() || FeaturePanelHost.Content is not DashboardPanelView dashboardPanel
            ? Task.CompletedTask
            : dashboardPanel.DeleteSelectedSessionsFromShortcutAsync();
    }

    /// <summary>
    /// Returns early once built. It creates a Sessions menu with one item bound to Shift plus
    /// DeleteKeyInput, then syncs the item's enabled state.
    /// </summary>
    private void InitializePlatformShortcutHandlers()
    {
        if (deleteSelectedSessionsShortcutMenuItem is not null)
        {
            return;
        }

        deleteSelectedSessionsShortcutMenuItem = new MenuFlyoutItem { Text = "Delete Selected Sessions" };
        deleteSelectedSessionsShortcutMenuItem.KeyboardAccelerators.Add(new KeyboardAccelerator
        {
            Key = DeleteKeyInput,
            Modifiers = KeyboardAcceleratorModifiers.Shift
        });
        deleteSelectedSessionsShortcutMenuItem.Clicked += DeleteSelectedSessionsShortcutMenuItemOnClicked;

        sessionsShortcutMenuBarItem = new MenuBarItem { Text = "Sessions" };
        sessionsShortcutMenuBarItem.Add(deleteSelectedSessionsShortcutMenuItem);
        MenuBarItems.Add(sessionsShortcutMenuBarItem);

        ApplyPlatformShortcutState();
    }

    private void AttachPlatformShortcutHandlers()
    {
        InitializePlatformShortcutHandlers();
    }

    private void ApplyPlatformShortcutState()
    {
        if (deleteSelectedSessionsShortcutMenuItem is null)
        {
            return;
        }

        deleteSelectedSessionsShortcutMenuItem.IsEnabled = CanDeleteSelectedSessionsFromShortcut();
    }

    /// <summary>
    /// Clearing both fields lets the next InitializePlatformShortcutHandlers call build a fresh
    /// menu.
    /// </summary>
    private void DetachPlatformShortcutHandlers()
    {
        if (deleteSelectedSessionsShortcutMenuItem is not null)
        {
            deleteSelectedSessionsShortcutMenuItem.Clicked -= DeleteSelectedSessionsShortcutMenuItemOnClicked;
        }

        if (sessionsShortcutMenuBarItem is not null)
        {
            MenuBarItems.Remove(sessionsShortcutMenuBarItem);
        }

        deleteSelectedSessionsShortcutMenuItem = null;
        sessionsShortcutMenuBarItem = null;
    }

    /// <summary>
    /// Runs the dialog on the main thread whatever thread raised the event. The returned task is
    /// discarded.
    /// </summary>
    private void ViewModelOnStartupWarningReady(object? sender, EventArgs e)
    {
        MainThread.InvokeOnMainThreadAsync(ShowPendingStartupWarningAsync);
    }

    /// <summary>
    /// Reaching the threshold clears a manual expansion, so shrinking the window again goes
    /// compact. A manual collapse is kept.
    /// </summary>
    private void WorkspacePageOnSizeChanged(object? sender, EventArgs e)
    {
        if (Width >= CompactSidebarThreshold)
        {
            isSidebarManuallyExpanded = false;
        }

        ApplyAdaptiveLayout();
    }

    /// <summary>
    /// Returns early when the cached view is already hosted, to avoid redundant Disappearing and
    /// Appearing calls. Otherwise the old panel is notified before the swap and the new one after
    /// it.
    /// </summary>
    private void ApplyCurrentPanel(FeatureTab feature)
    {
        if (!panelViews.TryGetValue(feature, out var panelView))
        {
            panelView = CreatePanelView(feature);
            panelViews[feature] = panelView;
        }

        if (ReferenceEquals(FeaturePanelHost.Content, panelView))
        {
            return;
        }

        NotifyPanelDisappearing();
        FeaturePanelHost.Content = panelView;
        NotifyPanelAppearing();
    }

    /// <summary>
    /// Dashboard and any tab not listed fall through to DashboardPanelView.
    /// </summary>
    private View CreatePanelView(FeatureTab feature)
    {
        return feature switch
        {
            FeatureTab.Apps => new AppsPanelView(ViewModel),
            FeatureTab.Tools => new ToolsPanelView(ViewModel),
            FeatureTab.Profile => new ProfilePanelView(ViewModel),
            FeatureTab.Settings => new SettingsPanelView(ViewModel),
            _ => new DashboardPanelView(ViewModel)
        };
    }

    /// <summary>
    /// Only hosted content that implements IPanelView is notified, and an empty host is ignored.
    /// </summary>
    private void NotifyPanelAppearing()
    {
        if (FeaturePanelHost.Content is IPanelView panelView)
        {
            panelView.Appearing();
        }
    }

    private void NotifyPanelDisappearing()
    {
        if (FeaturePanelHost.Content is IPanelView panelView)
        {
            panelView.Disappearing();
        }
    }

    /// <summary>
    /// The flag check short-circuits before TryTakeStartupWarning, so a warning that arrives during
    /// a dialog stays pending for a later call. The finally block resets the flag even if the alert
    /// throws.
    /// </summary>
    private async Task ShowPendingStartupWarningAsync()
    {
        if (isShowingStartupWarning || !ViewModel.TryTakeStartupWarning(out var title, out var message))
        {
            return;
        }

        isShowingStartupWarning = true;
        try
        {
            await DialogsService.AlertAsync(title, message, cancellationToken: CancellationToken.None);
        }
        finally
        {
            isShowingStartupWarning = false;
        }
    }

    /// <summary>
    /// On failure, shows the message carried by the result. The required-update handler below
    /// differs only in the title.
    /// </summary>
    private async void DownloadUpdateButtonOnClicked(object? sender, EventArgs e)
    {
        var result = await ViewModel.Settings.OpenLatestUpdateAsync();
        if (!result.IsSuccess)
        {
            await DialogsService.AlertAsync("Unable to Open Update", result.Message, cancellationToken: CancellationToken.None);
        }
    }

    private async void DownloadRequiredUpdateButtonOnClicked(object? sender, EventArgs e)
    {
        var result = await ViewModel.Settings.OpenLatestUpdateAsync();
        if (!result.IsSuccess)
        {
            await DialogsService.AlertAsync("Unable to Open Required Update", result.Message, cancellationToken: CancellationToken.None);
        }
    }

    private async void LeadCaptureContinueButtonOnClicked(object? sender, EventArgs e)
    {
        await ViewModel.LeadCapture.SubmitAsync();
    }

    /// <summary>
    /// Submits only when CanSubmit is true, unlike the Continue button, which calls SubmitAsync
    /// directly.
    /// </summary>
    private async void LeadCapturePasswordEntryOnCompleted(object? sender, EventArgs e)
    {
        if (ViewModel.LeadCapture.CanSubmit)
        {
            await ViewModel.LeadCapture.SubmitAsync();
        }
    }

    private async void LeadCaptureResendVerificationButtonOnClicked(object? sender, EventArgs e)
    {
        await ViewModel.LeadCapture.ResendVerificationEmailAsync();
    }

    private void LeadCaptureSignUpModeButtonOnClicked(object? sender, EventArgs e)
    {
        ViewModel.LeadCapture.ShowSignUpMode();
    }

    private void LeadCaptureSignInModeButtonOnClicked(object? sender, EventArgs e)
    {
        ViewModel.LeadCapture.ShowSignInMode();
    }

    /// <summary>
    /// A null or whitespace email is replaced by a generic phrase. The dialog is marshalled to the
    /// main thread and its task is discarded.
    /// </summary>
    private void LeadCaptureOnEmailConfirmationRequested(object? sender, LeadCaptureEmailConfirmationRequestedEventArgs e)
    {
        var destination = string.IsNullOrWhiteSpace(e.Email)
            ? "your email address"
            : e.Email;

        _ = MainThread.InvokeOnMainThreadAsync(() => DialogsService.AlertAsync(
            "Confirm Your Email",
            $"We sent a confirmation link to {destination}. Open it, then return to Studio and sign in with the same email and password.",
            cancellationToken: CancellationToken.None));
    }

    private void FeedbackButtonOnTapped(object? sender, TappedEventArgs e)
    {
        ViewModel.Feedback.ShowSheet();
    }

    /// <summary>
    /// Navigates to the pairing dialog route with no arguments.
    /// </summary>
    private async void PairButtonOnTapped(object? sender, TappedEventArgs e)
    {
        await NavigateAsync(NavigationRoute.PairingDialog);
    }

    private void FeedbackCloseButtonOnClicked(object? sender, EventArgs e)
    {
        ViewModel.Feedback.HideSheet();
    }

    /// <summary>
    /// Cancel and Close both just hide the feedback sheet.
    /// </summary>
    private void FeedbackCancelButtonOnClicked(object? sender, EventArgs e)
    {
        ViewModel.Feedback.HideSheet();
    }

    private async void FeedbackSubmitButtonOnClicked(object? sender, EventArgs e)
    {
        await ViewModel.Feedback.SubmitAsync();
    }

    /// <summary>
    /// The Dashboard indicator follows HasConnectedSession, and every other item's indicator is
    /// always false.
    /// </summary>
    private void ApplySidebarState()
    {
        foreach (var pair in sidebarItemsByFeature)
        {
            pair.Value.IsSelected = pair.Key == ViewModel.SelectedFeature;
            pair.Value.IsIndicatorVisible = pair.Key == FeatureTab.Dashboard
                ? ViewModel.HasConnectedSession
                : false;
        }
    }

    /// <summary>
    /// Sets ItemsSource only when it is not already this instance, so existing item views are not
    /// regenerated. Density is then applied to the views that exist.
    /// </summary>
    private void ApplySidebarItemsState()
    {
        if (!ReferenceEquals(BindableLayout.GetItemsSource(sidebarItemsHost), SidebarItems))
        {
            BindableLayout.SetItemsSource(sidebarItemsHost, SidebarItems);
        }

        ApplySidebarItemDensity();
    }

    /// <summary>
    /// Width &gt; 0 keeps the sidebar expanded before the first layout pass. A manual collapse wins
    /// at any width. For example, width 700 without manual expansion collapses to 72.
    /// </summary>
    private void ApplyAdaptiveLayout()
    {
        var shouldUseCompactSidebar = Width > 0 && Width < CompactSidebarThreshold && !isSidebarManuallyExpanded;
        var shouldCollapseSidebar = isSidebarManuallyCollapsed || shouldUseCompactSidebar;
        // When nothing changed and column 0 already has a positive width, only the button, pair
        // and update-card styling is refreshed. Item density is not reapplied on this path.
        if (shouldCollapseSidebar == isSidebarCompact && workspaceRoot.ColumnDefinitions[0].Width.Value > 0)
        {
            ApplySidebarCollapseButtonState();
            ApplyPairButtonDensity();
            ApplyUpdateAvailableCardDensity();
            return;
        }

        isSidebarCompact = shouldCollapseSidebar;
        workspaceRoot.ColumnDefinitions[0].Width = new GridLength(shouldCollapseSidebar ? CompactSidebarWidth : ExpandedSidebarWidth);
        workspaceSidebar.Padding = shouldCollapseSidebar
            ? new Thickness(12, 24)
            : new Thickness(24, 24, 18, 24);
        sidebarBrandLockup.IsVisible = !shouldCollapseSidebar;
        ApplyPairButtonDensity();
        feedbackButton.IsVisible = !shouldCollapseSidebar;
        workspaceStatusCard.IsVisible = !shouldCollapseSidebar;
        ApplySidebarCollapseButtonState();
        ApplySidebarItemDensity();
        ApplyUpdateAvailableCardDensity();
    }

    /// <summary>
    /// When compact, header column 1 shrinks to zero and the button moves to column 0, centred. The
    /// glyph and spoken description swap to the expand action.
    /// </summary>
    private void ApplySidebarCollapseButtonState()
    {
        sidebarCollapseButton.Glyph = isSidebarCompact ? "\uE13A" : "\uE138";
        sidebarCollapseButton.SemanticDescription = isSidebarCompact ? "Expand sidebar." : "Collapse sidebar.";
        sidebarHeaderGrid.ColumnDefinitions[1].Width = isSidebarCompact ? new GridLength(0) : GridLength.Auto;
        sidebarHeaderGrid.ColumnSpacing = isSidebarCompact ? 0 : 8;
        Grid.SetColumn(sidebarCollapseButton, isSidebarCompact ? 0 : 1);
        sidebarCollapseButton.HorizontalOptions = isSidebarCompact
            ? LayoutOptions.Center
            : LayoutOptions.End;
        sidebarCollapseButton.WidthRequest = SidebarCollapseButtonSize;
        sidebarCollapseButton.HeightRequest = SidebarCollapseButtonSize;
        sidebarCollapseButton.MinimumWidthRequest = sidebarCollapseButton.WidthRequest;
        sidebarCollapseButton.MinimumHeightRequest = sidebarCollapseButton.HeightRequest;
    }

    /// <summary>
    /// Affects only WorkspaceSidebarItemView children that the bindable layout has already
    /// generated.
    /// </summary>
    private void ApplySidebarItemDensity()
    {
        foreach (var sidebarItemView in sidebarItemsHost.Children.OfType<WorkspaceSidebarItemView>())
        {
            sidebarItemView.IsCompact = isSidebarCompact;
        }
    }

    /// <summary>
    /// In compact mode the card becomes a fixed 48-unit square showing only its icon. Otherwise the
    /// -1 requests return it to unset sizing, filling the width.
    /// </summary>
    private void ApplyUpdateAvailableCardDensity()
    {
        updateAvailableCard.Padding = isSidebarCompact ? Thickness.Zero : new Thickness(12);
        updateAvailableCard.WidthRequest = isSidebarCompact ? CompactUpdateIndicatorSize : -1;
        updateAvailableCard.HeightRequest = isSidebarCompact ? CompactUpdateIndicatorSize : -1;
        updateAvailableCard.MinimumWidthRequest = updateAvailableCard.WidthRequest;
        updateAvailableCard.MinimumHeightRequest = updateAvailableCard.HeightRequest;
        updateAvailableCard.HorizontalOptions = isSidebarCompact
            ? LayoutOptions.Center
            : LayoutOptions.Fill;
        updateAvailableCollapsedIcon.IsVisible = isSidebarCompact;
        updateAvailableExpandedContent.IsVisible = !isSidebarCompact;
    }

    /// <summary>
    /// Mirrors the update card's sizing. When compact, the text column collapses to zero and the
    /// icon is centred in a star-sized first column.
    /// </summary>
    private void ApplyPairButtonDensity()
    {
        pairButton.Padding = isSidebarCompact ? Thickness.Zero : new Thickness(12);
        pairButton.WidthRequest = isSidebarCompact ? CompactUpdateIndicatorSize : -1;
        pairButton.HeightRequest = isSidebarCompact ? CompactUpdateIndicatorSize : -1;
        pairButton.MinimumWidthRequest = pairButton.WidthRequest;
        pairButton.MinimumHeightRequest = pairButton.HeightRequest;
        pairButton.HorizontalOptions = isSidebarCompact
            ? LayoutOptions.Center
            : LayoutOptions.Fill;
        pairButtonText.IsVisible = !isSidebarCompact;
        pairButtonGrid.ColumnSpacing = isSidebarCompact ? 0 : 10;
        pairButtonGrid.ColumnDefinitions[0].Width = isSidebarCompact
            ? GridLength.Star
            : GridLength.Auto;
        pairButtonGrid.ColumnDefinitions[1].Width = isSidebarCompact
            ? new GridLength(0)
            : GridLength.Star;
        pairButtonIcon.HorizontalOptions = isSidebarCompact
            ? LayoutOptions.Center
            : LayoutOptions.Start;
    }

    /// <summary>
    /// From compact, sets a manual expansion that overrides the width rule; otherwise sets a manual
    /// collapse. For example, at width 700 a click while compact makes ApplyAdaptiveLayout choose
    /// the 232 width.
    /// </summary>
    private void WorkspaceSidebarCollapseButtonOnClicked(object? sender, EventArgs e)
    {
        if (isSidebarCompact)
        {
            isSidebarManuallyCollapsed = false;
            isSidebarManuallyExpanded = true;
        }
        else
        {
            isSidebarManuallyCollapsed = true;
            isSidebarManuallyExpanded = false;
        }

        ApplyAdaptiveLayout();
    }
}
