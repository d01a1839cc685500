/*
 * Holds the outcome of an account sign-in: a success flag, a message, and the profile on success.
 * The factories pair success with a profile and an empty message, and failure with a message and
 * no profile.
 */
using Melreto.Studio.Accounts;

namespace Melreto.Studio.Services;

internal readonly record struct AccountAuthenticationResult(
    bool IsSuccess,
    string Message,
    AccountAuthenticationProfile? Account)
{
    public static AccountAuthenticationResult Success(AccountAuthenticationProfile account)
    {
        return new AccountAuthenticationResult(true, string.Empty, account);
    }

    /// <summary>
    /// A null or blank message becomes a generic Supabase error; any other message is trimmed, so "
    /// bad password " becomes "bad password".
    /// </summary>
    public static AccountAuthenticationResult Failure(string message)
    {
        return new AccountAuthenticationResult(
            false,
            string.IsNullOrWhiteSpace(message) ? "Unable to authenticate with Supabase." : message.Trim(),
            null);
    }
}
