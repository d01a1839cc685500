/*
 * Holds one app's identity, icon, source and activity counts as bindable properties, and derives
 * display strings from them. Every property except IsSelected is init-only, so its value is fixed
 * once the object initializer finishes. Each init accessor compares against the field's starting
 * value (null, zero, default or empty) and raises change notifications only when the value
 * differs. When it does, it raises any derived property before the property itself. IsSelected is
 * the one value that can change afterwards.
 */
using Melreto.Studio.Mvvm;

namespace Melreto.Studio.ViewModels;

internal sealed class AppViewModel : BaseViewModel
{
    private readonly string appId;
    public required string AppId
    {
        get => appId;
        init
        {
            // Ordinal comparison is case-sensitive, so "App" and "app" count as different. The
            // same early-return pattern guards every accessor below.
            if (string.Equals(appId, value, StringComparison.Ordinal))
            {
                return;
            }

            appId = value;
            OnPropertyChanged(nameof(AppId));
        }
    }

    private readonly string name;
    public required string Name
    {
        get => name;
        init
        {
            if (string.Equals(name, value, StringComparison.Ordinal))
            {
                return;
            }

            name = value;
            OnPropertyChanged(nameof(Name));
        }
    }

    private readonly string iconGlyph;
    public required string IconGlyph
    {
        get => iconGlyph;
        init
        {
            if (string.Equals(iconGlyph, value, StringComparison.Ordinal))
            {
                return;
            }

            iconGlyph = value;
            OnPropertyChanged(nameof(IconGlyph));
        }
    }

    private readonly string? iconImagePath;

    public string? IconImagePath
    {
        get => iconImagePath;
        init
        {
            if (string.Equals(iconImagePath, value, StringComparison.Ordinal))
            {
                return;
            }

            iconImagePath = value;
            // HasIconImagePath is computed from this value and has no setter of its own, so its
            // notification must be raised here.
            OnPropertyChanged(nameof(HasIconImagePath));
            OnPropertyChanged(nameof(IconImagePath));
        }
    }

    private readonly string? codebasePath;
    public string? CodebasePath
    {
        get => codebasePath;
        init
        {
            if (string.Equals(codebasePath, value, StringComparison.Ordinal))
            {
                return;
            }

            codebasePath = value;
            OnPropertyChanged(nameof(HasCodebasePath));
            OnPropertyChanged(nameof(CodebasePath));
        }
    }

    private readonly string? sourceKind;
    public string? SourceKind
    {
        get => sourceKind;
        init
        {
            if (string.Equals(sourceKind, value, StringComparison.Ordinal))
            {
                return;
            }

            sourceKind = value;
            // OriginatedFromTeamSync depends on this field, so it is notified alongside it.
            OnPropertyChanged(nameof(OriginatedFromTeamSync));
            OnPropertyChanged(nameof(SourceKind));
        }
    }

    private readonly string? sourceTeamName;
    public string? SourceTeamName
    {
        get => sourceTeamName;
        init
        {
            if (string.Equals(sourceTeamName, value, StringComparison.Ordinal))
            {
                return;
            }

            sourceTeamName = value;
            // SourceDisplayText embeds this name, so it is notified with it.
            OnPropertyChanged(nameof(SourceDisplayText));
            OnPropertyChanged(nameof(SourceTeamName));
        }
    }

    /// <summary>
    /// Starts as empty rather than null, so initializing SearchText to "" hits the equality check
    /// and raises nothing.
    /// </summary>
    private readonly string searchText = string.Empty;
    public string SearchText
    {
        get => searchText;
        init
        {
            if (string.Equals(searchText, value, StringComparison.Ordinal))
            {
                return;
            }

            searchText = value;
            OnPropertyChanged(nameof(SearchText));
        }
    }

    private readonly int sessionCount;
    public required int SessionCount
    {
        get => sessionCount;
        init
        {
            if (sessionCount == value)
            {
                return;
            }

            sessionCount = value;
            // All three counts feed SessionSummary, so each of their accessors notifies it.
            OnPropertyChanged(nameof(SessionSummary));
            OnPropertyChanged(nameof(SessionCount));
        }
    }

    private readonly int analysisCount;
    public required int AnalysisCount
    {
        get => analysisCount;
        init
        {
            if (analysisCount == value)
            {
                return;
            }

            analysisCount = value;
            OnPropertyChanged(nameof(SessionSummary));
            OnPropertyChanged(nameof(AnalysisCount));
        }
    }

    private readonly int configCount;
    public required int ConfigCount
    {
        get => configCount;
        init
        {
            if (configCount == value)
            {
                return;
            }

            configCount = value;
            OnPropertyChanged(nameof(SessionSummary));
            OnPropertyChanged(nameof(ConfigCount));
        }
    }
    
    private readonly DateTimeOffset lastSeenUtc;
    public required DateTimeOffset LastSeenUtc
    {
        get => lastSeenUtc;
        init
        {
            // DateTimeOffset equality compares instants, not offsets. For example, 10:00+02:00
            // equals 08:00+00:00, so the field keeps the earlier offset and nothing is raised.
            if (DateTimeOffset.Equals(lastSeenUtc, value))
            {
                return;
            }

            lastSeenUtc = value;
            OnPropertyChanged(nameof(LastSeenDisplay));
            OnPropertyChanged(nameof(LastSeenUtc));
        }
    }

    /// <summary>
    /// Whitespace-only paths count as absent, the same as null.
    /// </summary>
    public bool HasCodebasePath => !string.IsNullOrWhiteSpace(CodebasePath);
    public bool HasIconImagePath => !string.IsNullOrWhiteSpace(IconImagePath);
    /// <summary>
    /// Only the exact lowercase text "team-sync" matches; any other casing or a null SourceKind
    /// yields false.
    /// </summary>
    public bool OriginatedFromTeamSync => string.Equals(SourceKind, "team-sync", StringComparison.Ordinal);
    /// <summary>
    /// This property does not check OriginatedFromTeamSync itself. With SourceTeamName "Alpha" it
    /// shows "Team sync: Alpha"; with a blank name it shows "Team sync".
    /// </summary>
    public string SourceDisplayText => !string.IsNullOrWhiteSpace(SourceTeamName)
        ? $"Team sync: {SourceTeamName}"
        : "Team sync";

    /// <summary>
    /// An unset DateTimeOffset equals default and shows "Never". Any other value is converted to
    /// the machine's local zone before formatting, e.g. "2024-01-05 14:03:09".
    /// </summary>
    public string LastSeenDisplay => LastSeenUtc == default
        ? "Never"
        : LastSeenUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");

    /// <summary>
    /// Counts are inserted without pluralization, e.g. 1, 0 and 2 give "1 sessions · 0 analyses · 2
    /// configs".
    /// </summary>
    public string SessionSummary => $"{SessionCount} sessions · {AnalysisCount} analyses · {ConfigCount} configs";

    private bool isSelected;
    /// <summary>
    /// The only property with a public setter; it notifies only on an actual change.
    /// </summary>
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
            OnPropertyChanged(nameof(IsSelected));
        }
    }
}
