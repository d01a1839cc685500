using Melreto.Infrastructure;

namespace Melreto.Studio.Security;

/// <summary>
/// Secret strings kept by the platform's protected store (the macOS keychain).
/// </summary>
public interface IEncryptedStorage
{
    /// <summary>
    /// The stored value, or null when the key holds none.
    /// </summary>
    string? Get(string key);

    /// <summary>
    /// Stores the value; a null value removes the key.
    /// </summary>
    void Set(string key, string? value);

    void Remove(string key);

    /// <summary>
    /// Removes every value this storage has set.
    /// </summary>
    void Clear();
}

public static class EncryptedStorageFactory
{
    /// <summary>
    /// The flat JSON file that held secure values before they moved to the keychain; startup
    /// migrates what it still finds there.
    /// </summary>
    public static string ResolveFileBackedStoragePath(IApplicationPaths paths)
    {
        ArgumentNullException.ThrowIfNull(paths);
        return Path.Combine(paths.ApplicationDataPath, "secure-storage.json");
    }
}
