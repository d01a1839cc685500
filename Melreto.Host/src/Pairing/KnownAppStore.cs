using Melreto.Infrastructure;
using Melreto.Infrastructure.IOC;

namespace Melreto.Pairing;

/// <summary>
/// Keeps the known apps in known-apps.json under the application data folder, ordered by app id.
/// </summary>
[Export(typeof(IKnownAppStore))]
internal sealed class KnownAppStore : IKnownAppStore
{
    private readonly object gate = new();
    private readonly string path;
    private readonly List<KnownAppDefinition> apps;

    public KnownAppStore(IApplicationPaths applicationPaths)
    {
        path = Path.Combine(applicationPaths.ApplicationDataPath, "known-apps.json");
        apps = PairingFiles.Read<List<KnownAppDefinition>>(path) ?? [];
    }

    public event EventHandler? Changed;

    public IReadOnlyList<KnownAppDefinition> GetSnapshot()
    {
        lock (gate)
        {
            return apps.ToArray();
        }
    }

    public void Save(KnownAppDefinition app)
    {
        lock (gate)
        {
            apps.RemoveAll(item => item.AppId == app.AppId);
            apps.Add(app);
            apps.Sort(static (left, right) => string.CompareOrdinal(left.AppId, right.AppId));
            PairingFiles.Write(path, apps);
        }

        Changed?.Invoke(this, EventArgs.Empty);
    }

    public bool Remove(string appId)
    {
        lock (gate)
        {
            if (apps.RemoveAll(item => item.AppId == appId) == 0)
            {
                return false;
            }

            PairingFiles.Write(path, apps);
        }

        Changed?.Invoke(this, EventArgs.Empty);
        return true;
    }
}
