/*
 * Turns the team picker, the search submit, the archived checkbox and the per-session taps,
 * double-taps and buttons into events for the host. Session events carry the
 * SharedSessionViewModel bound to the control that fired them. It keeps no state, so the host
 * reads the filters and loads the sessions.
 */
using Melreto.Studio.ViewModels;

namespace Melreto.Studio.Controls;

/// <summary>
/// The team's cloud sessions with the team, search and archive filters; every choice and session
/// action is raised for the host, which talks to the cloud.
/// </summary>
internal sealed partial class DashboardTeamSessionsSidebarView : ContentView
{
    public DashboardTeamSessionsSidebarView()
    {
        InitializeComponent();
    }

    public event EventHandler? SearchSubmitted;

    public event EventHandler? SelectedTeamChanged;

    public event EventHandler? IncludeArchivedChanged;

    public event EventHandler<DashboardSharedSessionRequestedEventArgs>? SharedSessionSelected;

    public event EventHandler<DashboardSharedSessionRequestedEventArgs>? SharedSessionOpenRequested;

    public event EventHandler<DashboardSharedSessionRequestedEventArgs>? SharedSessionOpenInBrowserRequested;

    public event EventHandler<DashboardSharedSessionRequestedEventArgs>? SharedSessionArchiveRequested;

    public event EventHandler<DashboardSharedSessionRequestedEventArgs>? SharedSessionDeleteRequested;

    /// <summary>
    /// None of the filter events carries the new value; handlers get EventArgs.Empty.
    /// </summary>
    private void TeamPickerOnSelectedIndexChanged(object? sender, EventArgs e) => SelectedTeamChanged?.Invoke(this, EventArgs.Empty);

    private void SearchBarOnSearchButtonPressed(object? sender, EventArgs e) => SearchSubmitted?.Invoke(this, EventArgs.Empty);

    private void IncludeArchivedOnCheckedChanged(object? sender, CheckedChangedEventArgs e) => IncludeArchivedChanged?.Invoke(this, EventArgs.Empty);

    private void SharedSessionOnTapped(object? sender, TappedEventArgs e) => Raise(SharedSessionSelected, sender);

    /// <summary>
    /// A double-tap opens the session, while a single tap only selects it.
    /// </summary>
    private void SharedSessionOnDoubleTapped(object? sender, TappedEventArgs e) => Raise(SharedSessionOpenRequested, sender);

    /// <summary>
    /// The button's binding context must be the shared session for anything to be raised.
    /// </summary>
    private void OpenInBrowserButtonOnClicked(object? sender, EventArgs e) => Raise(SharedSessionOpenInBrowserRequested, sender);

    private void ArchiveButtonOnClicked(object? sender, EventArgs e) => Raise(SharedSessionArchiveRequested, sender);

    private void DeleteButtonOnClicked(object? sender, EventArgs e) => Raise(SharedSessionDeleteRequested, sender);

    private void Raise(EventHandler<DashboardSharedSessionRequestedEventArgs>? handler, object? sender)
    {
        // Any other binding context, including none, raises nothing.
        if (sender is BindableObject { BindingContext: SharedSessionViewModel sharedSession })
        {
            handler?.Invoke(this, new DashboardSharedSessionRequestedEventArgs(sharedSession));
        }
    }
}
