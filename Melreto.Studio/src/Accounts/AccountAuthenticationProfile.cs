using System.Text.Json.Serialization;

namespace Melreto.Studio.Accounts;

/// <summary>
/// The signed-in account with its session tokens, as the sign-up or sign-in left it.
/// </summary>
public sealed record AccountAuthenticationProfile(
    string UserId,
    string Email,
    string FullName,
    string Company,
    DateTimeOffset AuthenticatedAtUtc,
    string AuthenticationMethod,
    string AccessToken,
    string RefreshToken,
    DateTimeOffset AccessTokenExpiresAtUtc)
{
    /// <summary>
    /// An account counts as signed in once it has both a user id and an e-mail address.
    /// </summary>
    [JsonIgnore]
    public bool IsAuthenticated => !string.IsNullOrWhiteSpace(UserId) && !string.IsNullOrWhiteSpace(Email);

    [JsonIgnore]
    public bool HasSupabaseAccessToken => !string.IsNullOrWhiteSpace(AccessToken);
}
