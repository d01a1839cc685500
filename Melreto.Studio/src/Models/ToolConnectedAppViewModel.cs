/*
 * Holds the display state of one connected app for data binding. The session and app identifiers
 * are fixed at initialization, while the name, status, device and icon text stay mutable, and an
 * updated copy can be pushed into them through Apply. Every setter ignores a value equal by
 * ordinal comparison; otherwise it raises change notifications, including ones for the computed
 * StatusSummary and HasIconImagePath properties that depend on it.
 */
using Melreto.Studio.Mvvm;
using Microsoft.Maui;

namespace Melreto.Studio.Models;

internal sealed class ToolConnectedAppViewModel : BaseViewModel
{
    private readonly string sessionId;
    private readonly string applicationId;
    private string displayName;
    private string clientName;
    private string status;
    private string appStateDisplay;
    private string deviceSummary;
    private string iconGlyph;
    private string iconImagePath;
    private bool isSelected;

    /// <summary>
    /// Init-only and required, so the value is fixed once the object initializer runs, and the
    /// notification raised here can fire only during that initialization.
    /// </summary>
    public required string SessionId
    {
        get => sessionId;
        init
        {
            if (string.Equals(sessionId, value, StringComparison.Ordinal))
                return;
            sessionId = value;
            OnPropertyChanged(nameof(SessionId));
        }
    }

    public required string AppId
    {
        get => applicationId;
        init
        {
            if (string.Equals(applicationId, value, StringComparison.Ordinal))
                return;
            applicationId = value;
            OnPropertyChanged(nameof(AppId));
        }
    }

    public required string DisplayName
    {
        get => displayName;
        set
        {
            if (string.Equals(displayName, value, StringComparison.Ordinal))
                return;
            displayName = value;
            OnPropertyChanged(nameof(DisplayName));
        }
    }

    public required string ClientName
    {
        get => clientName;
        set
        {
            if (string.Equals(clientName, value, StringComparison.Ordinal))
                return;
            clientName = value;
            // StatusSummary is built from ClientName, Status and AppStateDisplay, so each of those
            // setters also announces it; without this, bound summary text would go stale.
            OnPropertyChanged(nameof(StatusSummary));
            OnPropertyChanged(nameof(ClientName));
        }
    }

    public required string Status
    {
        get => status;
        set
        {
            if (string.Equals(status, value, StringComparison.Ordinal))
                return;
            status = value;
            OnPropertyChanged(nameof(StatusSummary));
            OnPropertyChanged(nameof(Status));
        }
    }

    public required string AppStateDisplay
    {
        get => appStateDisplay;
        set
        {
            if (string.Equals(appStateDisplay, value, StringComparison.Ordinal))
                return;
            appStateDisplay = value;
            OnPropertyChanged(nameof(StatusSummary));
            OnPropertyChanged(nameof(AppStateDisplay));
        }
    }

    public required string DeviceSummary
    {
        get => deviceSummary;
        set
        {
            if (string.Equals(deviceSummary, value, StringComparison.Ordinal))
                return;
            deviceSummary = value;
            OnPropertyChanged(nameof(DeviceSummary));
        }
    }

    public required string IconGlyph
    {
        get => iconGlyph;
        set
        {
            if (string.Equals(iconGlyph, value, StringComparison.Ordinal))
                return;
            iconGlyph = value;
            OnPropertyChanged(nameof(IconGlyph));
        }
    }

    /// <summary>
    /// Not required, unlike the other display strings, so it may stay unset, in which case
    /// HasIconImagePath reports false.
    /// </summary>
    public string IconImagePath
    {
        get => iconImagePath;
        set
        {
            if (string.Equals(iconImagePath, value, StringComparison.Ordinal))
                return;
            iconImagePath = value;
            // HasIconImagePath is derived from this value, so its change is announced too.
            OnPropertyChanged(nameof(HasIconImagePath));
            OnPropertyChanged(nameof(IconImagePath));
        }
    }

    /// <summary>
    /// Combines three fields into one line. For example, ClientName "cli", Status "Connected" and
    /// AppStateDisplay "Foreground" give "cli · Connected · App Foreground".
    /// </summary>
    public string StatusSummary =>
        $"{ClientName} · {Status} · App {AppStateDisplay}";

    public bool HasIconImagePath =>
        !string.IsNullOrWhiteSpace(IconImagePath);

    /// <summary>
    /// Selection is local view state: Apply does not copy it, so pushing in an updated copy keeps
    /// the current selection.
    /// </summary>
    public bool IsSelected
    {
        get => isSelected;
        set
        {
            if (isSelected == value)
                return;
            isSelected = value;
            OnPropertyChanged(nameof(IsSelected));
        }
    }

    /// <summary>
    /// Copies the mutable display fields from another instance. SessionId and AppId are init-only
    /// and IsSelected is left alone. Because each setter skips equal values, only fields that
    /// actually differ raise notifications.
    /// </summary>
    public void Apply(ToolConnectedAppViewModel app)
    {
        ArgumentNullException.ThrowIfNull(app);

        DisplayName = app.DisplayName;
        ClientName = app.ClientName;
        Status = app.Status;
        AppStateDisplay = app.AppStateDisplay;
        DeviceSummary = app.DeviceSummary;
        IconGlyph = app.IconGlyph;
        IconImagePath = app.IconImagePath;
    }
}
