using System.Text;
using Melreto.Studio.Preferences;

namespace Melreto.Studio.Services;

internal sealed class AppInstallInfoService : IAppInstallInfoService
{
    private readonly Melreto.Infrastructure.IApplicationPaths applicationPaths;
    private readonly IHostIdentityStore hostIdentityStore;
    private readonly IUserPreferences userPreferences;
    private readonly IStudioUpdaterService updaterService;

    public AppInstallInfoService(
        Melreto.Infrastructure.IApplicationPaths applicationPaths,
        IHostIdentityStore hostIdentityStore,
        IUserPreferences userPreferences,
        IStudioUpdaterService updaterService)
    {
        this.applicationPaths = applicationPaths ?? throw new ArgumentNullException(nameof(applicationPaths));
        this.hostIdentityStore = hostIdentityStore ?? throw new ArgumentNullException(nameof(hostIdentityStore));
        this.userPreferences = userPreferences ?? throw new ArgumentNullException(nameof(userPreferences));
        this.updaterService = updaterService ?? throw new ArgumentNullException(nameof(updaterService));
    }

    public AppInstallInfoSnapshot GetSnapshot()
    {
        List<AppInstallInfoSection> sections =
        [
            TryBuildSection("Application", BuildApplicationSection),
            TryBuildSection("Runtime", BuildRuntimeSection),
            TryBuildSection("Device", BuildDeviceSection),
            TryBuildSection("Storage", BuildStorageSection),
            TryBuildSection("Updater", BuildUpdaterSection),
            TryBuildSection("Host", BuildHostSection)
        ];

        return new AppInstallInfoSnapshot(sections);
    }

    public string BuildClipboardText(AppInstallInfoSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        StringBuilder clipboardText = new();
        foreach (AppInstallInfoSection section in snapshot.Sections)
        {
            if (clipboardText.Length > 0)
            {
                clipboardText.AppendLine();
            }

            clipboardText.AppendLine($"~~~{section.Title}~~~");
            foreach (AppInstallInfoItem item in section.Items)
            {
                clipboardText.AppendLine($"{item.Label}: {item.Value}");
            }
        }

        return clipboardText.ToString().TrimEnd();
    }

    private static AppInstallInfoSection BuildApplicationSection()
    {
        Microsoft.Maui.ApplicationModel.IAppInfo appInfo = Microsoft.Maui.ApplicationModel.AppInfo.Current;
        return new AppInstallInfoSection(
            "Application",
            [
                Item("Name", appInfo.Name),
                Item("Version", appInfo.VersionString),
                Item("Build", appInfo.BuildString),
                Item("Package ID", appInfo.PackageName),
                Item("Theme", appInfo.RequestedTheme.ToString()),
                Item("Build configuration", BuildConfiguration)
            ]);
    }

    private static AppInstallInfoSection BuildRuntimeSection()
    {
        return new AppInstallInfoSection(
            "Runtime",
            [
                Item("Process architecture", System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString()),
                Item("OS architecture", System.Runtime.InteropServices.RuntimeInformation.OSArchitecture.ToString()),
                Item("Runtime identifier", System.Runtime.InteropServices.RuntimeInformation.RuntimeIdentifier),
                Item(".NET", System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription),
                Item("OS", System.Runtime.InteropServices.RuntimeInformation.OSDescription),
                Item("Base directory", AppContext.BaseDirectory)
            ]);
    }

    private static AppInstallInfoSection BuildDeviceSection()
    {
        Microsoft.Maui.Devices.IDeviceInfo deviceInfo = Microsoft.Maui.Devices.DeviceInfo.Current;
        Microsoft.Maui.Networking.IConnectivity connectivity = Microsoft.Maui.Networking.Connectivity.Current;
        string connectionProfiles = string.Join(
            ", ",
            connectivity.ConnectionProfiles
                .Distinct()
                .Select(profile => profile.ToString())
                .OrderBy(value => value, StringComparer.Ordinal));
        return new AppInstallInfoSection(
            "Device",
            [
                Item("Platform", deviceInfo.Platform.ToString()),
                Item("OS version", deviceInfo.VersionString),
                Item("Name", deviceInfo.Name),
                Item("Model", deviceInfo.Model),
                Item("Manufacturer", deviceInfo.Manufacturer),
                Item("Idiom", deviceInfo.Idiom.ToString()),
                Item("Device type", deviceInfo.DeviceType.ToString()),
                Item("Network access", connectivity.NetworkAccess.ToString()),
                Item("Connection profiles", string.IsNullOrWhiteSpace(connectionProfiles) ? "None" : connectionProfiles)
            ]);
    }

    private AppInstallInfoSection BuildStorageSection()
    {
        return new AppInstallInfoSection(
            "Storage",
            [
                Item("Application data", applicationPaths.ApplicationDataPath),
                Item("Application logs", applicationPaths.ApplicationLogsPath),
                Item("Application temp", applicationPaths.ApplicationTempPath),
                Item("MAUI app data", Microsoft.Maui.Storage.FileSystem.AppDataDirectory),
                Item("MAUI cache", Microsoft.Maui.Storage.FileSystem.CacheDirectory)
            ]);
    }

    private AppInstallInfoSection BuildUpdaterSection()
    {
        StudioUpdaterStatus status = updaterService.GetStatus();
        return new AppInstallInfoSection(
            "Updater",
            [
                Item("Supported", FormatBool(status.IsSupported)),
                Item("Configured", FormatBool(status.IsConfigured)),
                Item("Started", FormatBool(status.IsStarted)),
                Item("Release channel", status.ReleaseChannel.ToString()),
                Item("Preference channel", userPreferences.UpdateReleaseChannel),
                Item("Automatic checks", FormatBool(status.AutomaticallyChecksForUpdates)),
                Item("Automatic downloads", FormatBool(status.AutomaticallyDownloadsUpdates)),
                Item("Last check", FormatTimestamp(status.LastUpdateCheckUtc)),
                Item("Latest version", status.LatestVersion),
                Item("Minimum version", status.MinimumVersion),
                Item("Latest download", status.LatestDownloadUri?.ToString()),
                Item("Status", status.StatusMessage)
            ]);
    }

    private AppInstallInfoSection BuildHostSection()
    {
        return new AppInstallInfoSection(
            "Host",
            [
                Item("Host name", hostIdentityStore.Current.HostName),
                Item("Host ID", hostIdentityStore.Current.HostId)
            ]);
    }

    private static AppInstallInfoItem Item(string label, string? value)
    {
        return new AppInstallInfoItem(label, string.IsNullOrWhiteSpace(value) ? "Unavailable" : value.Trim());
    }

    private static AppInstallInfoSection TryBuildSection(string title, Func<AppInstallInfoSection> buildSection)
    {
        try
        {
            return buildSection();
        }
        catch (Exception exception)
        {
            return new AppInstallInfoSection(
                title,
                [
                    Item("Status", "Unavailable"),
                    Item("Error", exception.Message)
                ]);
        }
    }

    private static string FormatBool(bool value) =>
        value ? "Yes" : "No";

    private static string FormatTimestamp(DateTimeOffset? timestamp)
    {
        return timestamp is { } value
            ? value.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss zzz")
            : "Never";
    }

    private static string BuildConfiguration
    {
        get
        {
#if DEBUG
            return "Debug";
#else
            return "RELEASE";
#endif
        }
    }
}

internal sealed record AppInstallInfoSnapshot(
    IReadOnlyList<AppInstallInfoSection> Sections)
{
    public static AppInstallInfoSnapshot Empty { get; } = new([]);
}

internal sealed record AppInstallInfoSection(
    string Title,
    IReadOnlyList<AppInstallInfoItem> Items);

internal sealed record AppInstallInfoItem(
    string Label,
    string Value);
