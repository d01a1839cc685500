using Melreto.Infrastructure;
using Melreto.Infrastructure.IOC;

namespace Melreto.Host;

/// <summary>
/// The service the Studio runs on: it keeps the sessions on disk and, once started, the links to
/// device apps and the MCP endpoint. Split by concern into partial files.
/// </summary>
[Export]
public sealed partial class HostRuntime(IApplicationPaths applicationPaths, IPairingConfigCache pairingConfigCache, IHostIdentityStore hostIdentityStore)
{
    private readonly List<string> startupWarnings = [];

    public event EventHandler<HostRuntimeLifecycleEvent>? LifecycleEventOccurred;

    public IApplicationPaths ApplicationPaths { get; } = applicationPaths ?? throw new ArgumentNullException(nameof(applicationPaths));

    /// <summary>
    /// The folder the host keeps its data under; sessions lie in its <c>sessions</c> folder.
    /// </summary>
    public string BaseFolderPath => ApplicationPaths.ApplicationDataPath;

    public bool IsRunning { get; private set; }

    /// <summary>
    /// Problems met while starting that did not stop the start, e.g. a listener port in use.
    /// </summary>
    public IReadOnlyList<string> StartupWarnings => startupWarnings.ToArray();

    public async Task StartAsync()
    {
        if (IsRunning)
        {
            return;
        }

        Directory.CreateDirectory(SessionCapturesRootPath);
        startupWarnings.Clear();
        EnsureSessionsLoaded();
        StartAgentLink();
        await StartMcpServerAsync(CancellationToken.None);
        IsRunning = true;
        LifecycleEventOccurred?.Invoke(this, new HostRuntimeLifecycleEvent(IsRunning: true));
    }

    public async Task StopAsync()
    {
        if (!IsRunning)
        {
            return;
        }

        await StopMcpServerAsync();
        await StopAgentLinkAsync();
        IsRunning = false;
        LifecycleEventOccurred?.Invoke(this, new HostRuntimeLifecycleEvent(IsRunning: false));
    }

    private void AddStartupWarning(string warning)
    {
        lock (startupWarnings)
        {
            startupWarnings.Add(warning);
        }
    }
}

/// <summary>
/// Raised when the host runtime starts or stops.
/// </summary>
public sealed record HostRuntimeLifecycleEvent(bool IsRunning);
