// Stands in for the Mac Catalyst implementations of MAUI Essentials that plain net10.0 leaves
// throwing: clipboard, launcher, file picker, app and device info, file system and connectivity.
// Essentials picks the platform's implementation through its internal setters (the same ones MAUI's
// DI bridge calls); the stand-in sets its own through them at launch.
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Reflection;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Networking;
using Microsoft.Maui.Storage;

namespace Melreto.Stubs.Apple;

internal static class StandInEssentials
{
    internal static void Install()
    {
        Set(typeof(Clipboard), "SetDefault", new StandInClipboard());
        Set(typeof(Launcher), "SetDefault", new StandInLauncher());
        Set(typeof(FilePicker), "SetDefault", new StandInFilePicker());
        Set(typeof(AppInfo), "SetCurrent", new StandInAppInfo());
        Set(typeof(DeviceInfo), "SetCurrent", new StandInDeviceInfo());
        Set(typeof(FileSystem), "SetCurrent", new StandInFileSystem());
        Set(typeof(Connectivity), "SetCurrent", new StandInConnectivity());
    }

    private static void Set(Type facade, string setter, object implementation)
        => facade.GetMethod(setter, BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, [implementation]);

    /// <summary>Runs the 'open' tool (stubs/bin/open on this machine) and reports whether it succeeded.</summary>
    internal static async Task<bool> RunOpenAsync(params string[] arguments)
    {
        try
        {
            var startInfo = new ProcessStartInfo("open") { UseShellExecute = false };
            arguments.ToList().ForEach(startInfo.ArgumentList.Add);
            using var process = Process.Start(startInfo)!;
            await process.WaitForExitAsync();
            return process.ExitCode == 0;
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return false;
        }
    }

    private sealed class StandInClipboard : IClipboard
    {
        /// <summary>
        /// The text lives only in this object, so other apps neither see nor supply it, unlike MAUI
        /// on Mac Catalyst, which reads and writes the system pasteboard.
        /// </summary>
        private string? text;

        public bool HasText => !string.IsNullOrEmpty(text);

        public event EventHandler<EventArgs>? ClipboardContentChanged;

        public Task SetTextAsync(string? value)
        {
            text = value;
            ClipboardContentChanged?.Invoke(this, EventArgs.Empty);
            return Task.CompletedTask;
        }

        public Task<string?> GetTextAsync() => Task.FromResult(text);
    }

    private sealed class StandInLauncher : ILauncher
    {
        /// <summary>
        /// Any absolute URI counts as openable here, while MAUI on Mac Catalyst asks the system
        /// whether some app can handle its scheme.
        /// </summary>
        public Task<bool> CanOpenAsync(Uri uri) => Task.FromResult(uri.IsAbsoluteUri);

        public Task<bool> OpenAsync(Uri uri) => RunOpenAsync(uri.AbsoluteUri);

        public Task<bool> OpenAsync(OpenFileRequest request) => RunOpenAsync(request.File!.FullPath);

        public async Task<bool> TryOpenAsync(Uri uri) => await CanOpenAsync(uri) && await OpenAsync(uri);
    }

    /// <summary>The person at the console answers with the path of the file to open.</summary>
    private sealed class StandInFilePicker : IFilePicker
    {
        public Task<FileResult?> PickAsync(PickOptions? options = null)
        {
            var result = new TaskCompletionSource<FileResult?>();
            var types = options?.FileTypes?.Value is { } values ? string.Join(", ", values) : "any file";
            MainThread.BeginInvokeOnMainThread(() => StandInConsole.Ask(
                $"[picker] {options?.PickerTitle ?? "Open"} ({types}): answer a file path, or cancel",
                answer =>
                {
                    if (answer is not null && !File.Exists(answer))
                    {
                        return false;
                    }

                    result.SetResult(answer is null ? null : new FileResult(Path.GetFullPath(answer)));
                    return true;
                }));
            return result.Task;
        }

        /// <summary>
        /// At most one file comes back, whereas MAUI's picker on Mac Catalyst lets several files be
        /// chosen at once.
        /// </summary>
        public async Task<IEnumerable<FileResult>?> PickMultipleAsync(PickOptions? options = null)
            => await PickAsync(options) is { } file ? [file] : null;
    }

    /// <summary>The app's bundle is its entry assembly.</summary>
    private sealed class StandInAppInfo : IAppInfo
    {
        private static readonly Assembly Bundle = Assembly.GetEntryAssembly() ?? typeof(StandInAppInfo).Assembly;

        public string PackageName => Bundle.GetName().Name!;

        public string Name => Bundle.GetCustomAttribute<AssemblyTitleAttribute>()?.Title ?? PackageName;

        public string VersionString => Bundle.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0] ?? Version.ToString(3);

        public Version Version => Bundle.GetName().Version ?? new Version(1, 0);

        public string BuildString => Bundle.GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version ?? Version.ToString();

        /// <summary>
        /// The theme is fixed at Unspecified here, while MAUI reports the system's Light or Dark
        /// appearance.
        /// </summary>
        public AppTheme RequestedTheme => AppTheme.Unspecified;

        public AppPackagingModel PackagingModel => AppPackagingModel.Packaged;

        /// <summary>
        /// The direction is fixed at left to right here, while MAUI reads it from the app's user
        /// interface.
        /// </summary>
        public LayoutDirection RequestedLayoutDirection => LayoutDirection.LeftToRight;

        /// <summary>The stand-in has no system settings to show.</summary>
        public void ShowSettingsUI()
        {
        }
    }

    /// <summary>This machine, presented as the Mac the Studio is written for.</summary>
    private sealed class StandInDeviceInfo : IDeviceInfo
    {
        public string Model => ReadDmi("product_name");

        public string Manufacturer => ReadDmi("sys_vendor");

        public string Name => Environment.MachineName;

        public string VersionString => Version.ToString();

        public Version Version => Environment.OSVersion.Version;

        public DevicePlatform Platform => DevicePlatform.MacCatalyst;

        public DeviceIdiom Idiom => DeviceIdiom.Desktop;

        public DeviceType DeviceType => DeviceType.Physical;

        private static string ReadDmi(string name)
        {
            var path = Path.Combine("/sys/devices/virtual/dmi/id", name);
            return File.Exists(path) ? File.ReadAllText(path).Trim() : "unknown";
        }
    }

    private sealed class StandInFileSystem : IFileSystem
    {
        public string CacheDirectory => Directory.CreateDirectory(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".cache", AppInfo.Current.PackageName)).FullName;

        public string AppDataDirectory => Directory.CreateDirectory(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), AppInfo.Current.PackageName)).FullName;

        /// <summary>The bundle's files are those beside the app's assemblies.</summary>
        public Task<Stream> OpenAppPackageFileAsync(string filename)
            => Task.FromResult<Stream>(File.OpenRead(Path.Combine(AppContext.BaseDirectory, filename)));

        public Task<bool> AppPackageFileExistsAsync(string filename)
            => Task.FromResult(File.Exists(Path.Combine(AppContext.BaseDirectory, filename)));
    }

    private sealed class StandInConnectivity : IConnectivity
    {
        public StandInConnectivity()
            => NetworkChange.NetworkAddressChanged += (_, _) =>
                ConnectivityChanged?.Invoke(this, new ConnectivityChangedEventArgs(NetworkAccess, ConnectionProfiles));

        public IEnumerable<ConnectionProfile> ConnectionProfiles => Interfaces().Select(network => network.NetworkInterfaceType switch
        {
            NetworkInterfaceType.Wireless80211 => ConnectionProfile.WiFi,
            NetworkInterfaceType.Ethernet or NetworkInterfaceType.GigabitEthernet => ConnectionProfile.Ethernet,
            _ => ConnectionProfile.Unknown,
        }).ToList();

        public NetworkAccess NetworkAccess => Interfaces().Any() ? NetworkAccess.Internet : NetworkAccess.Local;

        public event EventHandler<ConnectivityChangedEventArgs>? ConnectivityChanged;

        private static IEnumerable<NetworkInterface> Interfaces() => NetworkInterface.GetAllNetworkInterfaces()
            .Where(network => network.OperationalStatus == OperationalStatus.Up && network.NetworkInterfaceType != NetworkInterfaceType.Loopback);
    }
}
