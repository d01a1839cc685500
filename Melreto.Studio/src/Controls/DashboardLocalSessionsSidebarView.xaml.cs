/*
 * Lays out session groups through a bindable layout and turns primary or secondary taps on session
 * rows into events that carry the row's SessionViewModel. It holds no selection state of its own.
 */
using System.Collections;
using Melreto.Studio.ViewModels;

namespace Melreto.Studio.Controls;

/// <summary>
/// The dashboard's local sessions in their groups; a tap or secondary tap on a session is raised
/// for the host, which decides selection and navigation.
/// </summary>
internal sealed partial class DashboardLocalSessionsSidebarView : ContentView
{
    public static readonly BindableProperty GroupsProperty = BindableProperty.Create(
        nameof(Groups), typeof(IEnumerable), typeof(DashboardLocalSessionsSidebarView),
        propertyChanged: (bindable, _, newValue) => BindableLayout.SetItemsSource(((DashboardLocalSessionsSidebarView)bindable).groupsHost, (IEnumerable?)newValue));

    public DashboardLocalSessionsSidebarView()
    {
        InitializeComponent();
    }

    public event EventHandler<DashboardSessionRequestedEventArgs>? SessionPrimaryTapped;

    public event EventHandler<DashboardSessionRequestedEventArgs>? SessionSecondaryTapped;

    public IEnumerable? Groups { get => (IEnumerable?)GetValue(GroupsProperty); set => SetValue(GroupsProperty, value); }

    private void SessionOnPrimaryTapped(object? sender, TappedEventArgs e) => Raise(SessionPrimaryTapped, sender);

    private void SessionOnSecondaryTapped(object? sender, TappedEventArgs e) => Raise(SessionSecondaryTapped, sender);

    private void Raise(EventHandler<DashboardSessionRequestedEventArgs>? handler, object? sender)
    {
        // A sender whose binding context is not a SessionViewModel raises nothing.
        if (sender is BindableObject { BindingContext: SessionViewModel session })
        {
            handler?.Invoke(this, new DashboardSessionRequestedEventArgs(session));
        }
    }
}
