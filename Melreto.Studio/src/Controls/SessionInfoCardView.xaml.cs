using System.ComponentModel;
using Melreto.Studio.ViewModels;

namespace Melreto.Studio.Controls;

/// <summary>
/// A session's identity, device, timing and storage at a glance, with the copy, storage and
/// properties actions its host handles.
/// </summary>
internal sealed partial class SessionInfoCardView : ContentView
{
    public static readonly BindableProperty SessionProperty = BindableProperty.Create(
        nameof(Session), typeof(SessionViewModel), typeof(SessionInfoCardView), propertyChanged: OnSessionChanged);

    public SessionInfoCardView()
    {
        InitializeComponent();
    }

    public event EventHandler? CopyDetailsRequested;

    public event EventHandler? StorageBreakdownRequested;

    public event EventHandler? ViewPropertiesRequested;

    public SessionViewModel? Session { get => (SessionViewModel?)GetValue(SessionProperty); set => SetValue(SessionProperty, value); }

    /// <summary>
    /// The handler moves from the old session to the new one, so only the bound session updates the
    /// labels. ApplyState then runs even for a null session, which blanks every label.
    /// </summary>
    private static void OnSessionChanged(BindableObject bindable, object? oldValue, object? newValue)
    {
        var card = (SessionInfoCardView)bindable;
        if (oldValue is SessionViewModel oldSession)
        {
            oldSession.PropertyChanged -= card.SessionOnPropertyChanged;
        }

        if (newValue is SessionViewModel newSession)
        {
            newSession.PropertyChanged += card.SessionOnPropertyChanged;
        }

        card.ApplyState();
    }

    private void SessionOnPropertyChanged(object? sender, PropertyChangedEventArgs e) => ApplyState();

    private void ApplyState()
    {
        var session = Session;
        titleLabel.Text = session?.DisplayTitle ?? string.Empty;
        appIdentityLabel.Text = session?.AppIdentityDisplay ?? string.Empty;
        // With a session, both parts and the separator are always written, so an empty part still
        // leaves the " · " in the label.
        deviceLabel.Text = session is null ? string.Empty : $"{session.OperatingSystemDisplay} · {session.DeviceProfileSummary}";
        timingLabel.Text = session is null ? string.Empty : $"{session.CreatedDisplay} · {session.DurationDisplay}";
        storageLabel.Text = session?.CacheSizeDisplay ?? string.Empty;
    }

    /// <summary>
    /// The three events carry no data. A host reads Session itself to act on the card's current
    /// session.
    /// </summary>
    private void CopyDetailsButtonOnClicked(object? sender, EventArgs e) => CopyDetailsRequested?.Invoke(this, EventArgs.Empty);

    private void StorageBreakdownButtonOnClicked(object? sender, EventArgs e) => StorageBreakdownRequested?.Invoke(this, EventArgs.Empty);

    private void ViewPropertiesButtonOnClicked(object? sender, EventArgs e) => ViewPropertiesRequested?.Invoke(this, EventArgs.Empty);
}
