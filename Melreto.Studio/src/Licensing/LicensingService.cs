using Melreto.Studio.Preferences;
using Melreto.Studio.Security;

namespace Melreto.Studio.Licensing;

// Only StudioExportResolver uses licensing: it builds and registers these parts and calls nothing
// on them. No licence key is made here, and the no-op client validates nothing.

public interface ILicenseStateStore
{
}

/// <summary>
/// Licence state kept with the preferences file, its protected values in encrypted storage.
/// </summary>
public sealed class FileLicenseStateStore(IPreferencesStore preferencesStore, IEncryptedStorage encryptedStorage) : ILicenseStateStore
{
    private readonly IPreferencesStore preferencesStore = preferencesStore ?? throw new ArgumentNullException(nameof(preferencesStore));
    private readonly IEncryptedStorage encryptedStorage = encryptedStorage ?? throw new ArgumentNullException(nameof(encryptedStorage));
}

public interface ILicenseValidationClient
{
}

/// <summary>
/// Has no licence server to ask.
/// </summary>
public sealed class NoOpLicenseValidationClient : ILicenseValidationClient
{
}

public interface ILicensingService
{
}

public sealed class LicensingService(ILicenseStateStore stateStore, ILicenseValidationClient validationClient) : ILicensingService
{
    private readonly ILicenseStateStore stateStore = stateStore ?? throw new ArgumentNullException(nameof(stateStore));
    private readonly ILicenseValidationClient validationClient = validationClient ?? throw new ArgumentNullException(nameof(validationClient));
}
