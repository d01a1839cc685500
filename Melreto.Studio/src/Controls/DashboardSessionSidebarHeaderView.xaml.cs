/*
 * A sidebar header view copies eight bindable properties onto the named controls from its XAML and
 * turns four button clicks into plain events. Every property shares one change callback, which
 * reruns ApplyState, so any single change rewrites the whole header rather than one control. The
 * constructor must call InitializeComponent before ApplyState, because ApplyState writes to the
 * child controls that it creates. The explicit ApplyState call is also needed because a bindable
 * property's default value never fires its propertyChanged callback. The host sets the mode and
 * filter properties and subscribes to the events, and the view keeps no other state of its own.
 */
using System;
using Microsoft.Maui.Controls;

namespace Melreto.Studio.Controls;

internal sealed partial class DashboardSessionSidebarHeaderView : ContentView
{
    public DashboardSessionSidebarHeaderView()
    {
        InitializeComponent();
        ApplyState();
    }

    /// <summary>
    /// These events fire only from the click handlers at the bottom, each with this view as sender
    /// and EventArgs.Empty; with no subscribers, a click does nothing.
    /// </summary>
    public event EventHandler? FilterRequested;
    public event EventHandler? ClearFiltersRequested;
    public event EventHandler? RefreshSharedSessionsRequested;
    public event EventHandler? OpenPortalRequested;

    public static readonly BindableProperty TitleTextProperty =
        BindableProperty.Create(
            nameof(TitleText),
            typeof(string),
            typeof(DashboardSessionSidebarHeaderView),
            string.Empty,
            propertyChanged: HandleStatePropertyChanged);

    public static readonly BindableProperty StatusTextProperty =
        BindableProperty.Create(
            nameof(StatusText),
            typeof(string),
            typeof(DashboardSessionSidebarHeaderView),
            string.Empty,
            propertyChanged: HandleStatePropertyChanged);

    /// <summary>
    /// The two mode flags are independent, and nothing forces exactly one to be true: both true
    /// shows the local actions and the team buttons together, and both false hides them all.
    /// </summary>
    public static readonly BindableProperty IsLocalSessionsModeProperty =
        BindableProperty.Create(
            nameof(IsLocalSessionsMode),
            typeof(bool),
            typeof(DashboardSessionSidebarHeaderView),
            true,
            propertyChanged: HandleStatePropertyChanged);

    public static readonly BindableProperty IsTeamSessionsModeProperty =
        BindableProperty.Create(
            nameof(IsTeamSessionsMode),
            typeof(bool),
            typeof(DashboardSessionSidebarHeaderView),
            false,
            propertyChanged: HandleStatePropertyChanged);

    /// <summary>
    /// This one flag controls both the filter badge and the clear-filters button, so the count text
    /// can be set while its badge is still hidden.
    /// </summary>
    public static readonly BindableProperty HasActiveFiltersProperty =
        BindableProperty.Create(
            nameof(HasActiveFilters),
            typeof(bool),
            typeof(DashboardSessionSidebarHeaderView),
            false,
            propertyChanged: HandleStatePropertyChanged);

    public static readonly BindableProperty ActiveFilterCountTextProperty =
        BindableProperty.Create(
            nameof(ActiveFilterCountText),
            typeof(string),
            typeof(DashboardSessionSidebarHeaderView),
            string.Empty,
            propertyChanged: HandleStatePropertyChanged);

    public static readonly BindableProperty FilterButtonSemanticDescriptionProperty =
        BindableProperty.Create(
            nameof(FilterButtonSemanticDescription),
            typeof(string),
            typeof(DashboardSessionSidebarHeaderView),
            string.Empty,
            propertyChanged: HandleStatePropertyChanged);

    /// <summary>
    /// This flag only enables the refresh button; IsTeamSessionsMode decides whether it is visible,
    /// so true here while in local mode still leaves the button hidden.
    /// </summary>
    public static readonly BindableProperty CanRefreshSharedSessionsProperty =
        BindableProperty.Create(
            nameof(CanRefreshSharedSessions),
            typeof(bool),
            typeof(DashboardSessionSidebarHeaderView),
            false,
            propertyChanged: HandleStatePropertyChanged);

    public string TitleText
    {
        get => (string)GetValue(TitleTextProperty);
        set => SetValue(TitleTextProperty, value);
    }

    public string StatusText
    {
        get => (string)GetValue(StatusTextProperty);
        set => SetValue(StatusTextProperty, value);
    }

    public bool IsLocalSessionsMode
    {
        get => (bool)GetValue(IsLocalSessionsModeProperty);
        set => SetValue(IsLocalSessionsModeProperty, value);
    }

    public bool IsTeamSessionsMode
    {
        get => (bool)GetValue(IsTeamSessionsModeProperty);
        set => SetValue(IsTeamSessionsModeProperty, value);
    }

    public bool HasActiveFilters
    {
        get => (bool)GetValue(HasActiveFiltersProperty);
        set => SetValue(HasActiveFiltersProperty, value);
    }

    public string ActiveFilterCountText
    {
        get => (string)GetValue(ActiveFilterCountTextProperty);
        set => SetValue(ActiveFilterCountTextProperty, value);
    }

    public string FilterButtonSemanticDescription
    {
        get => (string)GetValue(FilterButtonSemanticDescriptionProperty);
        set => SetValue(FilterButtonSemanticDescriptionProperty, value);
    }

    public bool CanRefreshSharedSessions
    {
        get => (bool)GetValue(CanRefreshSharedSessionsProperty);
        set => SetValue(CanRefreshSharedSessionsProperty, value);
    }

    /// <summary>
    /// The cast holds because every property above is registered with this class as its declaring
    /// type.
    /// </summary>
    private static void HandleStatePropertyChanged(BindableObject bindable, object? oldValue, object? newValue)
    {
        ((DashboardSessionSidebarHeaderView)bindable).ApplyState();
    }

    private void ApplyState()
    {
        // A binding can still push null into a string property, so each text falls back to an
        // empty string rather than handing null to the label.
        titleLabel.Text = TitleText ?? string.Empty;
        statusLabel.Text = StatusText ?? string.Empty;
        localActionsHost.IsVisible = IsLocalSessionsMode;
        filterBadge.IsVisible = HasActiveFilters;
        filterCountLabel.Text = ActiveFilterCountText ?? string.Empty;
        clearFiltersButton.IsVisible = HasActiveFilters;
        // A null, empty or whitespace-only description such as "  " falls back to the built-in
        // text, while a value such as "2 filters active" is used unchanged.
        filterButton.SemanticDescription = string.IsNullOrWhiteSpace(FilterButtonSemanticDescription)
            ? "Open session filters."
            : FilterButtonSemanticDescription;
        refreshSharedSessionsButton.IsVisible = IsTeamSessionsMode;
        refreshSharedSessionsButton.IsEnabled = CanRefreshSharedSessions;
        openPortalButton.IsVisible = IsTeamSessionsMode;
    }

    /// <summary>
    /// Each handler passes this view, not the clicked button, as the sender, so subscribers can
    /// tell which header raised the request.
    /// </summary>
    private void HandleFilterButtonClicked(object? sender, EventArgs e)
    {
        FilterRequested?.Invoke(this, EventArgs.Empty);
    }

    private void HandleClearFiltersButtonClicked(object? sender, EventArgs e)
    {
        ClearFiltersRequested?.Invoke(this, EventArgs.Empty);
    }

    private void HandleRefreshSharedSessionsButtonClicked(object? sender, EventArgs e)
    {
        RefreshSharedSessionsRequested?.Invoke(this, EventArgs.Empty);
    }

    private void HandleOpenPortalButtonClicked(object? sender, EventArgs e)
    {
        OpenPortalRequested?.Invoke(this, EventArgs.Empty);
    }
}
