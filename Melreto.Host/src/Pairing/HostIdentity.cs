using System.Security.Cryptography;
using Melreto.Infrastructure;
using Melreto.Infrastructure.IOC;

namespace Melreto.Pairing;

/// <summary>
/// This host's id, its machine name, and its ECDSA P-256 key: the public half as base64
/// SubjectPublicKeyInfo with its fingerprint, the private half only usable for signing.
/// </summary>
public sealed class HostIdentity
{
    private readonly ECDsa key;

    internal HostIdentity(string hostId, ECDsa key)
    {
        HostId = hostId;
        this.key = key;
        var publicKey = key.ExportSubjectPublicKeyInfo();
        HostPubKey = Convert.ToBase64String(publicKey);
        HostPubKeyFingerprint = PairingConfigSignature.CreateFingerprint(publicKey);
    }

    public string HostId { get; }

    public string HostName => Environment.MachineName;

    public string HostPubKey { get; }

    public string HostPubKeyFingerprint { get; }

    /// <summary>
    /// Signs the data with the host key (SHA-256, IEEE P1363 format) and returns it as base64.
    /// </summary>
    public string Sign(byte[] data)
    {
        lock (key)
        {
            return Convert.ToBase64String(key.SignData(data, HashAlgorithmName.SHA256));
        }
    }
}

/// <summary>
/// Keeps the host identity in host-identity.json under the application data folder, created with a
/// new id and key the first time.
/// </summary>
[Export(typeof(IHostIdentityStore))]
internal sealed class HostIdentityStore : IHostIdentityStore
{
    public HostIdentityStore(IApplicationPaths applicationPaths)
    {
        var path = Path.Combine(applicationPaths.ApplicationDataPath, "host-identity.json");
        var stored = PairingFiles.Read<StoredIdentity>(path);
        var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        if (stored is null)
        {
            stored = new StoredIdentity(Guid.NewGuid().ToString("D"), Convert.ToBase64String(key.ExportPkcs8PrivateKey()));
            PairingFiles.Write(path, stored);
        }
        else
        {
            key.ImportPkcs8PrivateKey(Convert.FromBase64String(stored.PrivateKey), out _);
        }

        Current = new HostIdentity(stored.HostId, key);
    }

    public HostIdentity Current { get; }

    private sealed record StoredIdentity(string HostId, string PrivateKey);
}
