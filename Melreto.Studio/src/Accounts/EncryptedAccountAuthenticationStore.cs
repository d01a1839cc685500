/*
 * Keeps the signed-in account profile in encrypted storage under a fixed record key through the
 * shared record-store base. It reports an authenticated account only when a stored profile has
 * both a user id and an e-mail address.
 */
using Melreto.Studio.Security;

namespace Melreto.Studio.Accounts;

public interface IAccountAuthenticationStore
{
    event EventHandler? Changed;

    AccountAuthenticationProfile? Current { get; }

    bool HasAuthenticatedAccount { get; }

    void Save(AccountAuthenticationProfile profile);

    /// <summary>
    /// Signs the account out on this machine.
    /// </summary>
    void Clear();
}

public sealed class EncryptedAccountAuthenticationStore(IEncryptedStorage storage)
    : EncryptedRecordStore<AccountAuthenticationProfile>(storage, "melreto.studio.accounts.authentication"), IAccountAuthenticationStore
{
    public bool HasAuthenticatedAccount => Current?.IsAuthenticated == true;
}
