/*
 * A two-button toggle between the Local and Team session sidebar modes. The Mode bindable property
 * drives the look: every change, whether set in code or through its default two-way binding,
 * restyles both buttons so exactly one appears selected. Button clicks do not change Mode
 * themselves. They only raise ModeRequested with the chosen mode, so the selection changes only
 * when a listener updates Mode.
 */
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using Melreto.Studio.ViewModels;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Graphics;

namespace Melreto.Studio.Controls;

internal sealed class DashboardSessionSidebarModeRequestedEventArgs : EventArgs
{
    public DashboardSessionSidebarModeRequestedEventArgs(DashboardSessionSidebarMode mode)
    {
        Mode = mode;
    }

    public DashboardSessionSidebarMode Mode { get; }
}

internal sealed partial class DashboardSessionSidebarModeSelectorView : ContentView
{
    /// <summary>
    /// Defaults to Local. The change callback keeps the button styling in sync with whatever value
    /// arrives.
    /// </summary>
    public static readonly BindableProperty ModeProperty =
        BindableProperty.Create(nameof(Mode), typeof(DashboardSessionSidebarMode), typeof(DashboardSessionSidebarModeSelectorView),
            DashboardSessionSidebarMode.Local, BindingMode.TwoWay, propertyChanged: HandleStatePropertyChanged);

    public DashboardSessionSidebarModeSelectorView()
    {
        InitializeComponent();
        // Must follow InitializeComponent because it uses the named buttons. The property-changed
        // callback does not fire for the default value, so this call styles the initial Local
        // selection.
        ApplyState();
    }

    public event EventHandler<DashboardSessionSidebarModeRequestedEventArgs>? ModeRequested;

    public DashboardSessionSidebarMode Mode
    {
        get => (DashboardSessionSidebarMode)GetValue(ModeProperty);
        set => SetValue(ModeProperty, value);
    }

    private static void HandleStatePropertyChanged(
        BindableObject bindable,
        object oldValue,
        object newValue)
    {
        ((DashboardSessionSidebarModeSelectorView)bindable).ApplyState();
    }

    private void ApplyState()
    {
        ApplyModeButtonState(localSessionsButton, Mode == DashboardSessionSidebarMode.Local);
        ApplyModeButtonState(teamSessionsButton, Mode == DashboardSessionSidebarMode.Team);
    }

    /// <summary>
    /// A selected button takes its background and text colours from theme resources. An unselected
    /// one gets a fixed transparent background, while its text still follows the TextSecondary
    /// resource.
    /// </summary>
    private static void ApplyModeButtonState(TextButtonView button, bool isSelected)
    {
        if (isSelected)
        {
            button.SetDynamicResource(BackgroundColorProperty, "ActionBackground");
            button.SetDynamicResource(TextButtonView.TextColorProperty, "ActionInfoForeground");
            return;
        }

        button.BackgroundColor = Colors.Transparent;
        button.SetDynamicResource(TextButtonView.TextColorProperty, "TextSecondary");
    }

    private void HandleLocalSessionsButtonClicked(object? sender, EventArgs e)
    {
        // Raising the event does not set Mode. Clicking Local while Team is shown changes nothing
        // until a handler assigns Mode.
        ModeRequested?.Invoke(this, new DashboardSessionSidebarModeRequestedEventArgs(DashboardSessionSidebarMode.Local));
    }

    private void HandleTeamSessionsButtonClicked(object? sender, EventArgs e)
    {
        ModeRequested?.Invoke(this, new DashboardSessionSidebarModeRequestedEventArgs(DashboardSessionSidebarMode.Team));
    }
}
