/*
 * Tests the encrypted account and lead stores over an in-memory IEncryptedStorage, the lead form
 * validator, and the decoder for the keychain tool's password output. Both stores share one
 * storage object, so reopening a store means constructing a new one over the same dictionary.
 */
using Melreto.Studio.Accounts;
using Melreto.Studio.Leads;
using Melreto.Studio.Security;

namespace Melreto.Tests.Services;

public sealed class AccountAndLeadStoreTests
{
    /// <summary>
    /// Keeps values in a public dictionary, so the test can see directly that clearing the stores
    /// leaves no keys behind; a null value removes the key.
    /// </summary>
    private sealed class MemoryEncryptedStorage : IEncryptedStorage
    {
        public Dictionary<string, string> Values { get; } = [];

        public string? Get(string key) => Values.GetValueOrDefault(key);

        public void Set(string key, string? value)
        {
            if (value is null) Values.Remove(key); else Values[key] = value;
        }

        public void Remove(string key) => Values.Remove(key);

        public void Clear() => Values.Clear();
    }

    [Fact]
    public void The_account_and_lead_stores_keep_a_profile_in_encrypted_storage_until_Clear()
    {
        var storage = new MemoryEncryptedStorage();
        var accounts = new EncryptedAccountAuthenticationStore(storage);
        var leads = new EncryptedLeadCaptureStore(storage);
        // Counts Changed events from the first account store only; the final count of 2 is one
        // Save plus one Clear.
        int changes = 0;
        accounts.Changed += (_, _) => changes++;
        var account = new AccountAuthenticationProfile("user-1", "ada@example.com", "Ada", "Analytical", DateTimeOffset.UnixEpoch, "sign-in", "access", "refresh", DateTimeOffset.UnixEpoch.AddHours(1));
        var lead = new LeadCaptureProfile("Ada", "Analytical", "ada@example.com", DateTimeOffset.UnixEpoch);

        Assert.False(accounts.HasAuthenticatedAccount);
        accounts.Save(account);
        leads.Save(lead);

        // A new store over the same storage must read back a profile equal by value to the one
        // saved.
        var reopenedAccounts = new EncryptedAccountAuthenticationStore(storage);
        Assert.Equal(account, reopenedAccounts.Current);
        Assert.True(reopenedAccounts.HasAuthenticatedAccount);
        Assert.Equal(lead, new EncryptedLeadCaptureStore(storage).Current);

        accounts.Clear();
        leads.Clear();
        Assert.Null(accounts.Current);
        // After both stores are cleared, the shared storage holds no keys at all.
        Assert.Empty(storage.Values);
        Assert.False(new EncryptedAccountAuthenticationStore(storage).HasAuthenticatedAccount);
        Assert.Null(new EncryptedLeadCaptureStore(storage).Current);
        Assert.Equal(2, changes);
    }

    [Fact]
    public void LeadCaptureValidator_refuses_an_empty_name_and_a_malformed_email()
    {
        // A whitespace-only name counts as empty and gets exactly this message.
        Assert.Equal("Enter your full name.", LeadCaptureValidator.Validate(" ", "Analytical", "ada@example.com").Message);
        Assert.False(LeadCaptureValidator.Validate("Ada", "Analytical", "ada.example.com").IsValid);
        // An address without an @ is refused, and so is the display-name form with angle brackets.
        Assert.False(LeadCaptureValidator.Validate("Ada", "Analytical", "Ada <ada@example.com>").IsValid);
        Assert.True(LeadCaptureValidator.Validate("Ada", "Analytical", "ada@example.com").IsValid);
    }

    [Fact]
    public void The_keychain_tool_output_is_read_as_plain_text_or_as_hex_of_non_ascii_bytes()
    {
        // Plain output comes back without its trailing newline. "cafe" stays text even though it
        // consists of hex digits, while the last two are read as hex: one gives a non-ASCII
        // letter, the other text containing a newline.
        Assert.Equal("s3cret", SecurityToolPasswordOutputDecoder.Decode("s3cret\n"));
        Assert.Equal("cafe", SecurityToolPasswordOutputDecoder.Decode("cafe\n"));
        Assert.Equal("Zoë", SecurityToolPasswordOutputDecoder.Decode("5a6fc3ab\n"));
        Assert.Equal("{\n}", SecurityToolPasswordOutputDecoder.Decode("7b0a7d\n"));
    }
}
