/*
 * Checks that a value stored by one MacKeychainEncryptedStorage instance, non-ASCII characters
 * included, is read back by a fresh instance. HOME points at a temporary folder for the test's
 * lifetime and is restored and the folder deleted afterwards.
 */
using Melreto.Studio.Platforms.MacCatalyst.Services;

namespace Melreto.Tests.Platform;

/// <summary>Runs the installed keychain tool stand-in (/usr/bin/security) with HOME in a temp folder.</summary>
[Collection(GlobalStateCollection.Name)]
public sealed class MacKeychainEncryptedStorageTests : IDisposable
{
    private readonly string? home = Environment.GetEnvironmentVariable("HOME");
    private readonly string tempHome = Directory.CreateTempSubdirectory().FullName;

    /// <summary>
    /// HOME is process-wide, so the class runs in the global-state collection.
    /// </summary>
    public MacKeychainEncryptedStorageTests() => Environment.SetEnvironmentVariable("HOME", tempHome);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("HOME", home);
        Directory.Delete(tempHome, recursive: true);
    }

    [Fact]
    public void ValueSetIsReadBackAfterRestart()
    {
        new MacKeychainEncryptedStorage().Set("account", "sécret ✓");

        Assert.Equal("sécret ✓", new MacKeychainEncryptedStorage().Get("account"));
    }
}
