using Melreto.Studio.Preferences;
using Melreto.Studio.Security;

namespace Melreto.Studio.Licensing;

/// <summary>
/// The licence key (kept in encrypted storage) and when it last passed validation (kept with the
/// preferences).
/// </summary>
public interface ILicenseStateStore
{
    string? LicenseKey { get; }

    DateTimeOffset? LastValidatedUtc { get; set; }
}

public sealed class FileLicenseStateStore(IPreferencesStore preferencesStore, IEncryptedStorage encryptedStorage) : ILicenseStateStore
{
    private const string LicenseKeyKey = "melreto.studio.licensing.license_key";
    private const string LastValidatedKey = "melreto.studio.preferences.license_last_validated_utc";
    private readonly IPreferencesStore preferencesStore = preferencesStore ?? throw new ArgumentNullException(nameof(preferencesStore));
    private readonly IEncryptedStorage encryptedStorage = encryptedStorage ?? throw new ArgumentNullException(nameof(encryptedStorage));

    public string? LicenseKey => encryptedStorage.Get(LicenseKeyKey);

    public DateTimeOffset? LastValidatedUtc
    {
        get => preferencesStore.Get<DateTimeOffset?>(LastValidatedKey, null);
        set => preferencesStore.Set(LastValidatedKey, value);
    }
}

public interface ILicenseValidationClient
{
    Task<bool> ValidateAsync(string licenseKey, CancellationToken cancellationToken = default);
}

/// <summary>
/// Has no licence server to ask, so no key ever validates.
/// </summary>
public sealed class NoOpLicenseValidationClient : ILicenseValidationClient
{
    public Task<bool> ValidateAsync(string licenseKey, CancellationToken cancellationToken = default) => Task.FromResult(false);
}

public interface ILicensingService
{
    Task<bool> IsLicensedAsync(CancellationToken cancellationToken = default);
}

/// <summary>
/// Licensed only while the stored key passes the validation client; each pass is recorded.
/// </summary>
public sealed class LicensingService(ILicenseStateStore stateStore, ILicenseValidationClient validationClient) : ILicensingService
{
    private readonly ILicenseStateStore stateStore = stateStore ?? throw new ArgumentNullException(nameof(stateStore));
    private readonly ILicenseValidationClient validationClient = validationClient ?? throw new ArgumentNullException(nameof(validationClient));

    public async Task<bool> IsLicensedAsync(CancellationToken cancellationToken = default)
    {
        var licenseKey = stateStore.LicenseKey;
        if (string.IsNullOrWhiteSpace(licenseKey) || !await validationClient.ValidateAsync(licenseKey, cancellationToken).ConfigureAwait(false))
        {
            return false;
        }

        stateStore.LastValidatedUtc = DateTimeOffset.UtcNow;
        return true;
    }
}
