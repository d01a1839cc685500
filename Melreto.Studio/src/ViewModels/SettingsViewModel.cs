/*
 * Backs the settings panel. Most properties pass straight through to user preferences, the theming
 * service, the host runtime, the identity store or a cached updater status snapshot. The snapshot
 * is replaced only in the constructor and in RefreshUpdaterState, which then raises change
 * notification for every property. Initialize must run to subscribe to preference, updater and MCP
 * events, each marshalled through UiDispatcher, and to start the updater; Shutdown undoes the
 * subscriptions, and an initialized flag guards both. Native tool checks run through
 * RunNativeToolCheckAsync, which holds CanCheckNativeTools false while each check is in flight.
 */
using System.ComponentModel;
using Melreto.Adb;
using Melreto.Host;
using Melreto.SimCtl;
using Melreto.Studio.Logging;
using Melreto.Studio.Mvvm;
using Melreto.Studio.Preferences;
using Melreto.Studio.Services;
using Melreto.Studio.Theming;
using Melreto.Studio.Utilities;

namespace Melreto.Studio.ViewModels;

/// <summary>
/// The Settings panel: theme, log capture, MCP capture, memory-spike thresholds, session cleanup,
/// folders, updater state, host identity and the adb / Xcode tools. Preference-backed values are
/// read from and written straight to <see cref="IUserPreferences"/>.
/// </summary>
internal sealed class SettingsViewModel : BaseViewModel
{
    /// <summary>
    /// Passed to the theming service as the trigger of every theme this view model applies.
    /// </summary>
    private const string ThemeTrigger = "settings";
    private readonly IUserPreferences userPreferences;
    private readonly IMutableThemingService themingService;
    private readonly global::IHostIdentityStore hostIdentityStore;
    private readonly HostRuntime hostRuntime;
    private readonly IApplicationLoggerFactory loggerFactory;
    private readonly IStudioUpdaterService updaterService;
    /// <summary>
    /// A snapshot that stays stale until RefreshUpdaterState reads the service again.
    /// </summary>
    private StudioUpdaterStatus updaterStatus;
    private bool initialized;
    /// <summary>
    /// Set by the first RefreshNativeToolStatusAsync, so later calls without force return at once.
    /// </summary>
    private bool nativeToolsChecked;
    private bool isCheckingNativeTools;
    private string adbPath = string.Empty;
    private string adbStatusText = "ADB has not been checked.";
    private string xcodePath = string.Empty;
    private string xcodeStatusText = "Xcode has not been checked.";

    public SettingsViewModel(
        IUserPreferences userPreferences,
        IMutableThemingService themingService,
        global::IHostIdentityStore hostIdentityStore,
        HostRuntime hostRuntime,
        IApplicationLoggerFactory loggerFactory,
        IStudioUpdaterService updaterService)
    {
        this.userPreferences = userPreferences;
        this.themingService = themingService;
        this.hostIdentityStore = hostIdentityStore;
        this.hostRuntime = hostRuntime;
        this.loggerFactory = loggerFactory;
        this.updaterService = updaterService;
        // Taken here so updater-bound properties have values before Initialize starts the updater.
        updaterStatus = updaterService.GetStatus();
        // The option list is built once, from the themes the service reports at construction.
        AvailableThemes = themingService.Themes
            .Select(theme => new ThemeOptionViewModel { Identifier = theme.Identifier, Name = theme.Name })
            .ToArray();
    }

    public IReadOnlyList<ThemeOptionViewModel> AvailableThemes { get; }

    /// <summary>
    /// The option of the theme in force; setting another applies it at once and saves it.
    /// </summary>
    public ThemeOptionViewModel? SelectedThemeOption
    {
        // Derived from the current theme on each read rather than stored, so a theme applied
        // elsewhere is reflected; it is null when no option matches.
        get => AvailableThemes.FirstOrDefault(option => option.Identifier == themingService.CurrentTheme.Identifier);
        set
        {
            // Selecting the current option again does nothing, and an identifier the service
            // cannot resolve is ignored.
            if (value is not null && value != SelectedThemeOption && themingService.GetTheme(value.Identifier) is { } theme)
            {
                ApplyTheme(theme);
            }
        }
    }

    public bool IsDarkThemeSelected => themingService.CurrentTheme.ThemeKind == ThemeKind.Dark;

    public IReadOnlyList<string> LogCaptureLevelOptions { get; } = Enum.GetNames<Melreto.Core.LogLevel>();

    /// <summary>
    /// Stored as the level's name and applied to the process's loggers straight away.
    /// </summary>
    public string SelectedLogCaptureLevel
    {
        // Mapped on both read and write, so the picker shows the same level name that gets stored.
        get => LogLevelMapper.Map(userPreferences.LogCaptureLevel).ToString();
        set
        {
            var level = LogLevelMapper.Map(value);
            userPreferences.LogCaptureLevel = level.ToString();
            // Besides saving the choice, this changes the minimum level of the live loggers
            // without a restart.
            loggerFactory.SetMinimumLogLevel(level);
        }
    }

    /// <summary>
    /// These pass-through setters raise no notification themselves; bound values refresh through
    /// UserPreferencesOnChanged once Initialize has subscribed.
    /// </summary>
    public bool IsMcpLogCaptureEnabled
    {
        get => userPreferences.CaptureMcpLogs;
        set => userPreferences.CaptureMcpLogs = value;
    }

    public bool IsFullMcpTrafficCaptureEnabled
    {
        get => userPreferences.CaptureFullMcpTrafficToDisk;
        set => userPreferences.CaptureFullMcpTrafficToDisk = value;
    }

    public double MemorySpikeMinimumIncreasePercent
    {
        get => userPreferences.MemorySpikeMinimumIncreasePercent;
        set => userPreferences.MemorySpikeMinimumIncreasePercent = value;
    }

    public double MemorySpikeMinimumIncreaseMegabytes
    {
        get => userPreferences.MemorySpikeMinimumIncreaseMegabytes;
        set => userPreferences.MemorySpikeMinimumIncreaseMegabytes = value;
    }

    public string SessionCleanupStatusText => userPreferences.SessionAutoCleanupEnabled
        ? "Automatic session cleanup is on."
        : "Automatic session cleanup is off.";

    public string SessionCleanupPolicyText
    {
        get
        {
            // The stored values are normalized before display. Example: 5368709120 bytes divided
            // by 1073741824 shows "5 GB", and 1 day prints "day" without the "s".
            int days = SessionCleanupPreferenceDefaults.NormalizeRetentionDays(userPreferences.SessionAutoCleanupRetentionDays);
            long bytes = SessionCleanupPreferenceDefaults.NormalizeMaximumCacheBytes(userPreferences.SessionAutoCleanupMaximumCacheBytes);
            return userPreferences.SessionAutoCleanupEnabled
                ? $"Unpinned sessions older than {days} day{(days == 1 ? string.Empty : "s")} are deleted, and the cache is kept under {bytes / (1024d * 1024 * 1024):0.#} GB."
                : "Sessions are kept until you delete them.";
        }
    }

    /// <summary>
    /// The folder the host runtime keeps its sessions in.
    /// </summary>
    public string WorkingDirectoryPath => hostRuntime.BaseFolderPath;

    public string DataPath => hostRuntime.ApplicationPaths.ApplicationDataPath;

    /// <summary>
    /// Where full MCP traffic is written when that capture is on; the feedback service reads the
    /// same folder.
    /// </summary>
    public string McpTrafficAuditDirectoryPath => Path.Combine(hostRuntime.ApplicationPaths.ApplicationLogsPath, "mcp-audit");

    public string ServerStatus => hostRuntime.IsRunning
        ? $"Host running · MCP: {hostRuntime.McpStatusText}"
        : "Host stopped";

    public string HostName => hostIdentityStore.Current.HostName;

    public string HostId => hostIdentityStore.Current.HostId;

    public string StudioVersionDisplay => $"Version {AppInfo.Current.VersionString} ({AppInfo.Current.BuildString})";

    public string UpdaterStatusMessage => updaterStatus.StatusMessage;

    public string LastUpdateCheckDisplay => updaterStatus.LastUpdateCheckUtc?.ToLocalTime().ToString("g") ?? "Never";

    public bool IsUpdaterVisible => updaterStatus.IsSupported;

    public bool IsUpdaterConfigured => updaterStatus.IsConfigured;

    public bool IsUpdaterStarted => updaterStatus.IsStarted;

    public bool UsesPreviewUpdateChannel => updaterStatus.ReleaseChannel == StudioReleaseChannel.Preview;

    public string LatestUpdateVersion => string.IsNullOrWhiteSpace(updaterStatus.LatestVersion) ? "Unknown" : updaterStatus.LatestVersion;

    public string MinimumRequiredVersion => string.IsNullOrWhiteSpace(updaterStatus.MinimumVersion) ? "None" : updaterStatus.MinimumVersion;

    public bool IsUpdateAvailable => updaterStatus.IsUpdateAvailable;

    public bool IsUpdateRequired => updaterStatus.IsUpdateRequired;

    public string AdbPath
    {
        get => adbPath;
        // Null is stored as empty, so the blank checks and Trim used in the checks never see null.
        set => SetProperty(ref adbPath, value ?? string.Empty);
    }

    public string AdbStatusText
    {
        get => adbStatusText;
        private set => SetProperty(ref adbStatusText, value);
    }

    /// <summary>
    /// The Xcode developer folder, e.g. "/Applications/Xcode.app/Contents/Developer".
    /// </summary>
    public string XcodePath
    {
        get => xcodePath;
        set => SetProperty(ref xcodePath, value ?? string.Empty);
    }

    public string XcodeStatusText
    {
        get => xcodeStatusText;
        private set => SetProperty(ref xcodeStatusText, value);
    }

    /// <summary>
    /// False while a detection or validation runs, so only one runs at a time.
    /// </summary>
    public bool CanCheckNativeTools => !isCheckingNativeTools;

    /// <summary>
    /// Applies the saved update channel, starts the updater and follows preference and updater
    /// changes; a second call does nothing.
    /// </summary>
    public void Initialize()
    {
        if (initialized)
        {
            return;
        }

        initialized = true;
        userPreferences.Changed += UserPreferencesOnChanged;
        updaterService.StatusChanged += UpdaterServiceOnStatusChanged;
        hostRuntime.McpStateChanged += HostRuntimeOnMcpStateChanged;
        // An empty or unparseable saved channel leaves the updater's channel as it is. The channel
        // is set before Start so the updater starts on the saved channel.
        if (Enum.TryParse(userPreferences.UpdateReleaseChannel, ignoreCase: true, out StudioReleaseChannel channel))
        {
            updaterService.SetReleaseChannel(channel);
        }

        // Start's OperationResult is discarded here; the status text reports the outcome instead.
        Start();
    }

    public void Shutdown()
    {
        if (!initialized)
        {
            return;
        }

        initialized = false;
        userPreferences.Changed -= UserPreferencesOnChanged;
        updaterService.StatusChanged -= UpdaterServiceOnStatusChanged;
        hostRuntime.McpStateChanged -= HostRuntimeOnMcpStateChanged;
    }

    /// <summary>
    /// GetTheme may return null, which ApplyTheme ignores.
    /// </summary>
    public void SelectLightTheme() => ApplyTheme(themingService.GetTheme(ThemeKind.Light));

    public void SelectDarkTheme() => ApplyTheme(themingService.GetTheme(ThemeKind.Dark));

    public OperationResult Start()
    {
        // Refreshes after each updater call, so the bound status reflects the result even without
        // a StatusChanged event.
        var result = updaterService.Start();
        RefreshUpdaterState();
        return result;
    }

    public OperationResult CheckForUpdates()
    {
        var result = updaterService.CheckForUpdates();
        RefreshUpdaterState();
        return result;
    }

    public void RefreshUpdaterState()
    {
        updaterStatus = updaterService.GetStatus();
        // An empty property name tells bindings that every property changed, so all
        // updater-derived values are read again.
        OnPropertyChanged(string.Empty);
    }

    /// <summary>
    /// Opens the latest release's download link in the browser.
    /// </summary>
    public async Task<OperationResult> OpenLatestUpdateAsync()
    {
        // Refreshes first, so the link comes from the newest status and not from the constructor's
        // snapshot.
        RefreshUpdaterState();
        if (updaterStatus.LatestDownloadUri is not { } downloadUri)
        {
            return OperationResult.Failure("No update download is available yet. Check for updates first.");
        }

        return await Launcher.Default.OpenAsync(downloadUri)
            ? OperationResult.Success($"Opened {downloadUri}.")
            : OperationResult.Failure($"Could not open {downloadUri}.");
    }

    /// <summary>
    /// Checks both tools once; with force, checks again. A blank path is detected, a given path
    /// validated.
    /// </summary>
    public async Task RefreshNativeToolStatusAsync(bool force = false)
    {
        if (nativeToolsChecked && !force)
        {
            return;
        }

        // The flag is set before any await, so a second call made during the check returns without
        // starting another.
        nativeToolsChecked = true;
        // The results are discarded because each check writes its own status text. adb is checked
        // first, then Xcode, one after the other.
        _ = string.IsNullOrWhiteSpace(AdbPath) ? await AutoDetectAdbAsync() : await ValidateAdbAsync();
        _ = string.IsNullOrWhiteSpace(XcodePath) ? await AutoDetectXcodeAsync() : await ValidateXcodeAsync();
    }

    public Task<AdbToolResolution> AutoDetectAdbAsync()
        => CheckAdbAsync(AdbBridge.AutoDetectAsync);

    public Task<AdbToolResolution> ValidateAdbAsync()
        => CheckAdbAsync(cancellationToken => AdbBridge.ValidateAsync(AdbPath, cancellationToken));

    public Task<OperationResult> AutoDetectXcodeAsync()
        => CheckXcodeAsync(async cancellationToken =>
        {
            // The detected path is written before the description, because DescribeXcodeAsync
            // builds its SimCtlBridge from XcodePath.
            XcodePath = await new SimCtlBridge().FindDeveloperDirectoryAsync(cancellationToken);
            return await DescribeXcodeAsync(cancellationToken);
        });

    public Task<OperationResult> ValidateXcodeAsync()
        => CheckXcodeAsync(async cancellationToken =>
        {
            string path = XcodePath.Trim();
            if (path.Length == 0)
            {
                return OperationResult.Failure("Enter the path of the Xcode developer folder.");
            }

            // The folder must exist before simctl runs against it; otherwise the result is a
            // failure with no tool call.
            return Directory.Exists(path)
                ? await DescribeXcodeAsync(cancellationToken)
                : OperationResult.Failure($"No folder exists at '{path}'.");
        });

    private async Task<AdbToolResolution> CheckAdbAsync(Func<CancellationToken, Task<AdbToolResolution>> resolve)
    {
        var resolution = await RunNativeToolCheckAsync(resolve);
        // A failed resolution leaves AdbPath as the user typed it.
        if (!resolution.IsFound)
        {
            AdbStatusText = resolution.Message;
            return resolution;
        }

        // A found path replaces whatever was typed, so a detection fills in the field.
        AdbPath = resolution.AdbPath;
        try
        {
            // Devices are listed after RunNativeToolCheckAsync has returned, so
            // CanCheckNativeTools is already true again here. Only the three caught exception
            // types turn into status text; any other exception propagates.
            var devices = await new AdbBridge(resolution.AdbPath).GetDevicesAsync();
            AdbStatusText = $"{resolution.Message} {devices.Count(device => device.IsOnline)} device(s) attached.";
        }
        catch (Exception exception) when (exception is InvalidOperationException or TimeoutException or Win32Exception)
        {
            AdbStatusText = $"{resolution.Message} Devices could not be listed: {exception.Message}";
        }

        return resolution;
    }

    private async Task<OperationResult> CheckXcodeAsync(Func<CancellationToken, Task<OperationResult>> check)
    {
        OperationResult result;
        try
        {
            // Only InvalidOperationException becomes a failure result. Other exceptions propagate
            // and leave XcodeStatusText unchanged.
            result = await RunNativeToolCheckAsync(check);
        }
        catch (InvalidOperationException exception)
        {
            result = OperationResult.Failure(exception.Message);
        }

        XcodeStatusText = result.Message;
        return result;
    }

    private async Task<OperationResult> DescribeXcodeAsync(CancellationToken cancellationToken)
    {
        var devices = await new SimCtlBridge(XcodePath).ListDevicesAsync(cancellationToken);
        return OperationResult.Success(
            $"Xcode was found at '{XcodePath}'. {devices.Count(device => device.IsAvailable)} simulator(s), {devices.Count(device => device.IsBooted)} booted.");
    }

    /// <summary>
    /// Checks always receive CancellationToken.None, so they cannot be cancelled from here. The
    /// finally block re-enables checking even when the check throws.
    /// </summary>
    private async Task<T> RunNativeToolCheckAsync<T>(Func<CancellationToken, Task<T>> check)
    {
        isCheckingNativeTools = true;
        OnPropertyChanged(nameof(CanCheckNativeTools));
        try
        {
            return await check(CancellationToken.None);
        }
        finally
        {
            isCheckingNativeTools = false;
            OnPropertyChanged(nameof(CanCheckNativeTools));
        }
    }

    private void ApplyTheme(ITheme? theme)
    {
        if (theme is null)
        {
            return;
        }

        themingService.ApplyTheme(theme, ThemeTrigger);
        // Both notifications are raised because both properties are computed from the current
        // theme.
        OnPropertyChanged(nameof(SelectedThemeOption));
        OnPropertyChanged(nameof(IsDarkThemeSelected));
    }

    /// <summary>
    /// A preference may be changed elsewhere (the cleanup sheet, the MCP panel), so every bound
    /// value is read again.
    /// </summary>
    private void UserPreferencesOnChanged(object? sender, UserPreferenceChangedEventArgs e)
        => UiDispatcher.Run(() => OnPropertyChanged(string.Empty));

    /// <summary>
    /// Marshalled to the UI thread because RefreshUpdaterState raises change notification for every
    /// bound property.
    /// </summary>
    private void UpdaterServiceOnStatusChanged(object? sender, EventArgs e)
        => UiDispatcher.Run(RefreshUpdaterState);

    /// <summary>
    /// Only ServerStatus depends on the MCP state, so only that property is raised.
    /// </summary>
    private void HostRuntimeOnMcpStateChanged(object? sender, EventArgs e)
        => UiDispatcher.Run(() => OnPropertyChanged(nameof(ServerStatus)));
}
