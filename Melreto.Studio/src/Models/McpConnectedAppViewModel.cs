/*
 * Keeps the UI state of one connected gateway session: SessionId and AppId are fixed at creation,
 * and the display values can be rewritten later, one by one or all together through Apply. Setters
 * skip unchanged values. They raise PropertyChanged for themselves and for the derived
 * StatusSummary and HasIconImagePath that read them, so bindings to those values refresh too.
 * IsSelected is separate list state that Apply leaves alone.
 */
using System;
using Melreto.Studio.Mvvm;

namespace Melreto.Studio.Models;

/// <summary>
/// Represents one connected MCP gateway session shown in the UI.
/// </summary>
internal sealed class McpConnectedAppViewModel : BaseViewModel
{
    /// <summary>
    /// The identity fields are written only through init accessors. The remaining fields stay
    /// writable so refreshed data can be applied to the same instance.
    /// </summary>
    readonly string sessionId;
    readonly string appId;
    string displayName;
    string clientName;
    string status;
    string appStateDisplay;
    string deviceSummary;
    string iconGlyph;
    string? iconImagePath;
    bool isSelected;

    public required string SessionId
    {
        get => sessionId;
        init
        {
            if (string.Equals(sessionId, value, StringComparison.Ordinal))
            {
                return;
            }

            sessionId = value;
            OnPropertyChanged();
        }
    }

    public required string AppId
    {
        get => appId;
        init
        {
            if (string.Equals(appId, value, StringComparison.Ordinal))
            {
                return;
            }

            appId = value;
            OnPropertyChanged();
        }
    }

    public required string DisplayName
    {
        get => displayName;
        set
        {
            if (string.Equals(displayName, value, StringComparison.Ordinal))
            {
                return;
            }

            displayName = value;
            OnPropertyChanged();
        }
    }

    public required string ClientName
    {
        get => clientName;
        set
        {
            if (string.Equals(clientName, value, StringComparison.Ordinal))
            {
                return;
            }

            clientName = value;
            // StatusSummary embeds this value, so bindings to it need the notice as well.
            OnPropertyChanged(nameof(StatusSummary));
            OnPropertyChanged();
        }
    }

    public required string Status
    {
        get => status;
        set
        {
            if (string.Equals(status, value, StringComparison.Ordinal))
            {
                return;
            }

            status = value;
            OnPropertyChanged(nameof(StatusSummary));
            OnPropertyChanged();
        }
    }

    public required string AppStateDisplay
    {
        get => appStateDisplay;
        set
        {
            if (string.Equals(appStateDisplay, value, StringComparison.Ordinal))
            {
                return;
            }

            appStateDisplay = value;
            OnPropertyChanged(nameof(StatusSummary));
            OnPropertyChanged();
        }
    }

    public required string DeviceSummary
    {
        get => deviceSummary;
        set
        {
            if (string.Equals(deviceSummary, value, StringComparison.Ordinal))
            {
                return;
            }

            deviceSummary = value;
            OnPropertyChanged();
        }
    }

    public required string IconGlyph
    {
        get => iconGlyph;
        set
        {
            if (string.Equals(iconGlyph, value, StringComparison.Ordinal))
            {
                return;
            }

            iconGlyph = value;
            OnPropertyChanged();
        }
    }

    public string? IconImagePath
    {
        get => iconImagePath;
        set
        {
            if (string.Equals(iconImagePath, value, StringComparison.Ordinal))
            {
                return;
            }

            iconImagePath = value;
            // HasIconImagePath is computed from this path, so it is notified too.
            OnPropertyChanged(nameof(HasIconImagePath));
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Example: ClientName "cli", Status "Connected" and AppStateDisplay "Running" give "cli ·
    /// Connected · App Running".
    /// </summary>
    public string StatusSummary => $"{ClientName} · {Status} · App {AppStateDisplay}";

    /// <summary>
    /// False for null, empty or whitespace-only paths.
    /// </summary>
    public bool HasIconImagePath => !string.IsNullOrWhiteSpace(IconImagePath);

    /// <summary>
    /// Copies every mutable display value from another instance and keeps this instance's
    /// SessionId, AppId and IsSelected. Each setter ignores equal values, so only the properties
    /// that actually differ raise change notifications. Throws ArgumentNullException when app is
    /// null.
    /// </summary>
    public void Apply(McpConnectedAppViewModel app)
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

    public bool IsSelected
    {
        get => isSelected;
        set
        {
            if (isSelected == value)
            {
                return;
            }

            isSelected = value;
            OnPropertyChanged();
        }
    }
}
