using System.Globalization;
using Melreto.Studio.Mvvm;
using Melreto.Studio.Services;

namespace Melreto.Studio.ViewModels;

/// <summary>
/// A cloud team in the pickers; owners and admins manage its apps and sessions.
/// </summary>
internal sealed class SharedSessionTeamViewModel(SharedSessionTeam team) : BaseViewModel
{
    private bool isSelected;

    public SharedSessionTeam Team { get; } = team ?? throw new ArgumentNullException(nameof(team));

    public Guid TeamId => Team.TeamId;

    public string Name => Team.Name;

    /// <summary>
    /// The name with the account's role, for example "Mobile QA (Admin)".
    /// </summary>
    public string DisplayName => string.IsNullOrWhiteSpace(Team.Role)
        ? Name
        : $"{Name} ({CultureInfo.InvariantCulture.TextInfo.ToTitleCase(Team.Role.Trim().ToLowerInvariant())})";

    public bool CanManageApps => IsManagerRole(Team.Role);

    public bool CanManageSessions => IsManagerRole(Team.Role);

    public bool IsSelected
    {
        get => isSelected;
        set => SetProperty(ref isSelected, value);
    }

    /// <summary>
    /// Pickers without a display binding show this text.
    /// </summary>
    public override string ToString() => DisplayName;

    private static bool IsManagerRole(string? role)
        => string.Equals(role, "owner", StringComparison.OrdinalIgnoreCase)
            || string.Equals(role, "admin", StringComparison.OrdinalIgnoreCase);
}
