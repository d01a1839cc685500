/*
 * Shows the bound session's title, app identity and delete state, and keeps them current by
 * listening to the session's PropertyChanged. The sidebar, info, export and delete buttons are
 * forwarded as parameterless events, so the host decides what each one does.
 */
using System.ComponentModel;
using Melreto.Studio.ViewModels;

namespace Melreto.Studio.Controls;

/// <summary>
/// The title row of the dashboard's session detail: the sessions-list toggle, the session's title
/// and the info, export and delete actions its host handles.
/// </summary>
internal sealed partial class DashboardSelectedSessionHeaderView : ContentView
{
    public static readonly BindableProperty SessionProperty = BindableProperty.Create(
        nameof(Session), typeof(SessionViewModel), typeof(DashboardSelectedSessionHeaderView), propertyChanged: OnSessionChanged);

    public DashboardSelectedSessionHeaderView()
    {
        InitializeComponent();
    }

    public event EventHandler? SidebarToggleRequested;

    public event EventHandler? SessionInfoToggleRequested;

    public event EventHandler? ExportRequested;

    public event EventHandler? DeleteRequested;

    public SessionViewModel? Session { get => (SessionViewModel?)GetValue(SessionProperty); set => SetValue(SessionProperty, value); }

    /// <summary>
    /// Plain pass-through properties to sidebarToggleButton, so they can be set from code but are
    /// not bindable.
    /// </summary>
    public string SidebarToggleGlyph { get => sidebarToggleButton.Glyph; set => sidebarToggleButton.Glyph = value; }

    public string SidebarToggleSemanticDescription { get => sidebarToggleButton.SemanticDescription; set => sidebarToggleButton.SemanticDescription = value; }

    /// <summary>
    /// Moves the PropertyChanged subscription from the old session to the new one, so a replaced
    /// session no longer updates this header, then refreshes once for the new value.
    /// </summary>
    private static void OnSessionChanged(BindableObject bindable, object? oldValue, object? newValue)
    {
        var header = (DashboardSelectedSessionHeaderView)bindable;
        if (oldValue is SessionViewModel oldSession)
        {
            oldSession.PropertyChanged -= header.SessionOnPropertyChanged;
        }

        if (newValue is SessionViewModel newSession)
        {
            newSession.PropertyChanged += header.SessionOnPropertyChanged;
        }

        header.ApplyState();
    }

    /// <summary>
    /// Any property change refreshes all three values, whatever its name.
    /// </summary>
    private void SessionOnPropertyChanged(object? sender, PropertyChangedEventArgs e) => ApplyState();

    private void ApplyState()
    {
        // With no session, title and subtitle become empty strings.
        titleLabel.Text = Session?.DisplayTitle ?? string.Empty;
        subtitleLabel.Text = Session?.AppIdentityDisplay ?? string.Empty;
        // Delete is enabled only for a session that is not live; with no session it is disabled.
        deleteButton.IsEnabled = Session is { IsLive: false };
    }

    private void SidebarToggleButtonOnClicked(object? sender, EventArgs e) => SidebarToggleRequested?.Invoke(this, EventArgs.Empty);

    private void InfoButtonOnClicked(object? sender, EventArgs e) => SessionInfoToggleRequested?.Invoke(this, EventArgs.Empty);

    private void ExportButtonOnClicked(object? sender, EventArgs e) => ExportRequested?.Invoke(this, EventArgs.Empty);

    private void DeleteButtonOnClicked(object? sender, EventArgs e) => DeleteRequested?.Invoke(this, EventArgs.Empty);
}
