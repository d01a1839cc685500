using System;
using Melreto.Studio.Mvvm;

namespace Melreto.Studio.ViewModels;

/// <summary>
/// Represents one app config item in the config picker.
/// </summary>
internal sealed class ConfigItemViewModel : BaseViewModel
{
    /// <summary>
    /// These are initialized through the required init accessors, so the null-forgiving defaults
    /// are replaced before use.
    /// </summary>
    private string _configId = null!;
    private string _appId = null!;
    private string _appName = null!;
    private string _configJson = null!;
    private string? _compactCode;
    private string? _sourceKind;
    private string? _sourceTeamName;
    private DateTimeOffset _issuedAtUtc;
    private DateTimeOffset _expiresAtUtc;
    private bool _isConsumed;
    private bool _isSelected;

    /// <summary>
    /// Gets or initializes the config id.
    /// </summary>
    public required string ConfigId
    {
        get => _configId;
        init
        {
            // The change checks keep object-initializer assignments from raising notifications
            // when the value is unchanged.
            if (string.Equals(_configId, value, StringComparison.Ordinal))
            {
                return;
            }

            _configId = value;
            // Summary embeds this value, so its dependents are notified before the property
            // itself.
            OnPropertyChanged(nameof(Summary));
            OnPropertyChanged(nameof(ConfigId));
        }
    }

    /// <summary>
    /// Gets or initializes the app id.
    /// </summary>
    public required string AppId
    {
        get => _appId;
        init
        {
            if (string.Equals(_appId, value, StringComparison.Ordinal))
            {
                return;
            }

            _appId = value;
            OnPropertyChanged(nameof(Summary));
            OnPropertyChanged(nameof(AppId));
        }
    }

    /// <summary>
    /// Gets or initializes the app name.
    /// </summary>
    public required string AppName
    {
        get => _appName;
        init
        {
            if (string.Equals(_appName, value, StringComparison.Ordinal))
            {
                return;
            }

            _appName = value;
            OnPropertyChanged(nameof(Summary));
            OnPropertyChanged(nameof(AppName));
        }
    }

    /// <summary>
    /// Gets or initializes the config JSON payload.
    /// </summary>
    public required string ConfigJson
    {
        get => _configJson;
        init
        {
            if (string.Equals(_configJson, value, StringComparison.Ordinal))
            {
                return;
            }

            _configJson = value;
            // Export availability depends on either the JSON or the compact code being non-blank.
            OnPropertyChanged(nameof(CanExportJsonFile));
            OnPropertyChanged(nameof(ConfigJson));
        }
    }

    /// <summary>
    /// Gets or initializes the compact verification code.
    /// </summary>
    public string? CompactCode
    {
        get => _compactCode;
        init
        {
            if (string.Equals(_compactCode, value, StringComparison.Ordinal))
            {
                return;
            }

            _compactCode = value;
            OnPropertyChanged(nameof(CanExportJsonFile));
            OnPropertyChanged(nameof(CompactCode));
        }
    }

    /// <summary>
    /// Gets or initializes the config source kind.
    /// </summary>
    public string? SourceKind
    {
        get => _sourceKind;
        init
        {
            if (string.Equals(_sourceKind, value, StringComparison.Ordinal))
            {
                return;
            }

            _sourceKind = value;
            // SourceKind drives IsTeamSynced, IsLocalConfig, Status and Summary, so all of them
            // are notified.
            OnPropertyChanged(nameof(IsTeamSynced));
            OnPropertyChanged(nameof(IsLocalConfig));
            OnPropertyChanged(nameof(Status));
            OnPropertyChanged(nameof(Summary));
            OnPropertyChanged(nameof(SourceKind));
        }
    }

    /// <summary>
    /// Gets or initializes the source team name for team-synced profiles.
    /// </summary>
    public string? SourceTeamName
    {
        get => _sourceTeamName;
        init
        {
            if (string.Equals(_sourceTeamName, value, StringComparison.Ordinal))
            {
                return;
            }

            // The team name appears in no derived text, so only this property is notified.
            _sourceTeamName = value;
            OnPropertyChanged(nameof(SourceTeamName));
        }
    }

    /// <summary>
    /// Gets or initializes the config issue time in UTC.
    /// </summary>
    public required DateTimeOffset IssuedAtUtc
    {
        get => _issuedAtUtc;
        init
        {
            // DateTimeOffset.Equals compares the instant, so two equal times with different
            // offsets count as unchanged.
            if (DateTimeOffset.Equals(_issuedAtUtc, value))
            {
                return;
            }

            _issuedAtUtc = value;
            OnPropertyChanged(nameof(IssuedAtUtc));
        }
    }

    /// <summary>
    /// Gets or initializes the config expiration time in UTC.
    /// </summary>
    public required DateTimeOffset ExpiresAtUtc
    {
        get => _expiresAtUtc;
        init
        {
            if (DateTimeOffset.Equals(_expiresAtUtc, value))
            {
                return;
            }

            _expiresAtUtc = value;
            // Summary shows the expiry, while the issue time appears nowhere derived, so only this
            // setter notifies Summary.
            OnPropertyChanged(nameof(Summary));
            OnPropertyChanged(nameof(ExpiresAtUtc));
        }
    }

    /// <summary>
    /// Gets or initializes a value indicating whether this config has already been used.
    /// </summary>
    public required bool Consumed
    {
        get => _isConsumed;
        init
        {
            if (_isConsumed == value)
            {
                return;
            }

            _isConsumed = value;
            // Consumed affects Status and hence Summary, but only for configs that are not
            // team-synced.
            OnPropertyChanged(nameof(Status));
            OnPropertyChanged(nameof(Summary));
            OnPropertyChanged(nameof(Consumed));
        }
    }

    /// <summary>
    /// Gets a value indicating whether this config came from team sync instead of a file import.
    /// </summary>
    public bool IsTeamSynced => string.Equals(SourceKind, "team-sync", StringComparison.Ordinal);

    /// <summary>
    /// Gets a value indicating whether this config was imported from a local file.
    /// </summary>
    public bool IsLocalConfig => !IsTeamSynced;

    /// <summary>
    /// Gets a value indicating whether this config can be exported as a JSON file.
    /// </summary>
    public bool CanExportJsonFile =>
        !string.IsNullOrWhiteSpace(ConfigJson) ||
        !string.IsNullOrWhiteSpace(CompactCode);

    /// <summary>
    /// Gets or sets a value indicating whether this config is selected.
    /// </summary>
    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (_isSelected == value)
            {
                return;
            }

            _isSelected = value;
            OnPropertyChanged(nameof(IsSelected));
        }
    }

    /// <summary>
    /// Gets a display status label.
    /// </summary>
    public string Status =>
        IsTeamSynced
            ? "Team profile"
            : Consumed
                ? "Consumed"
                : "Available";

    /// <summary>
    /// Gets a compact display summary.
    /// </summary>
    public string Summary =>
        $"{AppName} ({AppId}) | {Status} | Expires {ExpiresAtUtc:yyyy-MM-dd HH:mm:ss} UTC | {ConfigId}";
}
