using System.Reflection;
using Foundation;
using Melreto.Host;
using Melreto.Infrastructure;
using Melreto.Infrastructure.IOC;
using Melreto.Studio.Security;
using Melreto.Stubs.Apple;
using Melreto.Stubs.Cloud;

namespace Melreto.Tests.Cloud;

/// <summary>
/// A cloud stand-in on a free port with the Studio's settings pointing at it, and a scratch folder;
/// disposing restores the settings.
/// </summary>
internal sealed class CloudTestEnvironment : IAsyncDisposable
{
    private static readonly string[] Variables = ["MELRETO_SUPABASE_URL", "MELRETO_SUPABASE_PUBLISHABLE_KEY", "MELRETO_POSTHOG_API_HOST", "MELRETO_POSTHOG_TOKEN"];

    private CloudTestEnvironment(CloudStandIn cloud, DirectoryInfo folder)
    {
        StandInEssentials.Install();
        Cloud = cloud;
        Folder = folder.FullName;
        Paths = new ApplicationPaths(Folder, Path.Combine(Folder, "logs"), Path.Combine(Folder, "temp"));
        Directory.CreateDirectory(Paths.ApplicationLogsPath);
        Directory.CreateDirectory(Paths.ApplicationTempPath);
        var baseUrl = cloud.BaseUri.ToString().TrimEnd('/');
        string[] values = [baseUrl, "test-publishable-key", baseUrl, "phc_test"];
        for (var index = 0; index < Variables.Length; index++)
        {
            Environment.SetEnvironmentVariable(Variables[index], values[index]);
        }
    }

    public CloudStandIn Cloud { get; }

    public string Folder { get; }

    public IApplicationPaths Paths { get; }

    /// <summary>
    /// Runs the body on a thread of its own whose run loop is the Studio's main thread, the way the
    /// app runs its view models; the call ends when the body has.
    /// </summary>
    public static Task OnMainThreadAsync(Func<Task> body)
    {
        var finished = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        new Thread(() =>
        {
            try
            {
                var loop = NSRunLoop.Current;
                Task? work = null;
                loop.Post(() => work = body());
                loop.Run(() => work?.IsCompleted != true, () => { });
                work!.GetAwaiter().GetResult();
                finished.SetResult();
            }
            catch (Exception exception)
            {
                finished.SetException(exception);
            }
        }).Start();
        return finished.Task;
    }

    /// <summary>The host runtime as the resolver builds it from the host assembly, on this folder.</summary>
    public HostRuntime CreateHostRuntime() => new HostExports(Paths).GetExportedValue<HostRuntime>();

    public static async Task<CloudTestEnvironment> StartAsync(CloudStandInOptions? options = null) =>
        new(await CloudStandIn.StartAsync(options ?? new CloudStandInOptions()), Directory.CreateTempSubdirectory("melreto-cloud-"));

    public async ValueTask DisposeAsync()
    {
        foreach (var variable in Variables)
        {
            Environment.SetEnvironmentVariable(variable, null);
        }

        await Cloud.DisposeAsync();
        Directory.Delete(Folder, recursive: true);
    }

    private sealed class HostExports(IApplicationPaths paths) : AssemblyCompositionExportResolver
    {
        public override IReadOnlyList<Assembly> Assemblies => [typeof(HostRuntime).Assembly];

        protected override void RegisterExternalParts(IExternalPartRegistrar registrar) => registrar.RegisterSingleton(paths);
    }

    /// <summary>The keychain's part, kept in memory.</summary>
    public sealed class MemoryEncryptedStorage : IEncryptedStorage
    {
        private readonly Dictionary<string, string> values = [];

        public string? Get(string key) => values.GetValueOrDefault(key);

        public void Set(string key, string? value)
        {
            if (value is null) values.Remove(key); else values[key] = value;
        }

        public void Remove(string key) => values.Remove(key);

        public void Clear() => values.Clear();
    }
}
