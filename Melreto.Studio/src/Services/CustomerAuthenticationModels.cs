/*
 * Immutable records hold the Supabase settings, an authenticated session and the outcome of an
 * authentication attempt. Failure pairs its message with the shared empty session, so callers can
 * test HasAuthenticatedSession rather than check for null.
 */
namespace Melreto.Studio.Services;

internal sealed record SupabaseConfiguration(
    string BaseUrl,
    string PublishableKey,
    string LeadTableName,
    string AuthRedirectUrl)
{
    /// <summary>
    /// All four settings must be non-blank; a whitespace-only value counts as missing.
    /// </summary>
    public bool IsConfigured =>
        !string.IsNullOrWhiteSpace(BaseUrl)
        && !string.IsNullOrWhiteSpace(PublishableKey)
        && !string.IsNullOrWhiteSpace(LeadTableName)
        && !string.IsNullOrWhiteSpace(AuthRedirectUrl);
}

internal sealed record SupabaseAuthSession(
    string AccessToken,
    string UserId,
    string Email,
    string DisplayName,
    string CompanyName,
    string RefreshToken,
    DateTimeOffset AccessTokenExpiresAtUtc)
{
    public static SupabaseAuthSession Empty { get; } =
        new(
            string.Empty,
            string.Empty,
            string.Empty,
            string.Empty,
            string.Empty,
            string.Empty,
            default);

    /// <summary>
    /// Only the access token is checked, so a token whose expiry time has passed still counts here.
    /// </summary>
    public bool HasAuthenticatedSession => !string.IsNullOrWhiteSpace(AccessToken);
}

internal sealed record SupabaseAuthResult(
    bool IsSuccess,
    string Message,
    SupabaseAuthSession Session)
{
    public static SupabaseAuthResult Success(SupabaseAuthSession session)
    {
        return new SupabaseAuthResult(true, string.Empty, session);
    }

    public static SupabaseAuthResult Failure(string message)
    {
        return new SupabaseAuthResult(
            false,
            string.IsNullOrWhiteSpace(message) ? "Unable to authenticate with Supabase." : message.Trim(),
            SupabaseAuthSession.Empty);
    }
}

internal sealed record CustomerAccountSummary(
    string DisplayName,
    string CompanyName);
