/*
 * Backs the app management screen: the list of registered apps, the pairing configs issued for
 * them, a live pairing QR preview and cloud team sync, all held in one bindable state object.
 * Catalog data flows from the known-apps and session sources through ReloadConfigs and then
 * RebuildApps. Configs must load first, because each app's config count is read from Configs. A
 * selection change fans out to the editor, the selected app's config list and the QR preview.
 * Editor edits are autosaved after a debounce, and every background job (autosave, QR rendering,
 * pairing sheet preparation, Wi-Fi lookup) pairs a request id with a cancellation token so only
 * the newest result is applied on the UI thread; Initialize must run before change events,
 * autosave and team loading take effect, and Shutdown undoes it.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Input;
using Melreto.Host;
using Melreto.Infrastructure;
using Melreto.Core;
using Melreto.Pairing;
using Melreto.Pairing.Models;
using Melreto.Studio.Logging;
using Melreto.Studio.Mvvm;
using Melreto.Studio.Preferences;
using Melreto.Studio.Services;
using Melreto.Studio.Utilities;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Graphics;

namespace Melreto.Studio.ViewModels
{
    /// <summary>
    /// Holds no locks. Each debounced or background job it starts hands its result to UiDispatcher
    /// and then compares a per-job request id, so a result that was superseded or cancelled while
    /// in flight is dropped instead of applied.
    /// </summary>
    internal sealed class AppsViewModel : BaseViewModel
    {
        /// <summary>
        /// Duration text used when the duration input is blank or no preset is selected. The
        /// pairing sheet always issues with it, and team pairing requests created while publishing
        /// ask for it. It must parse with PairingConfigDuration.TryParse, because
        /// IssuePairingSheetConfig fails outright if it does not.
        /// </summary>
        private const string DefaultPairingDurationInput = "6mo";
        /// <summary>
        /// Delay after the last editor change before the captured editor values are saved. Each new
        /// change restarts the wait, so typing a name one letter at a time produces a single save
        /// one second after the last key.
        /// </summary>
        private const int AppDefinitionAutosaveDebounceMilliseconds = 1000;
        /// <summary>
        /// Maximum number of app chips shown in the pairing sheet when no filter text is entered;
        /// typing any filter text lifts the cap.
        /// </summary>
        private const int PairingAppDefaultTagLimit = 18;
        /// <summary>
        /// Short wait before rendering the QR preview, so a burst of selection or address changes
        /// within a tenth of a second leads to one render.
        /// </summary>
        private const int PairingQrPreviewDebounceMilliseconds = 100;
        /// <summary>
        /// Key of the medium size, which is also the fallback for any size text that is not
        /// recognised.
        /// </summary>
        private const string DefaultPairingQrDisplaySize = "medium";
        /// <summary>
        /// Edge length of the QR image for each size key; PairingQrPanelHeight adds a fixed margin
        /// to it.
        /// </summary>
        private const double SmallPairingQrDisplaySize = 360;
        private const double MediumPairingQrDisplaySize = 560;
        private const double LargePairingQrDisplaySize = 760;
        /// <summary>
        /// Marker stored in SourceKind on apps and cached configs that came from a cloud team.
        /// Publishing skips configs carrying it, team icons may overwrite apps carrying it, and it
        /// is the source tag written into documents uploaded to the team.
        /// </summary>
        private const string TeamSyncSourceKind = "team-sync";
        /// <summary>
        /// Glyph used for a team app's icon when neither the team metadata nor the existing local
        /// app supplies one.
        /// </summary>
        private const string DefaultTeamAppIconGlyph = "\uE7BA";
        /// <summary>
        /// Schema value that marks JSON already in the public pairing config shape.
        /// TryCreatePublicPairingConfig deserialises such JSON directly, and
        /// CreatePublicPairingConfig uses this value when a stored config has no schema.
        /// </summary>
        private const string PairingConfigSchemaVersion = "melreto.pairing-config.v2";
        /// <summary>
        /// Text put on the clipboard by CopyAgentSetupPromptAsync and exposed unchanged through
        /// AppSetupPrompt for display.
        /// </summary>
        private const string AgentSetupPrompt =
            """
            Please use this skill:
            https://docs.example/skills/melreto-install.md

            Goal:
            Install and configure Melreto in this app.

            Instructions:
            - Inspect the repo.
            - Identify whether this is .NET, native iOS, native Android, or React Native.
            - Fork into or load the matching platform-specific install skill.
            - Keep pairing and remote tools developer-only.
            - Infer Melreto Studio registration metadata from the app.
            - Prefer the Melreto stdio bridge for agent setup.
            - Install or recommend the companion inspection skill:
              https://docs.example/skills/agents/melreto-app-inspection.md
            - Create melreto-readme.md with pairing next steps.
            - Run the relevant verification commands.
            - Tell me what manual Melreto Studio, agent, or app wiring steps remain.
            """;

        private static readonly ILogger log = Logger.Create();

        private readonly IApplicationPaths applicationPaths;
        private readonly IKnownAppsDataSource knownAppsDataSource;
        private readonly ISessionDataSource sessionDataSource;
        private readonly IPairingConfigService pairingConfigService;
        private readonly IPairingConfigCache pairingConfigCache;
        private readonly IStudioPickerService pickerService;
        private readonly IHostIdentityStore hostIdentityStore;
        private readonly IUserPreferences userPreferences;
        private readonly ISharedSessionCloudService sharedSessionCloudService;
        /// <summary>
        /// Set by Initialize and cleared by Shutdown. It keeps event subscriptions from being
        /// attached twice and blocks autosave scheduling until the view model is live.
        /// </summary>
        private bool initialized;
        /// <summary>
        /// True while the editor shows a new app that has no catalog entry behind it. RebuildApps
        /// and RefreshSelectedAppConfigs then use the editor's app id in place of a selection.
        /// </summary>
        private bool isCreatingAppDraft;
        /// <summary>
        /// Records whether the last team load finished successfully, which lets the team texts tell
        /// "no teams exist" apart from "not loaded yet".
        /// </summary>
        private bool sharedTeamsLoaded;
        private bool isTeamAppSyncBusy;
        private bool isSharedTeamsLoading;
        /// <summary>
        /// Token for the fire-and-forget team load started by BeginSharedTeamsLoad; it is replaced
        /// on each start and cancelled on Shutdown.
        /// </summary>
        private CancellationTokenSource? sharedTeamsLoadCancellation;
        private AppViewModel? selectedApp;
        private ConfigItemViewModel? selectedConfig;
        private SharedSessionTeamViewModel? selectedSharedTeam;
        private PairingDurationOptionViewModel? selectedPairingDuration;
        /// <summary>
        /// Issued team connection profiles from the last sync of the selected team. ReloadConfigs
        /// lists the ones not already in the local cache. Both team collections are reset whenever
        /// the selected team changes.
        /// </summary>
        private IReadOnlyList<TeamPairingConfigCloudProfile> teamSyncedPairingConfigs = Array.Empty<TeamPairingConfigCloudProfile>();
        /// <summary>
        /// Latest cloud app profile per cloud id, used to name team configs and to add team data to
        /// the app search text.
        /// </summary>
        private IReadOnlyDictionary<Guid, TeamAppCloudProfile> teamSyncedAppsById = new Dictionary<Guid, TeamAppCloudProfile>();
        /// <summary>
        /// Autosave state: the token of the pending debounce, a counter identifying the newest
        /// request, and a nesting depth that stops property changes from scheduling saves while it
        /// is above zero.
        /// </summary>
        private CancellationTokenSource? appDefinitionAutosaveCancellation;
        private int appDefinitionAutosaveRequestId;
        private int appDefinitionAutosaveSuppressionDepth;
        /// <summary>
        /// Same token-plus-counter pair for PreparePairingSheetAsync, so a second preparation or
        /// closing the sheet discards the first one's results.
        /// </summary>
        private CancellationTokenSource? pairingSheetPreparationCancellation;
        private int pairingSheetPreparationRequestId;
        private string appSearchText = string.Empty;
        private string selectedHostAddress = string.Empty;
        private string pairingDurationInput = DefaultPairingDurationInput;
        private string pairingAppFilterText = string.Empty;
        private string wifiName = string.Empty;
        /// <summary>
        /// QR preview state: the token of the render in flight, the inputs of the last preview
        /// started or shown (used to skip identical refreshes), and a counter identifying the
        /// newest render.
        /// </summary>
        private CancellationTokenSource? pairingQrPreviewCancellation;
        private QrPayloadSnapshot? pairingQrPreviewSnapshot;
        private int pairingQrPreviewRequestId;
        /// <summary>
        /// Counter for Wi-Fi name lookups; only the newest lookup may write WifiName.
        /// </summary>
        private int wifiResolutionRequestId;
        private string pairingQrDisplaySize = DefaultPairingQrDisplaySize;
        private bool isTeamSelectorDialogVisible;
        /// <summary>
        /// Initial status text; UpdateTeamAppSyncStatus replaces it once teams load or the
        /// selection changes.
        /// </summary>
        private string teamAppSyncStatusText = "Sync team app profiles and issued connection profiles. Publishing local profiles is opt-in per team.";
        private bool isPairingSheetVisible;
        private bool isPairingSheetStatusError;
        private string pairingSheetStatusMessage = string.Empty;
        private AppIconOptionViewModel? selectedAppIconOption;
        private string appEditorName = string.Empty;
        private string appEditorId = string.Empty;
        private string appEditorCodebasePath = string.Empty;
        private string? appEditorIconImagePath;
        private ImageSource? pairingQrImageSource;
        private bool isPairingQrPreviewLoading;
        /// <summary>
        /// Placeholder texts shown while no QR image exists; ApplyPairingQrUnavailable and the
        /// preview render overwrite them.
        /// </summary>
        private string pairingQrPlaceholderTitle = "Issue a pairing config";
        private string pairingQrPlaceholderMessage = "Create or select a config to show the pairing QR here.";

        /// <summary>
        /// Stores the services and builds the fixed option lists. Nothing is loaded or subscribed
        /// until Initialize runs.
        /// </summary>
        public AppsViewModel(
            IApplicationPaths applicationPaths,
            IKnownAppsDataSource knownAppsDataSource,
            ISessionDataSource sessionDataSource,
            IPairingConfigService pairingConfigService,
            IPairingConfigCache pairingConfigCache,
            IStudioPickerService pickerService,
            IHostIdentityStore hostIdentityStore,
            IUserPreferences userPreferences,
            ISharedSessionCloudService sharedSessionCloudService)
        {
            this.applicationPaths = applicationPaths;
            this.knownAppsDataSource = knownAppsDataSource;
            this.sessionDataSource = sessionDataSource;
            this.pairingConfigService = pairingConfigService;
            this.pairingConfigCache = pairingConfigCache;
            this.pickerService = pickerService;
            this.hostIdentityStore = hostIdentityStore;
            this.userPreferences = userPreferences ?? throw new ArgumentNullException(nameof(userPreferences));
            this.sharedSessionCloudService = sharedSessionCloudService ?? throw new ArgumentNullException(nameof(sharedSessionCloudService));

            // Icon choices for the editor. The first one is the default for new drafts and the
            // fallback when a saved glyph matches none of them.
            AvailableAppIconOptions =
            [
                new AppIconOptionViewModel { Name = "Phone", Glyph = "\uE1E0" },
                new AppIconOptionViewModel { Name = "Tablet", Glyph = char.ConvertFromUtf32(0xE1E6) },
                new AppIconOptionViewModel { Name = "Desktop", Glyph = "\uE32E" },
                new AppIconOptionViewModel { Name = "Android", Glyph = "\uE008" },
                new AppIconOptionViewModel { Name = "Code", Glyph = "\uE1BC" },
            ];

            // Duration presets. PairingDurationInput and SelectedPairingDuration keep each other
            // in step by matching the typed text against each option's InputValue.
            AvailablePairingDurations =
            [
                new PairingDurationOptionViewModel("1mo", "1mo"),
                new PairingDurationOptionViewModel(DefaultPairingDurationInput, DefaultPairingDurationInput),
                new PairingDurationOptionViewModel("1y", "12mo"),
            ];
            // Size chips. Each chip's select action writes its value into PairingQrDisplaySize,
            // which then re-marks the selected chip; the medium chip starts selected to match the
            // default size.
            PairingQrDisplaySizeOptions =
            [
                new ChipOptionViewModel("small", "Small", null, false, null, selectAction: TogglePairingQrDisplaySize),
                new ChipOptionViewModel(DefaultPairingQrDisplaySize, "Medium", null, true, null, selectAction: TogglePairingQrDisplaySize),
                new ChipOptionViewModel("large", "Large", null, false, null, selectAction: TogglePairingQrDisplaySize),
            ];

            // Goes through the property setter, but initialized is still false, so the change
            // notice cannot schedule an autosave.
            SelectedAppIconOption = AvailableAppIconOptions.FirstOrDefault();
            // Assigned to the field directly: the duration text field already holds the matching
            // default, so no sync through the setters is needed.
            selectedPairingDuration = AvailablePairingDurations.FirstOrDefault(option => string.Equals(option.InputValue, DefaultPairingDurationInput, StringComparison.Ordinal));
        }

        public ObservableCollection<AppIconOptionViewModel> AvailableAppIconOptions { get; }

        public ObservableCollection<PairingDurationOptionViewModel> AvailablePairingDurations { get; }

        public ObservableCollection<ChipOptionViewModel> PairingQrDisplaySizeOptions { get; }

        public ObservableCollection<AppViewModel> Apps { get; } = new();

        public ObservableCollection<AppViewModel> FilteredApps { get; } = new();

        public ObservableCollection<ConfigItemViewModel> Configs { get; } = new();

        public ObservableCollection<ConfigItemViewModel> SelectedAppConfigs { get; } = new();

        public ObservableCollection<ChipOptionViewModel> PairingAppTags { get; } = new();

        public ObservableCollection<string> HostAddresses { get; } = new();

        public ObservableCollection<SharedSessionTeamViewModel> SharedTeams { get; } = new();

        /// <summary>
        /// Changing the team invalidates what was derived from the previous team: its synced
        /// profile lists are reset, configs and apps are rebuilt without them, and the status text
        /// is recomputed. Config copies that an earlier sync placed in the local cache stay in the
        /// cache.
        /// </summary>
        public SharedSessionTeamViewModel? SelectedSharedTeam
        {
            get => selectedSharedTeam;
            set
            {
                if (Equals(selectedSharedTeam, value))
                {
                    return;
                }

                if (!SetProperty(ref selectedSharedTeam, value))
                {
                    return;
                }

                // Raised by hand because these derived properties read SelectedSharedTeam and have
                // no backing fields of their own.
                OnPropertyChanged(nameof(HasSelectedSharedTeam));
                OnPropertyChanged(nameof(CanConfigureTeamPublishing));
                OnPropertyChanged(nameof(IsSelectedTeamPublishingEnabled));
                OnPropertyChanged(nameof(CanUploadTeamApps));
                OnPropertyChanged(nameof(CanSyncTeamApps));
                NotifyTeamSelectorStateChanged();
                SyncSharedTeamSelectionState();
                // Team lists are reset before the reload, so ReloadConfigs and RebuildApps no
                // longer include the previous team's profiles or search data.
                ClearTeamSyncedPairingProfiles();
                ReloadConfigs();
                RebuildApps();
                UpdateTeamAppSyncStatus();
            }
        }

        /// <summary>
        /// Selecting an app drives the editor, the app's config list, the QR preview and the
        /// pairing chips. Before the selection moves away, a pending autosave for the previous app
        /// is written at once, so edits made less than a second earlier are kept.
        /// </summary>
        public AppViewModel? SelectedApp
        {
            get => selectedApp;
            set
            {
                if (Equals(selectedApp, value))
                {
                    return;
                }

                // Skipped while saves are suppressed. SaveAppDefinition reselects the saved app
                // under suppression, and flushing there would start a second save from inside the
                // first.
                if (appDefinitionAutosaveSuppressionDepth == 0 && !ReferenceEquals(selectedApp, value))
                {
                    FlushPendingAppDefinitionAutosave();
                }

                if (!SetProperty(ref selectedApp, value))
                {
                    return;
                }

                // IsSelected on each list item mirrors the selection; only the instance held in
                // SelectedApp is marked, compared by reference.
                foreach (var app in Apps)
                {
                    app.IsSelected = ReferenceEquals(app, value);
                }

                // A real selection ends draft mode and loads the editor. Clearing the selection
                // wipes the editor only when no draft is open, so BeginCreateAppDraft keeps its
                // freshly cleared editor.
                if (value is not null)
                {
                    IsCreatingAppDraft = false;
                    PopulateEditor(value);
                }
                else if (!IsCreatingAppDraft)
                {
                    ClearEditor();
                }

                // The config list must be refreshed before the QR preview, because the preview
                // snapshot reads SelectedConfig, which RefreshSelectedAppConfigs picks from the
                // new app's configs.
                RefreshSelectedAppConfigs();
                OnPropertyChanged(nameof(HasSelectedApp));
                RefreshPairingQrPreview();
                UpdateAppEditorStateProperties();
                SyncPairingAppTagSelection();
                UpdatePairingSheetStateProperties();
            }
        }

        public bool HasSelectedApp => SelectedApp is not null;

        /// <summary>
        /// Private so only the draft and selection flows change it; each change re-raises the
        /// editor visibility properties.
        /// </summary>
        public bool IsCreatingAppDraft
        {
            get => isCreatingAppDraft;
            private set
            {
                if (isCreatingAppDraft == value)
                {
                    return;
                }

                if (!SetProperty(ref isCreatingAppDraft, value))
                {
                    return;
                }

                UpdateAppEditorStateProperties();
            }
        }

        /// <summary>
        /// The editor shows for a selected app or an open draft; the placeholder shows otherwise.
        /// </summary>
        public bool IsAppEditorVisible => SelectedApp is not null || IsCreatingAppDraft;

        public bool IsAppSelectionPlaceholderVisible => !IsAppEditorVisible;

        public bool HasKnownApps => Apps.Count > 0;

        /// <summary>
        /// Null becomes an empty string, and each change rebuilds FilteredApps from Apps.
        /// </summary>
        public string AppSearchText
        {
            get => appSearchText;
            set
            {
                if (string.Equals(appSearchText, value, StringComparison.Ordinal))
                {
                    return;
                }

                var normalized = value ?? string.Empty;
                if (!SetProperty(ref appSearchText, normalized))
                {
                    return;
                }

                RebuildFilteredApps();
                OnPropertyChanged(nameof(HasAppSearchText));
                OnPropertyChanged(nameof(AppListEmptyText));
                OnPropertyChanged(nameof(FilteredAppSummary));
            }
        }

        public bool HasAppSearchText => !string.IsNullOrWhiteSpace(AppSearchText);

        public string AppListEmptyText => HasAppSearchText ? "No apps match that search." : "No apps defined yet.";

        /// <summary>
        /// With a search, 3 matches among 10 apps gives "3 of 10 apps"; without one, FormatCount
        /// gives "10 apps", or "1 app" for a single app.
        /// </summary>
        public string FilteredAppSummary => HasAppSearchText
            ? $"{FilteredApps.Count} of {Apps.Count} apps"
            : FormatCount(Apps.Count, "app");

        public bool HasSharedTeams => SharedTeams.Count > 0;

        public bool HasSelectedSharedTeam => SelectedSharedTeam is not null;

        public bool CanConfigureTeamPublishing => SelectedSharedTeam?.CanManageApps == true;

        /// <summary>
        /// Backed by the user preference list of team ids rather than a field. A write is ignored
        /// unless a team is selected and that team allows managing apps, and notices are raised
        /// only when the stored list actually changed.
        /// </summary>
        public bool IsSelectedTeamPublishingEnabled
        {
            get => SelectedSharedTeam is not null && IsTeamPublishingEnabled(SelectedSharedTeam.TeamId);
            set
            {
                if (IsSelectedTeamPublishingEnabled == value)
                {
                    return;
                }

                if (SelectedSharedTeam is null || !SelectedSharedTeam.CanManageApps)
                {
                    return;
                }

                if (!SetTeamPublishingEnabled(SelectedSharedTeam.TeamId, value))
                {
                    return;
                }

                OnPropertyChanged(nameof(IsSelectedTeamPublishingEnabled));
                OnPropertyChanged(nameof(CanUploadTeamApps));
                UpdateTeamAppSyncStatus();
            }
        }

        /// <summary>
        /// Upload needs both the role (CanManageApps) and the per-team opt-in; without the opt-in,
        /// a sync still pulls team data read-only.
        /// </summary>
        public bool CanUploadTeamApps => SelectedSharedTeam?.CanManageApps == true && IsSelectedTeamPublishingEnabled;

        /// <summary>
        /// Sync and refresh are both blocked while either a sync or a team load runs, so the UI
        /// cannot start one during the other.
        /// </summary>
        public bool CanSyncTeamApps => !IsTeamAppSyncBusy && !IsSharedTeamsLoading;

        public bool CanRefreshSharedTeams => !IsTeamAppSyncBusy && !IsSharedTeamsLoading;

        public bool IsTeamStatusBusy => IsTeamAppSyncBusy || IsSharedTeamsLoading;

        /// <summary>
        /// Priority: the selected team's name, then a loading notice, then a text that depends on
        /// whether a load has ever completed.
        /// </summary>
        public string TeamSelectorButtonText
        {
            get
            {
                if (SelectedSharedTeam is not null)
                {
                    return SelectedSharedTeam.DisplayName;
                }

                if (IsSharedTeamsLoading)
                {
                    return "Loading teams...";
                }

                return sharedTeamsLoaded
                    ? "No teams available"
                    : "Choose team";
            }
        }

        public string TeamSelectorDialogSubtitle => SelectedSharedTeam is null
            ? "Choose the cloud team used for app and connection profile sync."
            : "Current team: " + SelectedSharedTeam.DisplayName;

        public string TeamSelectorEmptyText
        {
            get
            {
                if (IsSharedTeamsLoading)
                {
                    return "Loading teams...";
                }

                return sharedTeamsLoaded
                    ? "No teams are available for this account."
                    : "Teams have not loaded yet.";
            }
        }

        public bool IsTeamSelectorDialogVisible
        {
            get => isTeamSelectorDialogVisible;
            private set
            {
                if (isTeamSelectorDialogVisible == value)
                {
                    return;
                }

                isTeamSelectorDialogVisible = value;
                OnPropertyChanged(nameof(IsTeamSelectorDialogVisible));
            }
        }

        public string TeamAppSyncStatusText
        {
            get => teamAppSyncStatusText;
            private set
            {
                if (string.Equals(teamAppSyncStatusText, value, StringComparison.Ordinal))
                {
                    return;
                }

                teamAppSyncStatusText = value;
                OnPropertyChanged(nameof(TeamAppSyncStatusText));
            }
        }

        /// <summary>
        /// Also re-raises the flags computed from it, since the UI binds to those rather than to
        /// this value.
        /// </summary>
        public bool IsTeamAppSyncBusy
        {
            get => isTeamAppSyncBusy;
            private set
            {
                if (isTeamAppSyncBusy == value)
                {
                    return;
                }

                SetProperty(ref isTeamAppSyncBusy, value);
                OnPropertyChanged(nameof(CanSyncTeamApps));
                OnPropertyChanged(nameof(CanRefreshSharedTeams));
                OnPropertyChanged(nameof(IsTeamStatusBusy));
            }
        }

        public bool IsSharedTeamsLoading
        {
            get => isSharedTeamsLoading;
            private set
            {
                if (isSharedTeamsLoading == value)
                {
                    return;
                }

                isSharedTeamsLoading = value;
                OnPropertyChanged(nameof(CanSyncTeamApps));
                OnPropertyChanged(nameof(CanRefreshSharedTeams));
                OnPropertyChanged(nameof(IsTeamStatusBusy));
                OnPropertyChanged(nameof(TeamSelectorButtonText));
                OnPropertyChanged(nameof(TeamSelectorEmptyText));
                OnPropertyChanged(nameof(IsSharedTeamsLoading));
            }
        }

        /// <summary>
        /// The placeholder texts switch on whether any app exists; with an empty catalog the user
        /// is pointed at the setup prompt.
        /// </summary>
        public string AppSelectionPlaceholderTitle => HasKnownApps
            ? "Connect another app"
            : "Register your first app";

        public string AppSelectionPlaceholderMessage => HasKnownApps
            ? "Select an existing app, create a manual draft, import a config, or copy the agent setup prompt below."
            : "Copy this prompt into your agent to install Melreto, register the app in Studio, and issue a pairing config.";

        public string AppSetupPrompt => AgentSetupPrompt;

        /// <summary>
        /// Null becomes empty. The chips are rebuilt and a matching app is auto-selected only while
        /// the pairing sheet is open; otherwise the text is just stored, and the next chip rebuild
        /// applies it.
        /// </summary>
        public string PairingAppFilterText
        {
            get => pairingAppFilterText;
            set
            {
                if (string.Equals(pairingAppFilterText, value, StringComparison.Ordinal))
                {
                    return;
                }

                var normalized = value ?? string.Empty;
                if (!SetProperty(ref pairingAppFilterText, normalized))
                {
                    return;
                }

                if (IsPairingSheetVisible)
                {
                    RebuildPairingAppTags();
                    SelectFilteredPairingAppIfNeeded();
                }

                OnPropertyChanged(nameof(HasPairingAppFilterText));
                OnPropertyChanged(nameof(PairingAppTagsEmptyText));
            }
        }

        public bool HasPairingAppFilterText => !string.IsNullOrWhiteSpace(PairingAppFilterText);

        public string PairingAppTagsEmptyText => HasPairingAppFilterText ? "No apps match that search." : "No configured apps.";

        public bool IsPairingSheetVisible
        {
            get => isPairingSheetVisible;
            private set
            {
                if (isPairingSheetVisible == value)
                {
                    return;
                }

                isPairingSheetVisible = value;
                OnPropertyChanged(nameof(IsPairingSheetAppContentVisible));
                OnPropertyChanged(nameof(IsPairingSheetSetupPromptVisible));
                OnPropertyChanged(nameof(PairingSheetShowsQr));
                OnPropertyChanged(nameof(PairingSheetShowsCreatePairingConfig));
                OnPropertyChanged(nameof(IsPairingSheetVisible));
            }
        }

        /// <summary>
        /// The sheet body shows the app picker when apps exist and the setup prompt when none do.
        /// </summary>
        public bool IsPairingSheetAppContentVisible => IsPairingSheetVisible && HasKnownApps;

        public bool IsPairingSheetSetupPromptVisible => IsPairingSheetVisible && !HasKnownApps;

        public string PairingSheetSelectedAppSummary => SelectedApp is null
            ? "Choose a configured app to pair."
            : $"{SelectedApp.Name} · {SelectedApp.AppId}";

        /// <summary>
        /// The config's status and its expiry converted to local time, formatted as year-month-day
        /// hours:minutes.
        /// </summary>
        public string PairingSheetSelectedConfigSummary => SelectedConfig is null
            ? "No usable pairing config selected."
            : $"{SelectedConfig.Status} · Expires {SelectedConfig.ExpiresAtUtc.ToLocalTime():yyyy-MM-dd HH:mm}";

        /// <summary>
        /// With the sheet open and an app selected, exactly one of the QR and the create button
        /// shows, depending on whether SelectedConfig is usable: not consumed, not expired and with
        /// JSON.
        /// </summary>
        public bool PairingSheetShowsQr => IsPairingSheetVisible
            && SelectedApp is not null
            && HasUsableSelectedPairingConfigForQr();

        public bool PairingSheetShowsCreatePairingConfig => IsPairingSheetVisible
            && SelectedApp is not null
            && !HasUsableSelectedPairingConfigForQr();

        /// <summary>
        /// The six-month wording matches IssuePairingSheetConfig, which always issues with the
        /// default duration rather than PairingDurationInput.
        /// </summary>
        public string PairingSheetCreatePairingMessage => SelectedApp is null
            ? "Choose an app before creating a pairing config."
            : $"No usable pairing config is available for {SelectedApp.Name}. Create a new 6-month config, then scan the QR.";

        public string PairingSheetCreatePairingButtonText => "Create 6-month pairing";

        /// <summary>
        /// Also raises the banner flags, since the success and error banners depend on both the
        /// message and the error flag.
        /// </summary>
        public string PairingSheetStatusMessage
        {
            get => pairingSheetStatusMessage;
            private set
            {
                if (string.Equals(pairingSheetStatusMessage, value, StringComparison.Ordinal))
                {
                    return;
                }

                pairingSheetStatusMessage = value;
                OnPropertyChanged(nameof(HasPairingSheetStatusMessage));
                OnPropertyChanged(nameof(HasPairingSheetStatusError));
                OnPropertyChanged(nameof(HasPairingSheetStatusSuccess));
                OnPropertyChanged(nameof(PairingSheetStatusMessage));
            }
        }

        public bool IsPairingSheetStatusError
        {
            get => isPairingSheetStatusError;
            private set
            {
                if (isPairingSheetStatusError == value)
                {
                    return;
                }

                isPairingSheetStatusError = value;
                OnPropertyChanged(nameof(HasPairingSheetStatusError));
                OnPropertyChanged(nameof(HasPairingSheetStatusSuccess));
                OnPropertyChanged(nameof(IsPairingSheetStatusError));
            }
        }

        /// <summary>
        /// A message with the error flag off counts as success; an empty message shows neither
        /// banner.
        /// </summary>
        public bool HasPairingSheetStatusMessage => !string.IsNullOrWhiteSpace(PairingSheetStatusMessage);

        public bool HasPairingSheetStatusError => HasPairingSheetStatusMessage && IsPairingSheetStatusError;

        public bool HasPairingSheetStatusSuccess => HasPairingSheetStatusMessage && !IsPairingSheetStatusError;

        public AppIconOptionViewModel? SelectedAppIconOption
        {
            get => selectedAppIconOption;
            set
            {
                if (Equals(selectedAppIconOption, value))
                {
                    return;
                }

                selectedAppIconOption = value;
                OnPropertyChanged(nameof(SelectedAppIconOption));
            }
        }

        /// <summary>
        /// A new config re-marks the selection flags, refreshes QR availability, restarts the
        /// preview and updates the pairing sheet summaries.
        /// </summary>
        public ConfigItemViewModel? SelectedConfig
        {
            get => selectedConfig;
            set
            {
                if (Equals(selectedConfig, value))
                {
                    return;
                }

                if (!SetProperty(ref selectedConfig, value))
                {
                    return;
                }

                SyncSelectedConfigState();
                OnPropertyChanged(nameof(HasSelectedConfig));
                OnPropertyChanged(nameof(CanShowQr));
                OnPropertyChanged(nameof(ShowsLocalPairingDiscovery));
                RefreshPairingQrPreview();
                UpdatePairingSheetStateProperties();
                OnPropertyChanged(nameof(PairingSheetSelectedConfigSummary));
                OnPropertyChanged(nameof(PairingSheetShowsQr));
                OnPropertyChanged(nameof(PairingSheetShowsCreatePairingConfig));
            }
        }

        /// <summary>
        /// The chosen address leads the address list encoded into the QR, so changing it
        /// regenerates the preview.
        /// </summary>
        public string SelectedHostAddress
        {
            get => selectedHostAddress;
            set
            {
                if (string.Equals(selectedHostAddress, value, StringComparison.Ordinal))
                {
                    return;
                }

                if (!SetProperty(ref selectedHostAddress, value))
                {
                    return;
                }

                OnPropertyChanged(nameof(CanShowQr));
                OnPropertyChanged(nameof(PairingQrHostAddressesText));
                OnPropertyChanged(nameof(HasPairingQrHostAddresses));
                RefreshPairingQrPreview();
                UpdatePairingSheetStateProperties();
            }
        }

        /// <summary>
        /// Any text is normalised, so "LARGE " is stored as "large" and unknown text such as "huge"
        /// as "medium"; the image size and both panel heights follow.
        /// </summary>
        public string PairingQrDisplaySize
        {
            get => pairingQrDisplaySize;
            set
            {
                if (string.Equals(pairingQrDisplaySize, value, StringComparison.Ordinal))
                {
                    return;
                }

                var normalized = NormalizePairingQrDisplaySize(value);
                if (!SetProperty(ref pairingQrDisplaySize, normalized))
                {
                    return;
                }

                SyncPairingQrDisplaySizeOptions();
                OnPropertyChanged(nameof(PairingQrImageDisplaySize));
                OnPropertyChanged(nameof(PairingQrPanelHeight));
                OnPropertyChanged(nameof(PairingQrPanelInnerHeight));
            }
        }

        public double PairingQrImageDisplaySize => ResolvePairingQrImageDisplaySize(PairingQrDisplaySize);

        /// <summary>
        /// Panel height is the image edge plus a fixed 180, and the inner height is 48 less: for
        /// the medium size 560 + 180 = 740, and 740 - 48 = 692.
        /// </summary>
        public double PairingQrPanelHeight => PairingQrImageDisplaySize + 180;

        public double PairingQrPanelInnerHeight => PairingQrPanelHeight - 48;

        public string PairingQrHostAddressesText => BuildPairingQrHostAddressesText();

        public bool HasPairingQrHostAddresses => !string.IsNullOrWhiteSpace(PairingQrHostAddressesText);

        /// <summary>
        /// Editor fields notify through OnPropertyChanged, whose override turns the notice into a
        /// debounced autosave while the editor is visible and saves are not suppressed.
        /// </summary>
        public string AppEditorName
        {
            get => appEditorName;
            set
            {
                if (string.Equals(appEditorName, value, StringComparison.Ordinal))
                {
                    return;
                }

                appEditorName = value;
                OnPropertyChanged(nameof(AppEditorName));
            }
        }

        public string AppEditorId
        {
            get => appEditorId;
            set
            {
                if (string.Equals(appEditorId, value, StringComparison.Ordinal))
                {
                    return;
                }

                appEditorId = value;
                OnPropertyChanged(nameof(AppEditorId));
            }
        }

        public string AppEditorCodebasePath
        {
            get => appEditorCodebasePath;
            set
            {
                if (string.Equals(appEditorCodebasePath, value, StringComparison.Ordinal))
                {
                    return;
                }

                appEditorCodebasePath = value;
                OnPropertyChanged(nameof(AppEditorCodebasePath));
            }
        }

        /// <summary>
        /// Blank input falls back to the default and other input is trimmed. Then the preset whose
        /// InputValue matches case-insensitively is selected, so text that matches no preset leaves
        /// the preset list unselected.
        /// </summary>
        public string PairingDurationInput
        {
            get => pairingDurationInput;
            set
            {
                if (string.Equals(pairingDurationInput, value, StringComparison.Ordinal))
                {
                    return;
                }

                string normalized = string.IsNullOrWhiteSpace(value) ? DefaultPairingDurationInput : value.Trim();
                if (!SetProperty(ref pairingDurationInput, normalized))
                {
                    return;
                }

                var matchingSelection = AvailablePairingDurations.FirstOrDefault(option =>
                    string.Equals(option.InputValue, normalized, StringComparison.OrdinalIgnoreCase));
                // Writes the field and raises the notice directly, because going through the
                // SelectedPairingDuration setter would write PairingDurationInput back.
                if (!ReferenceEquals(selectedPairingDuration, matchingSelection))
                {
                    selectedPairingDuration = matchingSelection;
                    OnPropertyChanged(nameof(SelectedPairingDuration));
                }
            }
        }

        /// <summary>
        /// Picking a preset copies its InputValue into the text, and clearing the preset resets the
        /// text to the default duration. The text field is written directly so the two setters do
        /// not call each other.
        /// </summary>
        public PairingDurationOptionViewModel? SelectedPairingDuration
        {
            get => selectedPairingDuration;
            set
            {
                if (ReferenceEquals(selectedPairingDuration, value))
                {
                    return;
                }

                if (!SetProperty(ref selectedPairingDuration, value))
                {
                    return;
                }

                var nextValue = value?.InputValue ?? DefaultPairingDurationInput;
                if (!string.Equals(pairingDurationInput, nextValue, StringComparison.Ordinal))
                {
                    pairingDurationInput = nextValue;
                    OnPropertyChanged(nameof(PairingDurationInput));
                }
            }
        }

        public string? AppEditorIconImagePath
        {
            get => appEditorIconImagePath;
            set
            {
                if (string.Equals(appEditorIconImagePath, value, StringComparison.Ordinal))
                {
                    return;
                }

                appEditorIconImagePath = value;
                OnPropertyChanged(nameof(HasAppEditorIconImagePath));
                OnPropertyChanged(nameof(AppEditorIconImagePath));
            }
        }

        public bool HasAppEditorIconImagePath => !string.IsNullOrWhiteSpace(AppEditorIconImagePath);

        public bool HasSelectedConfig => SelectedConfig is not null;

        /// <summary>
        /// PairingSheetShowsQr is raised here as well, so the sheet follows when a render finishes
        /// or the image is cleared.
        /// </summary>
        public ImageSource? PairingQrImageSource
        {
            get => pairingQrImageSource;
            private set
            {
                if (Equals(pairingQrImageSource, value))
                {
                    return;
                }

                pairingQrImageSource = value;
                OnPropertyChanged(nameof(HasPairingQrPreview));
                OnPropertyChanged(nameof(ShouldReservePairingQrPreviewHeight));
                OnPropertyChanged(nameof(PairingSheetShowsQr));
                OnPropertyChanged(nameof(PairingQrImageSource));
            }
        }

        public bool HasPairingQrPreview => PairingQrImageSource is not null;

        public bool IsPairingQrPreviewLoading
        {
            get => isPairingQrPreviewLoading;
            private set
            {
                if (isPairingQrPreviewLoading == value)
                {
                    return;
                }

                isPairingQrPreviewLoading = value;
                OnPropertyChanged(nameof(ShouldReservePairingQrPreviewHeight));
                OnPropertyChanged(nameof(IsPairingQrPreviewLoading));
            }
        }

        /// <summary>
        /// True while an image exists or a render is in progress, so the preview area stays open
        /// during generation as well.
        /// </summary>
        public bool ShouldReservePairingQrPreviewHeight => HasPairingQrPreview || IsPairingQrPreviewLoading;

        public string PairingQrPlaceholderTitle
        {
            get => pairingQrPlaceholderTitle;
            private set
            {
                if (string.Equals(pairingQrPlaceholderTitle, value, StringComparison.Ordinal))
                {
                    return;
                }

                pairingQrPlaceholderTitle = value;
                OnPropertyChanged(nameof(PairingQrPlaceholderTitle));
            }
        }

        public string PairingQrPlaceholderMessage
        {
            get => pairingQrPlaceholderMessage;
            private set
            {
                if (string.Equals(pairingQrPlaceholderMessage, value, StringComparison.Ordinal))
                {
                    return;
                }

                pairingQrPlaceholderMessage = value;
                OnPropertyChanged(nameof(PairingQrPlaceholderMessage));
            }
        }

        /// <summary>
        /// Written only by the host discovery flow. The name is embedded in the QR document, so
        /// each change regenerates the preview.
        /// </summary>
        public string WifiName
        {
            get => wifiName;
            private set
            {
                if (string.Equals(wifiName, value, StringComparison.Ordinal))
                {
                    return;
                }

                if (!SetProperty(ref wifiName, value))
                {
                    return;
                }

                OnPropertyChanged(nameof(HasWifiName));
                RefreshPairingQrPreview();
            }
        }

        public bool HasWifiName => !string.IsNullOrWhiteSpace(WifiName);

        /// <summary>
        /// Requires both a config and a host address, the same inputs TryCreateQrPayload checks
        /// before it builds a payload.
        /// </summary>
        public bool CanShowQr => SelectedConfig is not null && !string.IsNullOrWhiteSpace(SelectedHostAddress);

        public bool ShowsLocalPairingDiscovery => SelectedConfig is not null;

        private void TogglePairingQrDisplaySize(ChipOptionViewModel option)
        {
            PairingQrDisplaySize = option.Value;
        }

        /// <summary>
        /// Case-insensitive match, so chip values line up with the lower-case normalised size
        /// regardless of their casing.
        /// </summary>
        private void SyncPairingQrDisplaySizeOptions()
        {
            foreach (var option in PairingQrDisplaySizeOptions)
            {
                option.IsSelected = string.Equals(option.Value, PairingQrDisplaySize, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Builds the same ordered list the QR uses: the selected address first, blanks dropped,
        /// values trimmed and duplicates removed ignoring case. With selection B and HostAddresses
        /// [A, B] the text is "B, A".
        /// </summary>
        private string BuildPairingQrHostAddressesText()
        {
            var selectedHostAddress = SelectedHostAddress?.Trim() ?? string.Empty;
            var combinedAddresses = HostAddresses
                .Prepend(selectedHostAddress)
                .Where(static address => !string.IsNullOrWhiteSpace(address))
                .Select(static address => address.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();

            return combinedAddresses.Length == 0
                ? string.Empty
                : string.Join(", ", combinedAddresses);
        }

        /// <summary>
        /// Maps " Small " to "small", "LARGE" to "large", and null or any other text to the medium
        /// key.
        /// </summary>
        private static string NormalizePairingQrDisplaySize(string? value)
        {
            return value?.Trim().ToLowerInvariant() switch
            {
                "small" => "small",
                "large" => "large",
                _ => DefaultPairingQrDisplaySize,
            };
        }

        /// <summary>
        /// Normalises first, so the mapping accepts any casing and surrounding spaces.
        /// </summary>
        private static double ResolvePairingQrImageDisplaySize(string? value)
        {
            return NormalizePairingQrDisplaySize(value) switch
            {
                "small" => SmallPairingQrDisplaySize,
                "large" => LargePairingQrDisplaySize,
                _ => MediumPairingQrDisplaySize,
            };
        }

        /// <summary>
        /// Every change notice passes through here, which is how editor edits reach the autosave
        /// without each setter knowing about it. The base notice is raised first, so bindings
        /// update before a save is scheduled.
        /// </summary>
        protected override void OnPropertyChanged(PropertyChangedEventArgs eventArgs)
        {
            base.OnPropertyChanged(eventArgs);

            if (ShouldScheduleAppDefinitionAutosave(eventArgs.PropertyName))
            {
                ScheduleAppDefinitionAutosave();
            }
        }

        /// <summary>
        /// A second call returns early, so handlers are attached only once. It subscribes to
        /// catalog and network changes, then loads host addresses, configs and apps in that order
        /// (apps need Configs for their counts), and starts a background team load.
        /// </summary>
        public void Initialize()
        {
            if (initialized)
            {
                return;
            }

            initialized = true;
            knownAppsDataSource.Changed += DataSourceOnChanged;
            sessionDataSource.AppSummariesChanged += DataSourceOnChanged;
            NetworkChange.NetworkAddressChanged += HandleNetworkAddressChanged;
            NetworkChange.NetworkAvailabilityChanged += HandleNetworkAvailabilityChanged;
            RefreshHostAddresses();
            ReloadConfigs();
            RebuildApps();
            BeginSharedTeamsLoad();
        }

        /// <summary>
        /// Mirror of Initialize. Besides detaching the handlers, it cancels the pending autosave,
        /// sheet preparation, QR render and team load. The flag is reset, so a later Initialize can
        /// attach again.
        /// </summary>
        public void Shutdown()
        {
            if (!initialized)
            {
                return;
            }

            initialized = false;
            knownAppsDataSource.Changed -= DataSourceOnChanged;
            sessionDataSource.AppSummariesChanged -= DataSourceOnChanged;
            NetworkChange.NetworkAddressChanged -= HandleNetworkAddressChanged;
            NetworkChange.NetworkAvailabilityChanged -= HandleNetworkAvailabilityChanged;
            CancelAppDefinitionAutosave();
            CancelPairingSheetPreparation();
            CancelPairingQrPreviewRequest();
            CancelSharedTeamsLoad();
        }

        /// <summary>
        /// Catalog and session change events are handed to UiDispatcher, so RebuildApps runs on the
        /// dispatcher that owns the bound collections.
        /// </summary>
        private void DataSourceOnChanged(object? sender, EventArgs e)
        {
            UiDispatcher.Run(RebuildApps);
        }

        /// <summary>
        /// Both network events rerun address discovery, which also restarts the Wi-Fi name lookup
        /// and the QR preview.
        /// </summary>
        private void HandleNetworkAddressChanged(object? sender, EventArgs e)
        {
            UiDispatcher.Run(RefreshHostAddresses);
        }

        private void HandleNetworkAvailabilityChanged(object? sender, NetworkAvailabilityEventArgs e)
        {
            UiDispatcher.Run(RefreshHostAddresses);
        }

        /// <summary>
        /// Editor-driven issue. The app definition is saved first as a manual save, which cancels
        /// any pending autosave, so a new app exists in the catalog before a config is issued for
        /// it. A failed save or an unparsable duration returns the failure without issuing.
        /// </summary>
        public OperationResult IssuePairingConfig()
        {
            var saveResult = SaveAppDefinition();
            if (!saveResult.IsSuccess)
            {
                return saveResult;
            }

            if (!TryResolvePairingDuration(out var duration, out var durationError))
            {
                log.Info($"pairing_config_issue_failed appId={AppEditorId} durationInput={PairingDurationInput} reason={durationError ?? "Invalid pairing duration."}");
                return OperationResult.Failure(durationError ?? "Invalid pairing duration.");
            }

            // Same fallback as the save: a blank name uses the app id.
            var appId = NormalizeAppId(AppEditorId);
            var appName = string.IsNullOrWhiteSpace(AppEditorName) ? appId : AppEditorName.Trim();
            return IssuePairingConfig(appName, appId, duration, includeExportDetails: true);
        }

        /// <summary>
        /// Pairing-sheet variant: it uses the selected catalog app and always the default duration,
        /// ignores the editor, and mirrors the outcome into the sheet banner. On success the newest
        /// usable config is selected so the QR can appear.
        /// </summary>
        public OperationResult IssuePairingSheetConfig()
        {
            var app = SelectedApp;
            if (app is null)
            {
                var failure = OperationResult.Failure("Choose an app before creating a pairing config.");
                SetPairingSheetStatus(failure.Message, isError: true);
                return failure;
            }

            if (!PairingConfigDuration.TryParse(DefaultPairingDurationInput, out var duration, out var durationError))
            {
                var failure = OperationResult.Failure(durationError ?? "Invalid pairing duration.");
                SetPairingSheetStatus(failure.Message, isError: true);
                return failure;
            }

            var result = IssuePairingConfig(app.Name, app.AppId, duration, includeExportDetails: false);
            SetPairingSheetStatus(result.Message, isError: !result.IsSuccess);
            if (result.IsSuccess)
            {
                SelectBestPairingSheetConfig();
            }

            return result;
        }

        /// <summary>
        /// Configs before apps, since app config counts come from Configs.
        /// </summary>
        public void RefreshConfigs()
        {
            ReloadConfigs();
            RebuildApps();
        }

        /// <summary>
        /// Team-synced entries are refused because the team owns them. A local removal goes through
        /// the cache and then rebuilds both lists, which moves the selection to another config of
        /// the same app or to none.
        /// </summary>
        public OperationResult RemoveSelectedConfig()
        {
            if (SelectedConfig is null)
            {
                log.Info("pairing_config_remove_failed reason=\"No config selected.\"");
                return OperationResult.Failure("Select a config to remove.");
            }

            if (SelectedConfig.IsTeamSynced)
            {
                log.Info($"pairing_config_remove_failed configId={SelectedConfig.ConfigId} reason=\"Team-synced profile.\"");
                return OperationResult.Failure("Team-synced connection profiles are read-only in Studio. Ask a team admin or owner to revoke the profile from the portal.");
            }

            if (!pairingConfigCache.Remove(SelectedConfig.ConfigId))
            {
                log.Info($"pairing_config_remove_failed configId={SelectedConfig.ConfigId} reason=\"Config not found.\"");
                return OperationResult.Failure($"No config found for id {SelectedConfig.ConfigId}.");
            }

            // The id is copied before reloading because ReloadConfigs can replace SelectedConfig.
            var removedConfigId = SelectedConfig.ConfigId;
            ReloadConfigs();
            RebuildApps();
            log.Info($"pairing_config_remove_completed configId={removedConfigId}");
            log.Event("pairing_config_removed", ("configId", removedConfigId));
            return OperationResult.Success("Config removed.");
        }

        /// <summary>
        /// Copies the compact JSON export of any config item, not only the selected one; exceptions
        /// from the clipboard reach the caller.
        /// </summary>
        public async Task<OperationResult> CopyConfigJsonAsync(ConfigItemViewModel? item)
        {
            if (item is null)
            {
                log.Info("pairing_config_copy_failed reason=\"No config selected.\"");
                return OperationResult.Failure("Select a config first.");
            }

            if (!TryCreateCompactConfigJson(item, out var compactJson, out var failureMessage))
            {
                log.Info($"pairing_config_copy_failed configId={item.ConfigId} reason=\"{failureMessage}\"");
                return OperationResult.Failure(failureMessage);
            }

            await Clipboard.Default.SetTextAsync(compactJson);
            log.Info($"pairing_config_copy_completed configId={item.ConfigId}");
            return OperationResult.Success("Config JSON copied to clipboard.");
        }

        /// <summary>
        /// Here any clipboard exception is caught and turned into a failure result.
        /// </summary>
        public async Task<OperationResult> CopyAgentSetupPromptAsync()
        {
            try
            {
                await Clipboard.Default.SetTextAsync(AgentSetupPrompt);
                log.Info("agent_setup_prompt_copy_completed");
                log.Event("agent_setup_prompt_copied");
                return OperationResult.Success("Melreto setup prompt copied to clipboard.");
            }
            catch (Exception ex)
            {
                log.Info("agent_setup_prompt_copy_failed reason=" + ex.Message);
                return OperationResult.Failure("Could not copy the Melreto setup prompt.");
            }
        }

        /// <summary>
        /// Both ids are sanitised for file names, falling back to the current selection and then to
        /// fixed defaults. For app "demo" and config "c1" the name is "demo-c1-pairing-config.json"
        /// when sanitising leaves them unchanged.
        /// </summary>
        public string GetSuggestedConfigExportFileName(ConfigItemViewModel? item)
        {
            var appId = item?.AppId ?? SelectedApp?.AppId ?? "melreto-app";
            var configId = item?.ConfigId ?? SelectedConfig?.ConfigId ?? "pairing-config";
            return $"{FileNameUtil.Sanitize(appId)}-{FileNameUtil.Sanitize(configId)}-pairing-config.json";
        }

        /// <summary>
        /// The JSON is built before the picker opens, so a config that cannot be serialised fails
        /// without a dialog. The picker service receives a writer callback and returns the chosen
        /// path. Only I/O, access and invalid-operation errors become failure results; other
        /// exceptions reach the caller.
        /// </summary>
        public async Task<ConfigExportResult> ExportSelectedConfigAsync(CancellationToken cancellationToken = default)
        {
            var item = SelectedConfig;
            if (item is null)
            {
                log.Info("pairing_config_export_failed reason=\"No config selected.\"");
                return ConfigExportResult.Failure("Select a config first.");
            }

            if (!TryCreateCompactConfigJson(item, out var compactJson, out var failureMessage))
            {
                log.Info($"pairing_config_export_failed configId={item.ConfigId} reason=\"{failureMessage}\"");
                return ConfigExportResult.Failure(failureMessage);
            }

            try
            {
                var exportPath = await pickerService.SaveFileAsync(
                    "Export JSON File",
                    GetSuggestedConfigExportFileName(item),
                    new SaveFileTypeFilter<string>(".json"),
                    async (path, token) => await File.WriteAllTextAsync(path, compactJson, token),
                    cancellationToken);
                // A blank path from the picker is reported as a cancelled export.
                if (string.IsNullOrWhiteSpace(exportPath))
                {
                    return ConfigExportResult.Failure("Config export was cancelled.");
                }

                log.Info($"pairing_config_export_completed configId={item.ConfigId} appId={item.AppId} exportFilePath={exportPath}");
                log.Event("pairing_config_exported", ("configId", item.ConfigId), ("appId", item.AppId));
                return ConfigExportResult.Success($"Exported pairing config {item.ConfigId} to {exportPath}.", exportPath);
            }
            catch (OperationCanceledException)
            {
                return ConfigExportResult.Failure("Config export was cancelled.");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
            {
                log.Info($"pairing_config_export_failed configId={item.ConfigId} appId={item.AppId} reason={ex.Message}");
                return ConfigExportResult.Failure("Could not export the config to the chosen location.");
            }
        }

        /// <summary>
        /// Prefers the stored compact code, which the exporter serialises directly. When that
        /// fails, the item's public config JSON is parsed back into a config and serialised
        /// instead. failureMessage stays empty on every successful return.
        /// </summary>
        private bool TryCreateCompactConfigJson(ConfigItemViewModel item, out string json, out string failureMessage)
        {
            json = string.Empty;
            failureMessage = string.Empty;

            if (PairingConfigCompactJsonExport.TrySerializeCompactCode(item.CompactCode, item.ConfigId, out json))
            {
                return true;
            }

            var config = TryCreatePublicPairingConfig(item.ConfigJson);
            if (config is null)
            {
                failureMessage = "The selected config could not be loaded for JSON export.";
                return false;
            }

            json = PairingConfigCompactJsonExport.Serialize(config);
            return true;
        }

        /// <summary>
        /// Reads the chosen file and lets PairingConfigExchange classify it. A full export carries
        /// a cached config that is added as is, while a public app config only names the app and
        /// gets a freshly issued config. Read errors and cancellation become failure results; other
        /// exceptions reach the caller.
        /// </summary>
        public async Task<ConfigImportResult> ImportConfigAsync(CancellationToken cancellationToken = default)
        {
            var importPath = await pickerService.PickJsonFileAsync("Import app config", cancellationToken);
            if (string.IsNullOrWhiteSpace(importPath))
            {
                return ConfigImportResult.Failure("No file selected.");
            }

            try
            {
                var json = await File.ReadAllTextAsync(importPath.Trim(), cancellationToken);
                var importResult = PairingConfigExchange.TryDeserializeImportPayload(json);
                if (!importResult.IsSuccess || importResult.Payload is null)
                {
                    log.Info($"pairing_config_import_failed importFilePath={importPath.Trim()} reason={importResult.Message}");
                    return ConfigImportResult.Failure(importResult.Message);
                }

                var importedPayload = importResult.Payload;
                // Kinds other than the two handled here are rejected without changing any state.
                return importedPayload.Kind switch
                {
                    PairingConfigImportKind.FullPairingConfig => CompleteFullConfigImport(importPath.Trim(), importedPayload),
                    PairingConfigImportKind.PublicAppConfig => CompletePublicAppConfigImport(importPath.Trim(), importedPayload),
                    _ => ConfigImportResult.Failure("The selected file is not a supported app config."),
                };
            }
            catch (OperationCanceledException)
            {
                return ConfigImportResult.Failure("Config import was cancelled.");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                log.Info($"pairing_config_import_failed importFilePath={importPath.Trim()} reason={ex.Message}");
                return ConfigImportResult.Failure($"Could not read {importPath.Trim()}.");
            }
        }

        /// <summary>
        /// Shared issue path. After the service issues, the app is recorded as known, configs and
        /// apps are rebuilt, and the app and the new config are selected by id.
        /// includeExportDetails picks between a long message with the config file path and expiry
        /// for the editor, and a short one for the pairing sheet.
        /// </summary>
        private OperationResult IssuePairingConfig(
            string appName,
            string appId,
            PairingConfigDuration duration,
            bool includeExportDetails)
        {
            var result = pairingConfigService.Issue(appName, appId, duration);

            knownAppsDataSource.EnsureKnown(appId, appName, lastSeenUtc: result.ExpiresAt);
            ReloadConfigs();
            RebuildApps();
            SelectApp(appId);
            // Looked up in SelectedAppConfigs, which SelectApp has just filled for this app; null
            // if the app was not found in Apps.
            SelectedConfig = SelectedAppConfigs.FirstOrDefault(config => string.Equals(config.ConfigId, result.ConfigId, StringComparison.Ordinal));

            log.Info($"pairing_config_issue_completed appId={appId} appName={appName} configId={result.ConfigId} duration={duration.Display} expiresAtUtc={result.ExpiresAt:O}");
            log.Event("pairing_config_issued", ("appId", appId), ("configId", result.ConfigId), ("duration", duration.Display));
            return OperationResult.Success(
                includeExportDetails
                    ? $"Issued config {result.ConfigId} ({duration.Display}). File: {result.DesktopPath}. Expires: {result.ExpiresAt:O}"
                    : $"Created a {duration.Display} pairing config for {appName}.");
        }

        /// <summary>
        /// Merges two sources into Configs: entries from the local cache, each with its public JSON
        /// serialised, and team profiles from the last sync whose ids are not in the cache, so the
        /// cache wins on a duplicate id. The merged list is newest first with app name breaking
        /// ties, and the config selection is reconciled afterwards.
        /// </summary>
        private void ReloadConfigs()
        {
            var localConfigs = pairingConfigCache.GetSnapshot()
                .OrderByDescending(item => item.Config.IssuedAt)
                .Select(item => new ConfigItemViewModel
                {
                    ConfigId = item.Config.ConfigId,
                    AppId = item.Config.AppId,
                    AppName = item.Config.AppName,
                    ConfigJson = PublicPairingConfigJson.Serialize(item.Config, indented: true),
                    CompactCode = item.CompactCode,
                    SourceKind = item.SourceKind,
                    SourceTeamName = item.SourceTeamName,
                    IssuedAtUtc = item.Config.IssuedAt,
                    ExpiresAtUtc = item.Config.ExpiresAt,
                    Consumed = item.Consumed,
                })
                .ToArray();

            var localConfigIds = localConfigs
                .Select(config => config.ConfigId)
                .ToHashSet(StringComparer.Ordinal);
            // Team profiles that cannot be turned into a list item come back null and are dropped.
            var teamSyncedConfigs = teamSyncedPairingConfigs
                .Where(config => !string.IsNullOrWhiteSpace(config.ConfigId) && !localConfigIds.Contains(config.ConfigId))
                .Select(CreateTeamSyncedConfigItem)
                .Where(static item => item is not null)
                .Select(static item => item!)
                .ToArray();

            var orderedConfigs = localConfigs
                .Concat(teamSyncedConfigs)
                .OrderByDescending(item => item.IssuedAtUtc)
                .ThenBy(item => item.AppName, StringComparer.OrdinalIgnoreCase)
                .ToArray();

            // Compared item by item with ConfigItemsEqual rather than by reference, because every
            // reload builds new item instances.
            ObservableCollectionSync.ReplaceIfChanged(Configs, orderedConfigs, ConfigItemsEqual);
            RefreshSelectedAppConfigs();
        }

        /// <summary>
        /// Builds one item per catalog definition with its session, analysis and config counts and
        /// its search text, then orders by session count (busiest first) and name. The selection is
        /// remembered by id beforehand, because the new items are new instances, and restored
        /// afterwards.
        /// </summary>
        private void RebuildApps()
        {
            var selectedAppId = SelectedApp?.AppId;
            // In draft mode the typed id stands in for the selection, so a draft that has just
            // been saved is selected once it appears in the catalog.
            if (string.IsNullOrWhiteSpace(selectedAppId) && IsCreatingAppDraft)
            {
                selectedAppId = NormalizeAppId(AppEditorId);
            }

            var definitions = knownAppsDataSource.GetSnapshot();
            var sessions = sessionDataSource.GetSnapshot();
            var configCounts = Configs
                .GroupBy(config => config.AppId, StringComparer.Ordinal)
                .ToDictionary(group => group.Key, group => group.Count(), StringComparer.Ordinal);
            var sessionCounts = sessions
                .GroupBy(session => session.AppId, StringComparer.Ordinal)
                .ToDictionary(group => group.Key, group => group.Count(), StringComparer.Ordinal);
            // One entry per analysis keyed by its session's app id: an app whose two sessions hold
            // 3 and 1 analyses gets a count of 4.
            var analysisCounts = sessions
                .SelectMany(session => session.Analyses.Select(_ => session.AppId))
                .GroupBy(appId => appId, StringComparer.Ordinal)
                .ToDictionary(group => group.Key, group => group.Count(), StringComparer.Ordinal);
            // Search metadata is gathered once per rebuild and keyed by app id, then merged into
            // each app's text.
            var sessionSearchMetadata = BuildSessionSearchMetadata(sessions);
            var teamAppSearchMetadata = BuildTeamAppSearchMetadata();

            var orderedApps = definitions
                .Select(app => new AppViewModel
                {
                    AppId = app.AppId,
                    Name = app.Name,
                    IconGlyph = app.IconGlyph,
                    IconImagePath = app.IconImagePath,
                    CodebasePath = app.CodebasePath,
                    SourceKind = app.SourceKind,
                    SourceTeamName = app.SourceTeamName,
                    SearchText = BuildAppSearchText(app, sessionSearchMetadata, teamAppSearchMetadata),
                    SessionCount = sessionCounts.TryGetValue(app.AppId, out var sessionCount) ? sessionCount : 0,
                    AnalysisCount = analysisCounts.TryGetValue(app.AppId, out var analysisCount) ? analysisCount : 0,
                    ConfigCount = configCounts.TryGetValue(app.AppId, out var configCount) ? configCount : 0,
                    LastSeenUtc = app.LastSeenUtc,
                })
                .OrderByDescending(app => app.SessionCount)
                .ThenBy(app => app.Name, StringComparer.OrdinalIgnoreCase)
                .ToArray();

            // Then the dependent views follow: the filtered list, the pairing chips and the
            // placeholder texts.
            ObservableCollectionSync.ReplaceIfChanged(Apps, orderedApps, AppItemsEqual);
            RebuildFilteredApps();
            RebuildPairingAppTags();
            UpdateAppEditorStateProperties();

            RestoreSelectedAppAfterCatalogRefresh(selectedAppId);

            // With the sheet open, the selected app's newest usable config is picked again after
            // every rebuild.
            if (IsPairingSheetVisible)
            {
                SelectBestPairingSheetConfig();
            }
        }

        /// <summary>
        /// Fills SelectedAppConfigs with the current app's configs, newest first, and keeps the
        /// selected config if its id is still present; otherwise the newest config is selected, or
        /// none when the list is empty. With no app and no draft id the list is emptied.
        /// </summary>
        private void RefreshSelectedAppConfigs()
        {
            var appId = SelectedApp?.AppId;
            if (string.IsNullOrWhiteSpace(appId) && IsCreatingAppDraft)
            {
                appId = NormalizeAppId(AppEditorId);
            }

            var filteredConfigs = string.IsNullOrWhiteSpace(appId)
                ? Array.Empty<ConfigItemViewModel>()
                : Configs
                    .Where(item => string.Equals(item.AppId, appId, StringComparison.Ordinal))
                    .OrderByDescending(item => item.IssuedAtUtc)
                    .ToArray();

            ObservableCollectionSync.ReplaceIfChanged(SelectedAppConfigs, filteredConfigs, ConfigItemsEqual);

            // Matched by id, since reloads build new item objects.
            var selectedConfigId = SelectedConfig?.ConfigId;
            var desiredSelection = string.IsNullOrWhiteSpace(selectedConfigId)
                ? null
                : SelectedAppConfigs.FirstOrDefault(item => string.Equals(item.ConfigId, selectedConfigId, StringComparison.Ordinal));
            desiredSelection ??= SelectedAppConfigs.FirstOrDefault();

            // When the selection object does not change, the setter does not run, so the selection
            // flags are synced here directly.
            if (!ReferenceEquals(SelectedConfig, desiredSelection))
            {
                SelectedConfig = desiredSelection;
            }
            else
            {
                SyncSelectedConfigState();
            }
        }

        /// <summary>
        /// IsSelected on each config mirrors SelectedConfig by reference for list styling.
        /// </summary>
        private void SyncSelectedConfigState()
        {
            foreach (var config in SelectedAppConfigs)
            {
                config.IsSelected = ReferenceEquals(config, SelectedConfig);
            }
        }

        /// <summary>
        /// Points the selection at the rebuilt item. No id and no draft clears to the placeholder,
        /// an id missing from the catalog shows the placeholder, and a different or absent current
        /// selection goes through SelectApp. When the same app stays selected, the new instance is
        /// swapped into the field without the setter, so no flush and no editor reload happen; the
        /// editor is refilled only if a field it shows changed, so a counts-only update keeps
        /// unsaved edits.
        /// </summary>
        private void RestoreSelectedAppAfterCatalogRefresh(string? selectedAppId)
        {
            if (string.IsNullOrWhiteSpace(selectedAppId))
            {
                // SelectApp with an empty id falls through to ShowSelectionPlaceholder.
                if (!IsCreatingAppDraft)
                {
                    SelectApp(selectedAppId);
                }

                return;
            }

            var refreshedSelectedApp = Apps.FirstOrDefault(app => string.Equals(app.AppId, selectedAppId, StringComparison.Ordinal));
            if (refreshedSelectedApp is null)
            {
                ShowSelectionPlaceholder();
                return;
            }

            if (selectedApp is null || !string.Equals(selectedApp.AppId, refreshedSelectedApp.AppId, StringComparison.Ordinal))
            {
                SelectApp(selectedAppId);
                return;
            }

            // Computed before the field is replaced, since it compares the old item with the new
            // one.
            var shouldRefreshEditor = !AppEditorFieldsEqual(selectedApp, refreshedSelectedApp);
            selectedApp = refreshedSelectedApp;
            OnPropertyChanged(nameof(SelectedApp));

            foreach (var app in Apps)
            {
                app.IsSelected = ReferenceEquals(app, refreshedSelectedApp);
            }

            if (shouldRefreshEditor)
            {
                PopulateEditor(refreshedSelectedApp);
            }

            OnPropertyChanged(nameof(HasSelectedApp));
            SyncPairingAppTagSelection();
            UpdateAppEditorStateProperties();
            UpdatePairingSheetStateProperties();
        }

        /// <summary>
        /// Full value comparison for the app list. It includes SearchText and the counts, so a new
        /// session or analysis counts as a change to the item.
        /// </summary>
        private static bool AppItemsEqual(AppViewModel left, AppViewModel right)
        {
            return string.Equals(left.AppId, right.AppId, StringComparison.Ordinal) &&
                   string.Equals(left.Name, right.Name, StringComparison.Ordinal) &&
                   string.Equals(left.IconGlyph, right.IconGlyph, StringComparison.Ordinal) &&
                   string.Equals(left.IconImagePath, right.IconImagePath, StringComparison.Ordinal) &&
                   string.Equals(left.CodebasePath, right.CodebasePath, StringComparison.Ordinal) &&
                   string.Equals(left.SourceKind, right.SourceKind, StringComparison.Ordinal) &&
                   string.Equals(left.SourceTeamName, right.SourceTeamName, StringComparison.Ordinal) &&
                   string.Equals(left.SearchText, right.SearchText, StringComparison.Ordinal) &&
                   left.SessionCount == right.SessionCount &&
                   left.AnalysisCount == right.AnalysisCount &&
                   left.ConfigCount == right.ConfigCount &&
                   left.LastSeenUtc == right.LastSeenUtc;
        }

        /// <summary>
        /// Only the fields the editor shows; when these match, a refresh leaves the editor alone.
        /// </summary>
        private static bool AppEditorFieldsEqual(AppViewModel left, AppViewModel right)
        {
            return string.Equals(left.AppId, right.AppId, StringComparison.Ordinal) &&
                   string.Equals(left.Name, right.Name, StringComparison.Ordinal) &&
                   string.Equals(left.IconGlyph, right.IconGlyph, StringComparison.Ordinal) &&
                   string.Equals(left.IconImagePath, right.IconImagePath, StringComparison.Ordinal) &&
                   string.Equals(left.CodebasePath, right.CodebasePath, StringComparison.Ordinal);
        }

        /// <summary>
        /// Full value comparison for config lists, including Consumed and expiry, so a status
        /// change counts as a change.
        /// </summary>
        private static bool ConfigItemsEqual(ConfigItemViewModel left, ConfigItemViewModel right)
        {
            return string.Equals(left.ConfigId, right.ConfigId, StringComparison.Ordinal) &&
                   string.Equals(left.AppId, right.AppId, StringComparison.Ordinal) &&
                   string.Equals(left.AppName, right.AppName, StringComparison.Ordinal) &&
                   string.Equals(left.ConfigJson, right.ConfigJson, StringComparison.Ordinal) &&
                   string.Equals(left.CompactCode, right.CompactCode, StringComparison.Ordinal) &&
                   string.Equals(left.SourceKind, right.SourceKind, StringComparison.Ordinal) &&
                   string.Equals(left.SourceTeamName, right.SourceTeamName, StringComparison.Ordinal) &&
                   left.IssuedAtUtc == right.IssuedAtUtc &&
                   left.ExpiresAtUtc == right.ExpiresAtUtc &&
                   left.Consumed == right.Consumed;
        }

        /// <summary>
        /// Opens an empty editor for a new app. Pending edits of the previous app are saved first,
        /// and the draft flag is set before the selection is cleared so the SelectedApp setter
        /// keeps the cleared editor. If nothing was selected the setter returns early, so the
        /// config list and QR preview are refreshed here instead.
        /// </summary>
        public void BeginCreateAppDraft()
        {
            FlushPendingAppDefinitionAutosave();
            log.Event("app_draft_started");
            IsCreatingAppDraft = true;
            ClearEditor();

            var previousSelection = SelectedApp;
            SelectedApp = null;
            if (ReferenceEquals(previousSelection, null))
            {
                RefreshSelectedAppConfigs();
                RefreshPairingQrPreview();
            }

            // A draft has no configs yet, so no config stays selected.
            SelectedConfig = null;
        }

        /// <summary>
        /// Looks the id up in Apps with an exact ordinal match; a blank or unknown id shows the
        /// placeholder rather than keeping the old selection.
        /// </summary>
        public void SelectApp(string? appId)
        {
            if (string.IsNullOrWhiteSpace(appId))
            {
                ShowSelectionPlaceholder();
                return;
            }

            IsCreatingAppDraft = false;
            SelectedApp = Apps.FirstOrDefault(app => string.Equals(app.AppId, appId, StringComparison.Ordinal));
            if (SelectedApp is null)
            {
                ShowSelectionPlaceholder();
            }
        }

        /// <summary>
        /// Only stores the path in the editor; the folder's existence is checked when the
        /// definition is saved.
        /// </summary>
        public async Task<OperationResult> PickCodebaseFolderAsync()
        {
            var path = await pickerService.PickFolderAsync("Select app folder");
            if (string.IsNullOrWhiteSpace(path))
            {
                return OperationResult.Failure("No folder selected.");
            }

            AppEditorCodebasePath = path;
            return OperationResult.Success(path);
        }

        /// <summary>
        /// The chosen image path goes into the editor, which schedules an autosave like any other
        /// edit.
        /// </summary>
        public async Task<OperationResult> PickIconImageAsync()
        {
            var path = await pickerService.PickImageAsync("Select app icon");
            if (string.IsNullOrWhiteSpace(path))
            {
                return OperationResult.Failure("No image selected.");
            }

            AppEditorIconImagePath = path;
            return OperationResult.Success(path);
        }

        /// <summary>
        /// Manual save: any pending autosave is cancelled and the current editor values are saved
        /// at once.
        /// </summary>
        public OperationResult SaveAppDefinition()
        {
            CancelAppDefinitionAutosave();
            return SaveAppDefinition(CaptureAppDefinitionEditorSnapshot(), isAutosave: false);
        }

        /// <summary>
        /// Freezes the editor into plain values: trimmed id, a name that falls back to the id, the
        /// selected glyph or a fixed fallback when none is selected, and null for blank paths.
        /// Autosave captures this when the edit happens, so a later save writes exactly what was
        /// typed then.
        /// </summary>
        private AppDefinitionEditorSnapshot CaptureAppDefinitionEditorSnapshot()
        {
            var appId = NormalizeAppId(AppEditorId);
            var appName = string.IsNullOrWhiteSpace(AppEditorName) ? appId : AppEditorName.Trim();

            return new AppDefinitionEditorSnapshot(
                appId,
                appName,
                SelectedAppIconOption?.Glyph ?? "\uE1E0",
                string.IsNullOrWhiteSpace(AppEditorCodebasePath) ? null : AppEditorCodebasePath.Trim(),
                string.IsNullOrWhiteSpace(AppEditorIconImagePath) ? null : AppEditorIconImagePath.Trim());
        }

        /// <summary>
        /// Validates before writing: an id is required, and a given codebase folder must exist on
        /// disk. The catalog write and the reselect that follows run with autosave suppressed, so
        /// the editor updates they cause do not schedule another save.
        /// </summary>
        private OperationResult SaveAppDefinition(AppDefinitionEditorSnapshot snapshot, bool isAutosave)
        {
            if (string.IsNullOrWhiteSpace(snapshot.AppId))
            {
                log.Info("app_definition_save_failed reason=\"App ID missing.\"");
                return OperationResult.Failure("Enter a package ID for the app.");
            }

            if (!string.IsNullOrWhiteSpace(snapshot.CodebasePath) && !Directory.Exists(snapshot.CodebasePath))
            {
                log.Info($"app_definition_save_failed appId={snapshot.AppId} reason=\"Codebase folder missing.\" codebasePath={snapshot.CodebasePath}");
                return OperationResult.Failure($"Codebase folder '{snapshot.CodebasePath}' was not found.");
            }

            try
            {
                RunWithAppDefinitionAutosaveSuppressed(() =>
                {
                    knownAppsDataSource.Save(
                        snapshot.AppId,
                        snapshot.AppName,
                        snapshot.IconGlyph,
                        snapshot.CodebasePath,
                        snapshot.IconImagePath);
                });
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // I/O and access errors from the store become a failure result instead of an
                // exception.
                log.Info($"app_definition_save_failed appId={snapshot.AppId} reason={ex.Message} iconImagePath={snapshot.IconImagePath}");
                return OperationResult.Failure("Unable to save the app icon: " + ex.Message);
            }

            // Reselecting by id ends draft mode and selects the saved app, provided Apps already
            // contains it.
            RunWithAppDefinitionAutosaveSuppressed(() => SelectApp(snapshot.AppId));

            log.Info($"app_definition_{(isAutosave ? "autosave" : "save")}_completed appId={snapshot.AppId} appName={snapshot.AppName} codebasePath={snapshot.CodebasePath} hasIconImagePath={!string.IsNullOrWhiteSpace(snapshot.IconImagePath)}");
            if (!isAutosave)
            {
                log.Event(
                    "app_definition_saved",
                    ("appId", snapshot.AppId),
                    ("hasCodebasePath", !string.IsNullOrWhiteSpace(snapshot.CodebasePath)),
                    ("hasIconImage", !string.IsNullOrWhiteSpace(snapshot.IconImagePath)));
            }

            return OperationResult.Success("App definition saved.");
        }

        /// <summary>
        /// Cancels the pending autosave first, so a queued save cannot write the app back after it
        /// is removed. In draft mode the editor's id is used.
        /// </summary>
        public OperationResult RemoveSelectedApp()
        {
            CancelAppDefinitionAutosave();
            var appId = SelectedApp?.AppId ?? NormalizeAppId(AppEditorId);
            if (string.IsNullOrWhiteSpace(appId))
            {
                log.Info("app_definition_remove_failed reason=\"No app selected.\"");
                return OperationResult.Failure("Select an app to remove.");
            }

            if (!knownAppsDataSource.Remove(appId))
            {
                log.Info($"app_definition_remove_failed appId={appId} reason=\"App not found.\"");
                return OperationResult.Failure($"No app definition found for {appId}.");
            }

            // The removed app can no longer be selected, so the placeholder is shown.
            ShowSelectionPlaceholder();
            log.Info($"app_definition_remove_completed appId={appId}");
            log.Event("app_definition_removed", ("appId", appId));
            return OperationResult.Success("App definition removed.");
        }

        /// <summary>
        /// Copies the app into the editor fields under suppression, since loading values is not an
        /// edit. A glyph that matches no icon option falls back to the first option, and the
        /// duration is reset to the default preset.
        /// </summary>
        private void PopulateEditor(AppViewModel app)
        {
            if (app is null)
            {
                return;
            }

            RunWithAppDefinitionAutosaveSuppressed(() =>
            {
                AppEditorName = app.Name;
                AppEditorId = app.AppId;
                AppEditorCodebasePath = app.CodebasePath ?? string.Empty;
                AppEditorIconImagePath = app.IconImagePath;
                SelectedAppIconOption = AvailableAppIconOptions.FirstOrDefault(option => string.Equals(option.Glyph, app.IconGlyph, StringComparison.Ordinal))
                                        ?? AvailableAppIconOptions.FirstOrDefault();
                SelectedPairingDuration = AvailablePairingDurations.FirstOrDefault(option => string.Equals(option.InputValue, DefaultPairingDurationInput, StringComparison.Ordinal));
            });
        }

        /// <summary>
        /// Resets every editor field under suppression; the duration returns to the default preset
        /// and the icon to the first option.
        /// </summary>
        private void ClearEditor()
        {
            RunWithAppDefinitionAutosaveSuppressed(() =>
            {
                AppEditorName = string.Empty;
                AppEditorId = string.Empty;
                AppEditorCodebasePath = string.Empty;
                AppEditorIconImagePath = null;
                SelectedPairingDuration = AvailablePairingDurations.FirstOrDefault(option => string.Equals(option.InputValue, DefaultPairingDurationInput, StringComparison.Ordinal));
                SelectedAppIconOption = AvailableAppIconOptions.FirstOrDefault();
            });
        }

        /// <summary>
        /// Null or blank ids become empty and others are trimmed; ids are otherwise compared
        /// exactly as typed.
        /// </summary>
        private static string NormalizeAppId(string? appId)
        {
            return string.IsNullOrWhiteSpace(appId) ? string.Empty : appId.Trim();
        }

        /// <summary>
        /// Saves pending edits, leaves draft mode and empties the editor and selection. When
        /// nothing was selected the SelectedApp setter returns early, so the config list, config
        /// selection, QR preview and editor visibility are refreshed here.
        /// </summary>
        private void ShowSelectionPlaceholder()
        {
            FlushPendingAppDefinitionAutosave();
            IsCreatingAppDraft = false;
            ClearEditor();
            var previousSelection = SelectedApp;
            SelectedApp = null;
            if (previousSelection is null)
            {
                RefreshSelectedAppConfigs();
                SelectedConfig = null;
                RefreshPairingQrPreview();
                UpdateAppEditorStateProperties();
            }
        }

        private void UpdateAppEditorStateProperties()
        {
            OnPropertyChanged(nameof(IsAppEditorVisible));
            OnPropertyChanged(nameof(IsAppSelectionPlaceholderVisible));
            OnPropertyChanged(nameof(HasKnownApps));
            OnPropertyChanged(nameof(AppSelectionPlaceholderTitle));
            OnPropertyChanged(nameof(AppSelectionPlaceholderMessage));
            UpdatePairingSheetStateProperties();
        }

        /// <summary>
        /// Only the five editor-backed properties count, and only once initialised, with no
        /// suppression active and with the editor visible; selection changes, list rebuilds and
        /// other notices never schedule a save.
        /// </summary>
        private bool ShouldScheduleAppDefinitionAutosave(string? propertyName)
        {
            return initialized
                && appDefinitionAutosaveSuppressionDepth == 0
                && IsAppEditorVisible
                && propertyName is nameof(AppEditorName)
                    or nameof(AppEditorId)
                    or nameof(AppEditorCodebasePath)
                    or nameof(AppEditorIconImagePath)
                    or nameof(SelectedAppIconOption);
        }

        /// <summary>
        /// Each edit cancels the previous wait and starts a new one that carries a snapshot taken
        /// now. With a blank id nothing is scheduled after the cancel.
        /// </summary>
        private void ScheduleAppDefinitionAutosave()
        {
            CancelAppDefinitionAutosave();

            var snapshot = CaptureAppDefinitionEditorSnapshot();
            if (string.IsNullOrWhiteSpace(snapshot.AppId))
            {
                return;
            }

            var cancellation = StartAppDefinitionAutosaveRequest(out var requestId);
            // Fire-and-forget; the task handles its own cancellation and cleanup.
            _ = DebounceAppDefinitionAutosaveAsync(requestId, snapshot, cancellation);
        }

        /// <summary>
        /// Waits off the UI thread, then saves on it, but only if this request is still the newest
        /// and was not cancelled; a newer edit, a manual save or a flush bumps the counter and
        /// cancels the token. The finally block disposes the token source on the UI thread and
        /// clears the field only if it still holds this request's source.
        /// </summary>
        private async Task DebounceAppDefinitionAutosaveAsync(
            int requestId,
            AppDefinitionEditorSnapshot snapshot,
            CancellationTokenSource cancellation)
        {
            var token = cancellation.Token;
            try
            {
                // ConfigureAwait(false) keeps the wait off the UI thread; all state work goes back
                // through UiDispatcher.
                await Task.Delay(AppDefinitionAutosaveDebounceMilliseconds, token).ConfigureAwait(false);
                await UiDispatcher.RunAsync(() =>
                {
                    if (!IsCurrentAppDefinitionAutosaveRequest(requestId, token))
                    {
                        return;
                    }

                    _ = SaveAppDefinition(snapshot, isAutosave: true);
                }).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                await UiDispatcher.RunAsync(() =>
                {
                    if (ReferenceEquals(appDefinitionAutosaveCancellation, cancellation))
                    {
                        appDefinitionAutosaveCancellation = null;
                    }

                    cancellation.Dispose();
                }).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Bumps the counter and installs a fresh token before cancelling the old one, so when the
        /// old task checks, its id is already outdated.
        /// </summary>
        private CancellationTokenSource StartAppDefinitionAutosaveRequest(out int requestId)
        {
            requestId = Interlocked.Increment(ref appDefinitionAutosaveRequestId);
            var previousCancellation = appDefinitionAutosaveCancellation;
            var cancellation = new CancellationTokenSource();
            appDefinitionAutosaveCancellation = cancellation;
            previousCancellation?.Cancel();
            return cancellation;
        }

        /// <summary>
        /// Bumping the counter as well as cancelling covers a task that passed its delay just
        /// before the cancel: its id check then fails.
        /// </summary>
        private void CancelAppDefinitionAutosave()
        {
            Interlocked.Increment(ref appDefinitionAutosaveRequestId);
            var cancellation = appDefinitionAutosaveCancellation;
            appDefinitionAutosaveCancellation = null;
            cancellation?.Cancel();
        }

        /// <summary>
        /// Both the token and the counter are checked: the token covers explicit cancels, and the
        /// volatile read sees a counter bumped through Interlocked.
        /// </summary>
        private bool IsCurrentAppDefinitionAutosaveRequest(int requestId, CancellationToken cancellationToken)
        {
            return !cancellationToken.IsCancellationRequested
                && Volatile.Read(ref appDefinitionAutosaveRequestId) == requestId;
        }

        /// <summary>
        /// Saves at once only if a debounce is pending, which the stored token source shows. It
        /// captures the current editor rather than the scheduled snapshot, so the most recent edits
        /// are included.
        /// </summary>
        private void FlushPendingAppDefinitionAutosave()
        {
            if (appDefinitionAutosaveCancellation is null)
            {
                return;
            }

            var snapshot = CaptureAppDefinitionEditorSnapshot();
            CancelAppDefinitionAutosave();

            if (!string.IsNullOrWhiteSpace(snapshot.AppId))
            {
                _ = SaveAppDefinition(snapshot, isAutosave: true);
            }
        }

        /// <summary>
        /// A depth counter rather than a flag, so nested suppressed calls (a save that selects an
        /// app that fills the editor) re-enable autosave only when the outermost one ends; finally
        /// restores the depth even if the action throws.
        /// </summary>
        private void RunWithAppDefinitionAutosaveSuppressed(Action action)
        {
            appDefinitionAutosaveSuppressionDepth++;
            try
            {
                action();
            }
            finally
            {
                appDefinitionAutosaveSuppressionDepth--;
            }
        }

        public void ClearAppSearch()
        {
            AppSearchText = string.Empty;
        }

        /// <summary>
        /// FilteredApps is replaced wholesale from Apps, and the summaries are raised because they
        /// read its count.
        /// </summary>
        private void RebuildFilteredApps()
        {
            var filteredApps = FilterApps(Apps, AppSearchText).ToArray();
            ObservableCollectionSync.Replace(FilteredApps, filteredApps);
            OnPropertyChanged(nameof(FilteredAppSummary));
            OnPropertyChanged(nameof(AppListEmptyText));
        }

        /// <summary>
        /// A blank search returns the sequence unchanged; otherwise the lazy filter is evaluated by
        /// the caller's ToArray.
        /// </summary>
        private static IEnumerable<AppViewModel> FilterApps(IEnumerable<AppViewModel> apps, string searchText)
        {
            var normalizedSearch = searchText.Trim();
            if (string.IsNullOrWhiteSpace(normalizedSearch))
            {
                return apps;
            }

            return apps.Where(app => MatchesAppSearch(app, normalizedSearch));
        }

        /// <summary>
        /// Tries the whole phrase as one substring first, then requires every whitespace-separated
        /// token to match on its own. So "alpha beta" matches an app whose text holds both words in
        /// any order or apart, while a single word is settled by the phrase check.
        /// </summary>
        private static bool MatchesAppSearch(AppViewModel app, string searchText)
        {
            if (string.IsNullOrWhiteSpace(searchText))
            {
                return true;
            }

            if (app.SearchText.Contains(searchText.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            var tokens = searchText.Split([' ', '\t', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            return tokens.All(token => AppSearchContains(app.SearchText, token));
        }

        /// <summary>
        /// Each token is tried as typed and, when normalisation changes it, in its normalised form
        /// as well: ".net" matches text containing either ".net" or "dotnet".
        /// </summary>
        private static bool AppSearchContains(string searchText, string token)
        {
            var normalizedToken = NormalizeSearchToken(token);
            return searchText.Contains(token, StringComparison.OrdinalIgnoreCase)
                || (!string.Equals(normalizedToken, token, StringComparison.Ordinal)
                    && searchText.Contains(normalizedToken, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// ".net" and "net" in any casing map to "dotnet"; every other token is only trimmed.
        /// </summary>
        private static string NormalizeSearchToken(string token)
        {
            var trimmedToken = token.Trim();
            return trimmedToken.Equals(".net", StringComparison.OrdinalIgnoreCase) ||
                   trimmedToken.Equals("net", StringComparison.OrdinalIgnoreCase)
                ? "dotnet"
                : trimmedToken;
        }

        /// <summary>
        /// Collects searchable values from every session of each app: names, platform key and
        /// label, OS, SDK and runtime details, runtime stack entries, and custom property keys and
        /// string values. Values are grouped by app id, and inferred terms are added per app.
        /// </summary>
        private static IReadOnlyDictionary<string, AppSearchMetadata> BuildSessionSearchMetadata(IReadOnlyList<SessionViewModel> sessions)
        {
            var metadataByAppId = new Dictionary<string, AppSearchMetadata>(StringComparer.Ordinal);

            foreach (var session in sessions)
            {
                var metadata = GetOrCreateAppSearchMetadata(metadataByAppId, session.AppId);
                metadata.Add(session.AppId);
                metadata.Add(session.AppDisplayName);
                metadata.Add(session.ClientName);
                metadata.Add(session.PlatformKey);
                metadata.Add(SessionPlatformCatalog.LabelForKey(session.PlatformKey));
                metadata.Add(session.OperatingSystemDisplay);
                metadata.Add(session.OperatingSystemFilterValue);
                metadata.Add(session.DeviceProfile?.App?.AppId);
                metadata.Add(session.DeviceProfile?.App?.AppName);
                metadata.Add(session.DeviceProfile?.Device?.OsName);
                metadata.Add(session.DeviceProfile?.Sdk?.Name);
                metadata.Add(session.DeviceProfile?.Sdk?.Version);
                metadata.Add(session.DeviceProfile?.Sdk?.Language);
                metadata.Add(session.DeviceProfile?.Runtime?.Engine?.Name);
                metadata.Add(session.DeviceProfile?.Runtime?.Engine?.Version);
                metadata.Add(session.DeviceProfile?.Runtime?.PrimaryVersion);
                if (session.DeviceProfile?.Runtime?.Stack is { Count: > 0 } runtimeStack)
                {
                    foreach (var entry in runtimeStack)
                    {
                        metadata.Add(entry.Name);
                        metadata.Add(entry.Version);
                    }
                }

                AddCustomPropertySearchFields(metadata, session.CustomProperties);
                // Runs after each session, so terms inferred from earlier sessions are already
                // present; the set ignores repeats.
                AddInferredSearchTerms(metadata);
            }

            return metadataByAppId;
        }

        /// <summary>
        /// Same idea for the team cloud apps from the last sync, plus the selected team's name, so
        /// apps can be found by team.
        /// </summary>
        private IReadOnlyDictionary<string, AppSearchMetadata> BuildTeamAppSearchMetadata()
        {
            var metadataByAppId = new Dictionary<string, AppSearchMetadata>(StringComparer.Ordinal);

            foreach (var app in teamSyncedAppsById.Values)
            {
                var metadata = GetOrCreateAppSearchMetadata(metadataByAppId, app.AppId);
                metadata.Add(app.AppId);
                metadata.Add(app.Name);
                metadata.Add(app.Platform);
                metadata.Add(SessionPlatformCatalog.LabelForKey(SessionPlatformCatalog.ResolveKey(app.Platform)));
                metadata.Add(SelectedSharedTeam?.Name);
                AddInferredSearchTerms(metadata);
            }

            return metadataByAppId;
        }

        /// <summary>
        /// Combines the definition's own fields with the session and team metadata stored under the
        /// same app id, infers terms once more over the merged set and flattens it into one string.
        /// </summary>
        private static string BuildAppSearchText(
            KnownAppDefinition app,
            IReadOnlyDictionary<string, AppSearchMetadata> sessionSearchMetadata,
            IReadOnlyDictionary<string, AppSearchMetadata> teamAppSearchMetadata)
        {
            var metadata = new AppSearchMetadata();
            metadata.Add(app.AppId);
            metadata.Add(app.Name);
            metadata.Add(app.CodebasePath);
            metadata.Add(app.SourceKind);
            metadata.Add(app.SourceTeamName);

            if (sessionSearchMetadata.TryGetValue(app.AppId, out var sessionMetadata))
            {
                metadata.AddRange(sessionMetadata.Values);
            }

            if (teamAppSearchMetadata.TryGetValue(app.AppId, out var teamAppMetadata))
            {
                metadata.AddRange(teamAppMetadata.Values);
            }

            AddInferredSearchTerms(metadata);
            return metadata.ToSearchText();
        }

        /// <summary>
        /// Keys are always added; values only when they are JSON strings, so numbers, booleans,
        /// arrays and objects contribute just their key.
        /// </summary>
        private static void AddCustomPropertySearchFields(AppSearchMetadata metadata, JsonObject? customProperties)
        {
            if (customProperties is null)
            {
                return;
            }

            foreach (var property in customProperties)
            {
                metadata.Add(property.Key);
                if (property.Value is JsonValue jsonValue && jsonValue.TryGetValue(out string? stringValue))
                {
                    metadata.Add(stringValue);
                }
            }
        }

        /// <summary>
        /// Adds platform and language words implied by text already present, so a search for a
        /// platform finds apps whose data only names a related framework. The haystack is captured
        /// once at the start, so words added by one rule cannot fire later rules in the same pass:
        /// "maui" adds "dotnet", yet the "dotnet" rule still tests the original text.
        /// </summary>
        private static void AddInferredSearchTerms(AppSearchMetadata metadata)
        {
            var haystack = metadata.ToSearchText();

            AddInferredSearchTerm(metadata, haystack, "android", "Android");
            AddInferredSearchTerm(metadata, haystack, "kotlin", "Kotlin", "Android", "native Android");
            AddInferredSearchTerm(metadata, haystack, "jetpack", "Jetpack Compose", "Android");

            AddInferredSearchTerm(metadata, haystack, "ios", "iOS");
            AddInferredSearchTerm(metadata, haystack, "iphone", "iOS", "iPhone");
            AddInferredSearchTerm(metadata, haystack, "ipad", "iOS", "iPad");
            AddInferredSearchTerm(metadata, haystack, "catalyst", "iOS", "Mac Catalyst");
            AddInferredSearchTerm(metadata, haystack, "swift", "Swift", "iOS", "native iOS");

            AddInferredSearchTerm(metadata, haystack, "maui", ".NET MAUI", "MAUI", ".NET", "dotnet", "C#");
            AddInferredSearchTerm(metadata, haystack, ".net", ".NET", "dotnet", "C#");
            AddInferredSearchTerm(metadata, haystack, "dotnet", ".NET", "dotnet", "C#");
            AddInferredSearchTerm(metadata, haystack, "xamarin", "Xamarin", ".NET", "dotnet", "C#");

            AddInferredSearchTerm(metadata, haystack, "flutter", "Flutter", "Dart");
            AddInferredSearchTerm(metadata, haystack, "dart", "Dart", "Flutter");
            AddInferredSearchTerm(metadata, haystack, "react native", "React Native", "React");
            AddInferredSearchTerm(metadata, haystack, "react-native", "React Native", "React");
        }

        /// <summary>
        /// Case-insensitive substring test, so a trigger also fires when it appears inside a longer
        /// word.
        /// </summary>
        private static void AddInferredSearchTerm(AppSearchMetadata metadata, string haystack, string trigger, params string[] terms)
        {
            if (!haystack.Contains(trigger, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            metadata.AddRange(terms);
        }

        /// <summary>
        /// One metadata bag per app id, created on first use; shared by both metadata builders.
        /// </summary>
        private static AppSearchMetadata GetOrCreateAppSearchMetadata(
            IDictionary<string, AppSearchMetadata> metadataByAppId,
            string appId)
        {
            if (!metadataByAppId.TryGetValue(appId, out var metadata))
            {
                metadata = new AppSearchMetadata();
                metadataByAppId[appId] = metadata;
            }

            return metadata;
        }

        /// <summary>
        /// Reads the editor's duration text, so imports and editor issues use whatever was last
        /// typed or picked.
        /// </summary>
        private bool TryResolvePairingDuration(out PairingConfigDuration duration, out string? error)
        {
            return PairingConfigDuration.TryParse(PairingDurationInput, out duration, out error);
        }

        /// <summary>
        /// Full exports carry a complete cached config, which is added to the cache as is. The app
        /// is then recorded as seen now, and both it and the imported config are selected.
        /// </summary>
        private ConfigImportResult CompleteFullConfigImport(string importFilePath, PairingConfigImportPayload importedPayload)
        {
            var importedCachedConfig = importedPayload.CachedConfig;
            if (importedCachedConfig is null)
            {
                return ConfigImportResult.Failure("The selected full config export did not contain pairing material.");
            }

            pairingConfigCache.Add(importedCachedConfig);
            knownAppsDataSource.EnsureKnown(
                importedPayload.AppId,
                importedPayload.AppName,
                lastSeenUtc: DateTimeOffset.UtcNow);
            ReloadAndSelectImportedApp(importedPayload.AppId, importedCachedConfig.Config.ConfigId);

            log.Info($"pairing_config_import_completed importFilePath={importFilePath} importKind={importedPayload.Kind} configId={importedCachedConfig.Config.ConfigId} appId={importedPayload.AppId} hostId={importedCachedConfig.Config.Host.HostId}");
            log.Event("pairing_config_imported", ("importKind", importedPayload.Kind.ToString()), ("configId", importedCachedConfig.Config.ConfigId), ("appId", importedPayload.AppId));

            return ConfigImportResult.Success(
                $"Imported full app config {importedCachedConfig.Config.ConfigId} for {importedPayload.AppName}. The app entry and pairing config are ready in Studio.",
                importedPayload.AppId,
                importedCachedConfig.Config.ConfigId);
        }

        /// <summary>
        /// Only the app id and name are taken from a public app config; a new config is issued with
        /// the editor's current duration. The source config id is logged, not reused.
        /// </summary>
        private ConfigImportResult CompletePublicAppConfigImport(string importFilePath, PairingConfigImportPayload importedPayload)
        {
            if (!TryResolvePairingDuration(out var duration, out var durationError))
            {
                log.Info($"pairing_config_import_failed importFilePath={importFilePath} importKind={importedPayload.Kind} appId={importedPayload.AppId} durationInput={PairingDurationInput} reason={durationError ?? "Invalid pairing duration."}");
                return ConfigImportResult.Failure(durationError ?? "Invalid pairing duration.");
            }

            knownAppsDataSource.EnsureKnown(
                importedPayload.AppId,
                importedPayload.AppName,
                lastSeenUtc: DateTimeOffset.UtcNow);

            var issueResult = pairingConfigService.Issue(importedPayload.AppName, importedPayload.AppId, duration);
            ReloadAndSelectImportedApp(importedPayload.AppId, issueResult.ConfigId);

            log.Info($"pairing_config_import_completed importFilePath={importFilePath} importKind={importedPayload.Kind} appId={importedPayload.AppId} sourceConfigId={importedPayload.SourceConfigId} issuedConfigId={issueResult.ConfigId} duration={duration.Display}");
            log.Event("pairing_config_imported", ("importKind", importedPayload.Kind.ToString()), ("appId", importedPayload.AppId), ("sourceConfigId", importedPayload.SourceConfigId), ("issuedConfigId", issueResult.ConfigId), ("duration", duration.Display));

            return ConfigImportResult.Success(
                $"Imported app config for {importedPayload.AppName} and issued pairing config {issueResult.ConfigId} ({duration.Display}). Scan the QR in Studio to pair the app.",
                importedPayload.AppId,
                issueResult.ConfigId);
        }

        /// <summary>
        /// Configs before apps, then selection by id; the config is looked up in
        /// SelectedAppConfigs, which SelectApp has just refilled for that app.
        /// </summary>
        private void ReloadAndSelectImportedApp(string appId, string configId)
        {
            ReloadConfigs();
            RebuildApps();
            SelectApp(appId);
            SelectedConfig = SelectedAppConfigs.FirstOrDefault(config => string.Equals(config.ConfigId, configId, StringComparison.Ordinal));
        }

        /// <summary>
        /// Exact lookup of the trimmed id in a fresh cache snapshot; a blank id returns null.
        /// </summary>
        private CachedPairingConfig? FindCachedConfig(string configId)
        {
            if (string.IsNullOrWhiteSpace(configId))
            {
                return null;
            }

            return pairingConfigCache.GetSnapshot()
                .FirstOrDefault(item => string.Equals(item.Config.ConfigId, configId.Trim(), StringComparison.Ordinal));
        }

        /// <summary>
        /// Rediscovers host addresses first, so the payload uses the current network, then builds
        /// with failure logging on. The background preview uses the same builder with logging off.
        /// </summary>
        public QrPayloadCreationResult CreateQrPayload()
        {
            RefreshHostAddresses();
            return TryCreateQrPayload(logFailures: true);
        }

        private QrPayloadCreationResult TryCreateQrPayload(bool logFailures)
        {
            return TryCreateQrPayload(CaptureQrPayloadSnapshot(), logFailures);
        }

        /// <summary>
        /// Works only from the snapshot, so it can run on a worker thread. The stored JSON is
        /// turned back into a public config and wrapped in a document with the ordered host list,
        /// host name, Wi-Fi name and a "studio-qr" source tag, then encoded fresh into the compact
        /// payload; the item's stored CompactCode is not reused.
        /// </summary>
        private QrPayloadCreationResult TryCreateQrPayload(QrPayloadSnapshot snapshot, bool logFailures)
        {
            if (string.IsNullOrWhiteSpace(snapshot.SelectedConfigId) || string.IsNullOrWhiteSpace(snapshot.SelectedConfigJson))
            {
                if (logFailures)
                {
                    log.Info("pairing_qr_create_failed reason=\"No config selected.\"");
                }
                return QrPayloadCreationResult.Failure("Select a pairing config first.");
            }

            if (string.IsNullOrWhiteSpace(snapshot.SelectedHostAddress))
            {
                if (logFailures)
                {
                    log.Info("pairing_qr_create_failed reason=\"No host address selected.\"");
                }
                return QrPayloadCreationResult.Failure("Select a host IP address first.");
            }

            var config = TryCreatePublicPairingConfig(snapshot.SelectedConfigJson);
            if (config is null)
            {
                if (logFailures)
                {
                    log.Info($"pairing_qr_create_failed configId={snapshot.SelectedConfigId} reason=\"Config could not be deserialized.\"");
                }
                return QrPayloadCreationResult.Failure("The selected pairing config could not be loaded for QR export.");
            }

            var hostAddresses = BuildQrHostAddresses(snapshot);
            var publicConfigJson = PublicPairingConfigJson.Serialize(config, indented: true);
            var configDocument = PairingConfigDocumentFactory.Create(
                config,
                hostAddresses,
                snapshot.HostName,
                snapshot.WifiName,
                "studio-qr");
            var compactPayload = PairingConfigCodeGenerator.Serialize(configDocument);
            if (logFailures)
            {
                log.Info($"pairing_qr_create_completed configId={snapshot.SelectedConfigId} selectedHostAddress={snapshot.SelectedHostAddress} hostAddresses={string.Join(",", hostAddresses)} hostAddressCount={hostAddresses.Length} regeneratedCompactPayload=true");
                log.Event("pairing_qr_created", ("configId", snapshot.SelectedConfigId), ("hostAddressCount", hostAddresses.Length));
            }
            return QrPayloadCreationResult.Success(
                "QR payload ready.",
                new QrPairingPayload(
                    snapshot.SelectedConfigId,
                    publicConfigJson,
                    compactPayload,
                    hostAddresses,
                    configDocument.Discovery?.HostName ?? snapshot.HostName,
                    configDocument.Discovery?.WifiName));
        }

        /// <summary>
        /// Discovery runs synchronously on the calling thread; PreparePairingSheetAsync runs the
        /// same capture on the thread pool.
        /// </summary>
        private void RefreshHostAddresses()
        {
            var discovery = HostAddressDiscovery.Capture();
            ApplyHostAddressDiscovery(discovery);
        }

        /// <summary>
        /// Keeps the chosen address if it is still discovered and no extra-address override is
        /// configured; otherwise the first discovered address wins, or empty when none exist. The
        /// Wi-Fi name is then cleared and looked up again for the reported interface, and the QR
        /// preview refreshes.
        /// </summary>
        private void ApplyHostAddressDiscovery(HostAddressDiscoveryResult discovery)
        {
            var previousSelection = SelectedHostAddress;
            var addresses = discovery.Addresses;
            var hasOverride = HostAddressDiscovery.HasAdditionalHostAddressesOverrideConfigured();

            ObservableCollectionSync.Replace(HostAddresses, addresses);
            // With an override configured, the first discovered address is always taken, even if
            // the previous one is still present.
            SelectedHostAddress = !hasOverride && addresses.Contains(previousSelection, StringComparer.Ordinal)
                ? previousSelection
                : addresses.FirstOrDefault() ?? string.Empty;
            log.Info($"pairing_host_addresses_refreshed selectedHostAddress={SelectedHostAddress} hostAddresses={string.Join(",", addresses)} additionalHostOverride={hasOverride}");
            OnPropertyChanged(nameof(PairingQrHostAddressesText));
            OnPropertyChanged(nameof(HasPairingQrHostAddresses));

            // Cleared first, so the QR is not built with the previous network's name while the new
            // lookup runs.
            WifiName = string.Empty;
            QueueWifiNameResolution(discovery.WifiInterfaceName);
            RefreshPairingQrPreview();
        }

        /// <summary>
        /// Copies every input the QR depends on, including the host address list and current host
        /// name, so background generation reads no live view model state and two snapshots can be
        /// compared field by field.
        /// </summary>
        private QrPayloadSnapshot CaptureQrPayloadSnapshot()
        {
            var selectedConfig = SelectedConfig;
            return new QrPayloadSnapshot(
                SelectedHostAddress,
                selectedConfig?.ConfigId,
                selectedConfig?.ConfigJson,
                selectedConfig?.CompactCode,
                selectedConfig?.IsTeamSynced == true,
                HostAddresses.ToArray(),
                hostIdentityStore.Current.HostName,
                string.IsNullOrWhiteSpace(WifiName) ? null : WifiName.Trim());
        }

        /// <summary>
        /// Selected address first, then the discovered ones, trimmed, blanks dropped and duplicates
        /// removed ignoring case: selection B with discovered [A, B] gives [B, A].
        /// </summary>
        private static string[] BuildQrHostAddresses(QrPayloadSnapshot snapshot)
        {
            var selectedHostAddress = snapshot.SelectedHostAddress.Trim();
            return snapshot.HostAddresses
                .Prepend(selectedHostAddress)
                .Where(static address => !string.IsNullOrWhiteSpace(address))
                .Select(static address => address.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }

        /// <summary>
        /// Turns team-provided JSON into the indented public shape when it parses as either
        /// accepted form.
        /// </summary>
        private static string CreatePublicPairingConfigJson(string? configJson)
        {
            var config = TryCreatePublicPairingConfig(configJson);
            return config is not null
                ? PublicPairingConfigJson.Serialize(config, indented: true)
                : configJson!;
        }

        /// <summary>
        /// Accepts two shapes: an object whose top-level schema equals the public schema,
        /// deserialised directly, or any object with a nested "config" object, read as the stored
        /// model and mapped to the public type. Other roots, a missing or non-object "config", and
        /// malformed JSON give null.
        /// </summary>
        private static PairingConfig? TryCreatePublicPairingConfig(string? configJson)
        {
            if (string.IsNullOrWhiteSpace(configJson))
            {
                return null;
            }

            try
            {
                using var document = JsonDocument.Parse(configJson);
                if (document.RootElement.ValueKind != JsonValueKind.Object)
                {
                    return null;
                }

                var schema = TryGetString(document.RootElement, "schema");
                if (string.Equals(schema, PairingConfigSchemaVersion, StringComparison.Ordinal))
                {
                    // Public-shape JSON needs no mapping.
                    return JsonSerializer.Deserialize<PairingConfig>(configJson, JsonUtil.Compact);
                }

                if (!document.RootElement.TryGetProperty("config", out var configElement) || configElement.ValueKind != JsonValueKind.Object)
                {
                    return null;
                }

                // The stored model under Pairing.Models is a different type from the public one,
                // so it is mapped rather than used directly.
                var storedConfig = JsonSerializer.Deserialize<Melreto.Pairing.Models.PairingConfig>(configElement.GetRawText(), JsonUtil.Compact);
                return storedConfig is null ? null : CreatePublicPairingConfig(storedConfig);
            }
            catch (JsonException)
            {
                return null;
            }
        }

        /// <summary>
        /// Maps the stored model field by field with defaults for missing values: empty strings for
        /// text fields, the public schema version, the protocol's default discovery port, and false
        /// for the proof requirement. Host id and name are trimmed.
        /// </summary>
        private static PairingConfig CreatePublicPairingConfig(Melreto.Pairing.Models.PairingConfig config)
        {
            return new PairingConfig
            {
                Schema = string.IsNullOrWhiteSpace(config.Schema) ? PairingConfigSchemaVersion : config.Schema,
                ConfigId = config.ConfigId ?? string.Empty,
                AppId = config.AppId ?? string.Empty,
                AppName = config.AppName ?? string.Empty,
                IssuedAt = config.IssuedAt,
                ExpiresAt = config.ExpiresAt,
                OneTimeToken = config.OneTimeToken ?? string.Empty,
                Host = new PairingHost
                {
                    HostId = NormalizeOptionalString(config.Host?.HostId),
                    HostName = NormalizeOptionalString(config.Host?.HostName),
                    DiscoveryPort = config.Host?.DiscoveryPort ?? ProtocolDefaults.DiscoveryPort,
                    HostPubKey = config.Host?.HostPubKey ?? string.Empty,
                    HostPubKeyFingerprint = config.Host?.HostPubKeyFingerprint ?? string.Empty,
                },
                Challenge = new PairingChallenge
                {
                    Alg = config.Challenge?.Alg ?? string.Empty,
                    ChallengePubKey = config.Challenge?.ChallengePubKey ?? string.Empty,
                    RequireProofOnFirstPair = config.Challenge?.RequireProofOnFirstPair ?? false,
                },
                Signature = config.Signature ?? string.Empty,
            };
        }

        /// <summary>
        /// Returns null when the property is absent or not a JSON string, so a numeric schema is
        /// treated as missing.
        /// </summary>
        private static string? TryGetString(JsonElement element, string propertyName)
        {
            if (!element.TryGetProperty(propertyName, out var value) || value.ValueKind != JsonValueKind.String)
            {
                return null;
            }

            return value.GetString();
        }

        private static string NormalizeOptionalString(string? value)
        {
            return string.IsNullOrWhiteSpace(value) ? null! : value.Trim();
        }

        /// <summary>
        /// The counter is bumped even when there is no Wi-Fi interface, so a lookup still running
        /// for an earlier interface finds its id outdated and WifiName stays empty.
        /// </summary>
        private void QueueWifiNameResolution(string? interfaceName)
        {
            var requestId = Interlocked.Increment(ref wifiResolutionRequestId);
            if (string.IsNullOrWhiteSpace(interfaceName))
            {
                return;
            }

            _ = ResolveWifiNameAsync(interfaceName, requestId);
        }

        /// <summary>
        /// The result is applied on the UI thread only if no newer lookup was queued since; a null
        /// name becomes empty.
        /// </summary>
        private async Task ResolveWifiNameAsync(string interfaceName, int requestId)
        {
            try
            {
                var resolvedWifiName = await HostAddressDiscovery.TryResolveWifiNetworkNameAsync(interfaceName);
                UiDispatcher.Run(() =>
                {
                    if (requestId != wifiResolutionRequestId)
                    {
                        return;
                    }

                    WifiName = resolvedWifiName ?? string.Empty;
                });
            }
            catch
            {
                // Wi-Fi metadata is optional; leave the current value untouched on failures.
            }
        }

        /// <summary>
        /// Entry point for every QR input change. A snapshot equal to the last one does nothing,
        /// which absorbs the repeated calls from selection and address updates. Missing inputs
        /// cancel any render and show a placeholder at once; otherwise the old render is
        /// superseded, the image cleared, a loading state shown, and a debounced background render
        /// started.
        /// </summary>
        private void RefreshPairingQrPreview()
        {
            var snapshot = CaptureQrPayloadSnapshot();
            if (IsCurrentPairingQrPreviewSnapshot(snapshot))
            {
                return;
            }

            if (!HasPairingQrPreviewInputs(snapshot))
            {
                CancelPairingQrPreviewRequest();
                // Assigned after the cancel, which resets the stored snapshot, so repeated calls
                // with the same missing inputs stay no-ops.
                pairingQrPreviewSnapshot = snapshot;
                ApplyPairingQrUnavailable(snapshot, "Select a pairing config first.");
                return;
            }

            pairingQrPreviewSnapshot = snapshot;
            var cancellation = StartPairingQrPreviewRequest(out var requestId);
            IsPairingQrPreviewLoading = true;
            PairingQrImageSource = null;
            PairingQrPlaceholderTitle = "Preparing QR";
            PairingQrPlaceholderMessage = "Generating the live pairing QR for the selected app.";
            _ = RefreshPairingQrPreviewAsync(requestId, snapshot, cancellation);
        }

        /// <summary>
        /// Waits the debounce, renders PNG bytes on a worker thread, then applies the image on the
        /// UI thread if the request is still current. Invalid-operation, JSON and argument errors
        /// are logged and shown as an unavailable placeholder; the finally block disposes the token
        /// source and clears the field only if no newer request replaced it.
        /// </summary>
        private async Task RefreshPairingQrPreviewAsync(int requestId, QrPayloadSnapshot snapshot, CancellationTokenSource cancellation)
        {
            var token = cancellation.Token;
            try
            {
                await Task.Delay(PairingQrPreviewDebounceMilliseconds, token).ConfigureAwait(false);
                // Both the delay and the worker task observe the token, so a superseded render
                // stops early with a cancellation.
                var result = await Task.Run(() => GeneratePairingQrPreview(snapshot, token), token).ConfigureAwait(false);

                await UiDispatcher.RunAsync(() =>
                {
                    // Checked on the UI thread: a render that finished after a newer request
                    // started is discarded here.
                    if (!IsCurrentPairingQrPreviewRequest(requestId, token))
                    {
                        return;
                    }

                    if (result.IsSuccess && result.PngBytes is not null)
                    {
                        PairingQrImageSource = PairingQrImageSourceFactory.CreateFromPngBytes(result.PngBytes);
                        IsPairingQrPreviewLoading = false;
                        PairingQrPlaceholderTitle = "Pairing QR";
                        PairingQrPlaceholderMessage = "Scan from the client to import the current live pairing payload.";
                        return;
                    }

                    ApplyPairingQrUnavailable(snapshot, result.Message);
                }).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex) when (ex is InvalidOperationException or JsonException or ArgumentException)
            {
                log.Info("pairing_qr_preview_failed reason=" + ex.Message);
                await UiDispatcher.RunAsync(() =>
                {
                    if (!IsCurrentPairingQrPreviewRequest(requestId, token))
                    {
                        return;
                    }

                    ApplyPairingQrUnavailable(snapshot, "The selected pairing config could not be loaded for QR export.");
                }).ConfigureAwait(false);
            }
            finally
            {
                await UiDispatcher.RunAsync(() =>
                {
                    if (ReferenceEquals(pairingQrPreviewCancellation, cancellation))
                    {
                        pairingQrPreviewCancellation = null;
                    }

                    cancellation.Dispose();
                }).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Runs on the worker thread. Cancellation is checked before and after building the
        /// payload, so a superseded render stops before the PNG encode.
        /// </summary>
        private PairingQrPreviewGenerationResult GeneratePairingQrPreview(QrPayloadSnapshot snapshot, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var payloadResult = TryCreateQrPayload(snapshot, logFailures: false);
            if (!payloadResult.IsSuccess || payloadResult.Payload is null)
            {
                return PairingQrPreviewGenerationResult.Failure(payloadResult.Message);
            }

            cancellationToken.ThrowIfCancellationRequested();
            return PairingQrPreviewGenerationResult.Success(
                PairingQrImageSourceFactory.CreateCompactPngBytes(payloadResult.Payload.CompactPayload));
        }

        private static bool HasPairingQrPreviewInputs(QrPayloadSnapshot snapshot)
        {
            return !string.IsNullOrWhiteSpace(snapshot.SelectedConfigId)
                && !string.IsNullOrWhiteSpace(snapshot.SelectedConfigJson)
                && !string.IsNullOrWhiteSpace(snapshot.SelectedHostAddress);
        }

        /// <summary>
        /// Equivalent means every captured field matches, including the full host list in the same
        /// order.
        /// </summary>
        private bool IsCurrentPairingQrPreviewSnapshot(QrPayloadSnapshot snapshot)
        {
            return pairingQrPreviewSnapshot is { } currentSnapshot
                && AreQrPayloadSnapshotsEquivalent(currentSnapshot, snapshot);
        }

        private static bool AreQrPayloadSnapshotsEquivalent(QrPayloadSnapshot left, QrPayloadSnapshot right)
        {
            return string.Equals(left.SelectedHostAddress, right.SelectedHostAddress, StringComparison.Ordinal)
                && string.Equals(left.SelectedConfigId, right.SelectedConfigId, StringComparison.Ordinal)
                && string.Equals(left.SelectedConfigJson, right.SelectedConfigJson, StringComparison.Ordinal)
                && string.Equals(left.CompactCode, right.CompactCode, StringComparison.Ordinal)
                && left.IsTeamSynced == right.IsTeamSynced
                && left.HostAddresses.SequenceEqual(right.HostAddresses, StringComparer.Ordinal)
                && string.Equals(left.HostName, right.HostName, StringComparison.Ordinal)
                && string.Equals(left.WifiName, right.WifiName, StringComparison.Ordinal);
        }

        /// <summary>
        /// The placeholder text follows what is missing, in order: no config, then no host address,
        /// then the given error message.
        /// </summary>
        private void ApplyPairingQrUnavailable(QrPayloadSnapshot snapshot, string message)
        {
            PairingQrImageSource = null;
            IsPairingQrPreviewLoading = false;
            PairingQrPlaceholderTitle = string.IsNullOrWhiteSpace(snapshot.SelectedConfigId)
                ? "Issue a pairing config"
                : string.IsNullOrWhiteSpace(snapshot.SelectedHostAddress)
                    ? "Select a host address"
                    : "QR unavailable";
            PairingQrPlaceholderMessage = string.IsNullOrWhiteSpace(snapshot.SelectedConfigId)
                ? "Create or select a config to generate the live pairing QR."
                : string.IsNullOrWhiteSpace(snapshot.SelectedHostAddress)
                    ? "Select a host IP address first."
                    : message;
        }

        /// <summary>
        /// Bumps the counter and installs a fresh token before cancelling the old one, so the old
        /// render's check already sees an outdated id.
        /// </summary>
        private CancellationTokenSource StartPairingQrPreviewRequest(out int requestId)
        {
            requestId = Interlocked.Increment(ref pairingQrPreviewRequestId);
            var previousCancellation = pairingQrPreviewCancellation;
            var cancellation = new CancellationTokenSource();
            pairingQrPreviewCancellation = cancellation;
            previousCancellation?.Cancel();
            return cancellation;
        }

        /// <summary>
        /// Also forgets the last snapshot, so the next refresh with the same inputs renders again
        /// instead of being skipped.
        /// </summary>
        private void CancelPairingQrPreviewRequest()
        {
            Interlocked.Increment(ref pairingQrPreviewRequestId);
            var cancellation = pairingQrPreviewCancellation;
            pairingQrPreviewSnapshot = null;
            pairingQrPreviewCancellation = null;
            cancellation?.Cancel();
        }

        private bool IsCurrentPairingQrPreviewRequest(int requestId, CancellationToken cancellationToken)
        {
            return !cancellationToken.IsCancellationRequested
                && Volatile.Read(ref pairingQrPreviewRequestId) == requestId;
        }

        /// <summary>
        /// Opens the sheet at once with a cleared filter and status. No discovery happens here;
        /// PreparePairingSheetAsync does that work.
        /// </summary>
        public void ShowPairingSheet()
        {
            CancelPairingSheetPreparation();
            PairingAppFilterText = string.Empty;
            ClearPairingSheetStatus();
            IsPairingSheetVisible = true;
            UpdatePairingSheetStateProperties();
        }

        /// <summary>
        /// Linked to the caller's token and supersedes any earlier preparation. After a 75 ms
        /// pause, discovery runs on the thread pool; the UI step applies the addresses, reloads
        /// configs, rebuilds the chips, picks a default app if none is selected and picks that
        /// app's newest usable config.
        /// </summary>
        public async Task PreparePairingSheetAsync(CancellationToken cancellationToken = default)
        {
            var cancellation = StartPairingSheetPreparation(out var requestId, cancellationToken);
            var token = cancellation.Token;

            try
            {
                await Task.Delay(75, token).ConfigureAwait(false);
                // Discovery runs on the thread pool; only its result is applied on the UI thread.
                var discovery = await Task.Run(HostAddressDiscovery.Capture, token).ConfigureAwait(false);
                await UiDispatcher.RunAsync(() =>
                {
                    // Nothing is applied if the request was superseded or the sheet was closed
                    // during the wait.
                    if (!IsCurrentPairingSheetPreparationRequest(requestId, token)
                        || !IsPairingSheetVisible)
                    {
                        return;
                    }

                    ApplyHostAddressDiscovery(discovery);
                    ReloadConfigs();
                    RebuildPairingAppTags();
                    SelectPairingSheetDefaultApp();
                    SelectBestPairingSheetConfig();
                    UpdatePairingSheetStateProperties();
                }).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                await UiDispatcher.RunAsync(() =>
                {
                    if (ReferenceEquals(pairingSheetPreparationCancellation, cancellation))
                    {
                        pairingSheetPreparationCancellation = null;
                    }

                    cancellation.Dispose();
                }).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Opening the picker also starts a team load, unless teams are already loaded with one
        /// selected.
        /// </summary>
        public void ShowTeamSelectorDialog()
        {
            IsTeamSelectorDialogVisible = true;
            OnPropertyChanged(nameof(IsTeamSelectorDialogVisible));
            BeginSharedTeamsLoad();
        }

        public void HideTeamSelectorDialog()
        {
            IsTeamSelectorDialogVisible = false;
            OnPropertyChanged(nameof(IsTeamSelectorDialogVisible));
        }

        /// <summary>
        /// Cancels preparation first, so a late discovery result cannot change the selection after
        /// the sheet closes.
        /// </summary>
        public void HidePairingSheet()
        {
            CancelPairingSheetPreparation();
            IsPairingSheetVisible = false;
            ClearPairingSheetStatus();
            UpdatePairingSheetStateProperties();
        }

        /// <summary>
        /// The flag is set before the message, so the banner flags raised by the message setter use
        /// the new flag; a blank message hides the banner.
        /// </summary>
        public void SetPairingSheetStatus(string? message, bool isError)
        {
            IsPairingSheetStatusError = isError;
            PairingSheetStatusMessage = string.IsNullOrWhiteSpace(message) ? string.Empty : message.Trim();
        }

        public void ClearPairingSheetStatus()
        {
            PairingSheetStatusMessage = string.Empty;
            IsPairingSheetStatusError = false;
        }

        /// <summary>
        /// One chip per app from the current filter, marked when it is the selected app; each
        /// chip's action selects its app.
        /// </summary>
        private void RebuildPairingAppTags()
        {
            var selectedAppId = SelectedApp?.AppId;
            var tags = GetPairingAppsForCurrentFilter(selectedAppId)
                .Select(app => new ChipOptionViewModel(
                    app.AppId,
                    app.Name,
                    app.IconGlyph,
                    string.Equals(app.AppId, selectedAppId, StringComparison.Ordinal),
                    app.IconImagePath,
                    selectAction: TogglePairingAppTag))
                .ToArray();

            ObservableCollectionSync.Replace(PairingAppTags, tags);
            OnPropertyChanged(nameof(PairingAppTagsEmptyText));
            UpdatePairingSheetStateProperties();
        }

        /// <summary>
        /// With filter text, or with at most 18 apps, all matches are shown. Otherwise the list is
        /// capped at 18 and the selected app is moved to the front: with 25 apps and the selection
        /// at position 20, the chips are the selection followed by the first 17 others.
        /// </summary>
        private IReadOnlyList<AppViewModel> GetPairingAppsForCurrentFilter(string? selectedAppId)
        {
            var filteredApps = FilterPairingApps(Apps, PairingAppFilterText).ToArray();
            if (HasPairingAppFilterText || filteredApps.Length <= PairingAppDefaultTagLimit)
            {
                return filteredApps;
            }

            var selectedApp = string.IsNullOrWhiteSpace(selectedAppId)
                ? null
                : filteredApps.FirstOrDefault(app => string.Equals(app.AppId, selectedAppId, StringComparison.Ordinal));
            if (selectedApp is not null)
            {
                return filteredApps
                    .Where(app => !ReferenceEquals(app, selectedApp))
                    .Prepend(selectedApp)
                    .Take(PairingAppDefaultTagLimit)
                    .ToArray();
            }

            return filteredApps
                .Take(PairingAppDefaultTagLimit)
                .ToArray();
        }

        /// <summary>
        /// Clicking the app already selected only re-syncs the chip flags so its chip stays marked.
        /// Clicking another app clears the status, selects it and picks its best usable config.
        /// </summary>
        private void TogglePairingAppTag(ChipOptionViewModel appTag)
        {
            if (SelectedApp is not null && string.Equals(SelectedApp.AppId, appTag.Value, StringComparison.Ordinal))
            {
                SyncPairingAppTagSelection();
                return;
            }

            ClearPairingSheetStatus();
            SelectApp(appTag.Value);
            SelectBestPairingSheetConfig();
        }

        private void SyncPairingAppTagSelection()
        {
            var selectedAppId = SelectedApp?.AppId;
            foreach (var appTag in PairingAppTags)
            {
                appTag.IsSelected = !string.IsNullOrWhiteSpace(selectedAppId) &&
                                    string.Equals(appTag.Value, selectedAppId, StringComparison.Ordinal);
            }
        }

        /// <summary>
        /// While the sheet is open and a filter is typed, the selection is kept if it still
        /// matches. Otherwise the first matching app in Apps order (busiest first) is selected with
        /// its best config; with no match the selection is left alone.
        /// </summary>
        private void SelectFilteredPairingAppIfNeeded()
        {
            if (!IsPairingSheetVisible || !HasPairingAppFilterText)
            {
                return;
            }

            var filterText = PairingAppFilterText;
            if (SelectedApp is not null && MatchesPairingAppFilter(SelectedApp, filterText))
            {
                return;
            }

            var filteredApp = FilterPairingApps(Apps, filterText).FirstOrDefault();
            if (filteredApp is null)
            {
                return;
            }

            SelectApp(filteredApp.AppId);
            SelectBestPairingSheetConfig();
        }

        private static IEnumerable<AppViewModel> FilterPairingApps(IEnumerable<AppViewModel> apps, string filterText)
        {
            var normalizedFilter = filterText.Trim();
            if (string.IsNullOrWhiteSpace(normalizedFilter))
            {
                return apps;
            }

            return apps.Where(app => MatchesPairingAppFilter(app, normalizedFilter));
        }

        /// <summary>
        /// Case-insensitive substring match on name or app id; unlike the main search it ignores
        /// session metadata.
        /// </summary>
        private static bool MatchesPairingAppFilter(AppViewModel app, string filterText)
        {
            var normalizedFilter = filterText.Trim();
            return string.IsNullOrWhiteSpace(normalizedFilter)
                || app.Name.Contains(normalizedFilter, StringComparison.OrdinalIgnoreCase)
                || app.AppId.Contains(normalizedFilter, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Runs only when nothing is selected. Ranking: apps with a usable config first, then more
        /// configs, then more sessions, then name. The usable check scans Configs for each app
        /// during the sort.
        /// </summary>
        private void SelectPairingSheetDefaultApp()
        {
            if (SelectedApp is not null || Apps.Count == 0)
            {
                return;
            }

            var app = Apps
                .OrderByDescending(app => FindBestUsablePairingConfigForApp(app.AppId) is not null)
                .ThenByDescending(app => app.ConfigCount)
                .ThenByDescending(app => app.SessionCount)
                .ThenBy(app => app.Name, StringComparer.OrdinalIgnoreCase)
                .FirstOrDefault();
            if (app is not null)
            {
                SelectApp(app.AppId);
            }
        }

        /// <summary>
        /// Selects the selected app's newest usable config, or none. When the selection is already
        /// that object the setter would not fire, so the flags and sheet properties are refreshed
        /// directly.
        /// </summary>
        private void SelectBestPairingSheetConfig()
        {
            var config = FindBestUsablePairingConfigForApp(SelectedApp?.AppId);
            if (ReferenceEquals(SelectedConfig, config))
            {
                SyncSelectedConfigState();
                UpdatePairingSheetStateProperties();
                return;
            }

            SelectedConfig = config;
        }

        /// <summary>
        /// Usable means not consumed, expiry at or after now and non-empty JSON; among those the
        /// newest by issue time wins. It searches Configs, so team-synced entries count too.
        /// </summary>
        private ConfigItemViewModel? FindBestUsablePairingConfigForApp(string? appId)
        {
            if (string.IsNullOrWhiteSpace(appId))
            {
                return null;
            }

            var now = DateTimeOffset.UtcNow;
            return Configs
                .Where(config => string.Equals(config.AppId, appId.Trim(), StringComparison.Ordinal))
                .Where(config => IsUsablePairingConfigForQr(config, now))
                .OrderByDescending(config => config.IssuedAtUtc)
                .FirstOrDefault();
        }

        private bool HasUsableSelectedPairingConfigForQr()
        {
            return SelectedConfig is not null && IsUsablePairingConfigForQr(SelectedConfig, DateTimeOffset.UtcNow);
        }

        /// <summary>
        /// Expiry is inclusive: a config whose expiry equals now still counts as usable.
        /// </summary>
        private static bool IsUsablePairingConfigForQr(ConfigItemViewModel config, DateTimeOffset nowUtc)
        {
            return !config.Consumed
                && config.ExpiresAtUtc >= nowUtc
                && !string.IsNullOrWhiteSpace(config.ConfigJson);
        }

        /// <summary>
        /// Linked token: cancelling either the caller's token or the stored source stops the
        /// preparation.
        /// </summary>
        private CancellationTokenSource StartPairingSheetPreparation(out int requestId, CancellationToken cancellationToken)
        {
            requestId = Interlocked.Increment(ref pairingSheetPreparationRequestId);
            var previousCancellation = pairingSheetPreparationCancellation;
            var cancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            pairingSheetPreparationCancellation = cancellation;
            previousCancellation?.Cancel();
            return cancellation;
        }

        private void CancelPairingSheetPreparation()
        {
            Interlocked.Increment(ref pairingSheetPreparationRequestId);
            var cancellation = pairingSheetPreparationCancellation;
            pairingSheetPreparationCancellation = null;
            cancellation?.Cancel();
        }

        private bool IsCurrentPairingSheetPreparationRequest(int requestId, CancellationToken cancellationToken)
        {
            return !cancellationToken.IsCancellationRequested
                && Volatile.Read(ref pairingSheetPreparationRequestId) == requestId;
        }

        private void UpdatePairingSheetStateProperties()
        {
            OnPropertyChanged(nameof(IsPairingSheetAppContentVisible));
            OnPropertyChanged(nameof(IsPairingSheetSetupPromptVisible));
            OnPropertyChanged(nameof(PairingSheetSelectedAppSummary));
            OnPropertyChanged(nameof(PairingSheetSelectedConfigSummary));
            OnPropertyChanged(nameof(PairingSheetShowsQr));
            OnPropertyChanged(nameof(PairingSheetShowsCreatePairingConfig));
            OnPropertyChanged(nameof(PairingSheetCreatePairingMessage));
        }

        /// <summary>
        /// Forces a reload even when teams are already loaded.
        /// </summary>
        public void RefreshSharedTeams()
        {
            BeginSharedTeamsLoad(force: true);
        }

        public void SelectSharedTeam(SharedSessionTeamViewModel? team)
        {
            SelectedSharedTeam = team;
        }

        /// <summary>
        /// Pulls, then optionally pushes. It saves pending edits, loads teams if needed, reads the
        /// team's cloud state, imports team apps, caches issued team profiles, removes cached
        /// configs the team revoked and rebuilds. When publishing is allowed it then upserts every
        /// local app, publishes unexpired local configs, issues pending team requests and rebuilds
        /// again. Any exception ends the run with a failure status, and steps already completed
        /// stay in place.
        /// </summary>
        public async Task<OperationResult> SyncTeamAppsAsync(CancellationToken cancellationToken = default)
        {
            // Guards against a second run starting while the first one awaits.
            if (IsTeamAppSyncBusy)
            {
                return OperationResult.Failure("Team app sync is already running.");
            }

            FlushPendingAppDefinitionAutosave();
            IsTeamAppSyncBusy = true;
            TeamAppSyncStatusText = "Syncing team app profiles...";
            OnPropertyChanged(nameof(TeamAppSyncStatusText));

            try
            {
                var teamLoadResult = await EnsureSharedTeamsLoadedAsync(cancellationToken);
                if (!teamLoadResult.IsSuccess)
                {
                    TeamAppSyncStatusText = teamLoadResult.Message;
                    OnPropertyChanged(nameof(TeamAppSyncStatusText));
                    return teamLoadResult;
                }

                if (SelectedSharedTeam is null)
                {
                    TeamAppSyncStatusText = "Choose a team before syncing apps.";
                    OnPropertyChanged(nameof(TeamAppSyncStatusText));
                    return OperationResult.Failure(TeamAppSyncStatusText);
                }

                var stateResult = await sharedSessionCloudService.LoadTeamAppSyncStateAsync(SelectedSharedTeam.Team, cancellationToken);
                if (!stateResult.IsSuccess)
                {
                    TeamAppSyncStatusText = stateResult.Message;
                    OnPropertyChanged(nameof(TeamAppSyncStatusText));
                    return OperationResult.Failure(stateResult.Message);
                }

                var importedAppCount = HydrateTeamApps(stateResult.Apps);
                var syncedProfileCount = HydrateTeamPairingProfiles(stateResult.Apps, stateResult.PairingConfigs);
                var revokedProfileCount = ApplyRevokedTeamPairingProfiles(stateResult.PairingConfigs);
                ReloadConfigs();
                RebuildApps();

                // Latest cloud profile per app id, compared ignoring case. Without upload it only
                // feeds the count in the status; with upload it is replaced by
                // SaveLocalAppsToTeamAsync's result.
                var appProfiles = stateResult.Apps
                    .Where(app => !string.IsNullOrWhiteSpace(app.AppId))
                    .GroupBy(app => app.AppId, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(group => group.Key, group => group.OrderByDescending(app => app.UpdatedAt).First(), StringComparer.OrdinalIgnoreCase);
                var publishedConfigCount = 0;
                var issuedRequestCount = 0;
                if (CanUploadTeamApps)
                {
                    // The push steps run in this order so configs and requests are matched against
                    // the freshly saved app profiles.
                    appProfiles = await SaveLocalAppsToTeamAsync(SelectedSharedTeam.Team, stateResult.Apps, cancellationToken);
                    publishedConfigCount = await PublishLocalPairingConfigsAsync(
                        SelectedSharedTeam.Team,
                        appProfiles,
                        stateResult.PairingConfigs,
                        cancellationToken);
                    issuedRequestCount = await IssuePendingTeamPairingRequestsAsync(
                        SelectedSharedTeam.Team,
                        appProfiles,
                        stateResult.PairingConfigs,
                        cancellationToken);
                }

                ReloadConfigs();
                RebuildApps();
                // Three status forms: a full sync with publishing, read-only because publishing is
                // off for the team, and read-only because the role cannot manage apps. FormatCount
                // pluralises each phrase by appending "s" when its count is not 1.
                TeamAppSyncStatusText = CanUploadTeamApps
                    ? $"Synced {SelectedSharedTeam.Name}: {FormatCount(importedAppCount, "app imported")}, {FormatCount(syncedProfileCount, "team profile")}, {FormatCount(revokedProfileCount, "profile revoked locally")}, {FormatCount(appProfiles.Count, "app profile")}, {FormatCount(publishedConfigCount, "config published")}, {FormatCount(issuedRequestCount, "request issued")}."
                    : SelectedSharedTeam.CanManageApps
                        ? $"Synced {SelectedSharedTeam.Name} read-only: {FormatCount(importedAppCount, "team app imported")}, {FormatCount(syncedProfileCount, "team profile")}, {FormatCount(revokedProfileCount, "profile revoked locally")}. Publishing local apps and configs is off for this team."
                        : $"Synced {SelectedSharedTeam.Name} read-only: {FormatCount(importedAppCount, "team app imported")}, {FormatCount(syncedProfileCount, "team profile")}, {FormatCount(revokedProfileCount, "profile revoked locally")}. Admin or owner role required to create or publish apps and connection profiles.";
                OnPropertyChanged(nameof(TeamAppSyncStatusText));
                log.Event(
                    "team_app_sync_completed",
                    ("teamId", SelectedSharedTeam.TeamId.ToString("D")),
                    ("importedAppCount", importedAppCount),
                    ("syncedProfileCount", syncedProfileCount),
                    ("revokedProfileCount", revokedProfileCount),
                    ("teamAppCount", appProfiles.Count),
                    ("publishedConfigCount", publishedConfigCount),
                    ("issuedRequestCount", issuedRequestCount));
                return OperationResult.Success(TeamAppSyncStatusText);
            }
            catch (OperationCanceledException)
            {
                TeamAppSyncStatusText = "Team app sync was cancelled.";
                OnPropertyChanged(nameof(TeamAppSyncStatusText));
                return OperationResult.Failure(TeamAppSyncStatusText);
            }
            catch (Exception ex)
            {
                log.Info("team_app_sync_failed reason=" + ex.Message);
                log.Exception(ex);
                TeamAppSyncStatusText = "Team app sync failed: " + ex.Message;
                OnPropertyChanged(nameof(TeamAppSyncStatusText));
                return OperationResult.Failure(TeamAppSyncStatusText);
            }
            finally
            {
                // Busy is cleared in every outcome, which re-enables sync and refresh.
                IsTeamAppSyncBusy = false;
                OnPropertyChanged(nameof(CanRefreshSharedTeams));
                OnPropertyChanged(nameof(IsTeamStatusBusy));
            }
        }

        /// <summary>
        /// Never forces: it returns at once when teams are loaded and one is selected.
        /// </summary>
        public Task<OperationResult> EnsureSharedTeamsLoadedAsync(CancellationToken cancellationToken = default)
        {
            return EnsureSharedTeamsLoadedAsync(force: false, cancellationToken);
        }

        /// <summary>
        /// Loads teams unless they are already loaded with a selection, or force is set. A
        /// concurrent caller gets a failure instead of waiting. A failed or throwing load empties
        /// the team list and marks teams as not loaded; success counts only if a team ended up
        /// selected.
        /// </summary>
        private async Task<OperationResult> EnsureSharedTeamsLoadedAsync(bool force, CancellationToken cancellationToken)
        {
            if (!force && SharedTeams.Count > 0 && SelectedSharedTeam is not null)
            {
                return OperationResult.Success("Teams are loaded.");
            }

            if (IsSharedTeamsLoading)
            {
                return OperationResult.Failure("Teams are already loading.");
            }

            IsSharedTeamsLoading = true;
            TeamAppSyncStatusText = "Loading teams...";
            OnPropertyChanged(nameof(TeamAppSyncStatusText));
            NotifyTeamSelectorStateChanged();

            // Set only on success, so the finally block recomputes the status text without
            // overwriting an error message.
            var shouldRefreshStatus = false;
            try
            {
                var teamLoadResult = await sharedSessionCloudService.LoadTeamsAsync(cancellationToken);
                if (!teamLoadResult.IsSuccess)
                {
                    sharedTeamsLoaded = false;
                    ReplaceSharedTeams(Array.Empty<SharedSessionTeam>());
                    TeamAppSyncStatusText = teamLoadResult.Message;
                    OnPropertyChanged(nameof(TeamAppSyncStatusText));
                    NotifyTeamSelectorStateChanged();
                    return OperationResult.Failure(teamLoadResult.Message);
                }

                sharedTeamsLoaded = true;
                ReplaceSharedTeams(teamLoadResult.Teams);
                shouldRefreshStatus = true;
                return SharedTeams.Count > 0 && SelectedSharedTeam is not null
                    ? OperationResult.Success("Teams are loaded.")
                    : OperationResult.Failure("No teams are available for this account. Join or create a team before syncing apps.");
            }
            catch (OperationCanceledException)
            {
                TeamAppSyncStatusText = "Team load was cancelled.";
                OnPropertyChanged(nameof(TeamAppSyncStatusText));
                return OperationResult.Failure(TeamAppSyncStatusText);
            }
            catch (Exception ex)
            {
                log.Info("shared_teams_load_failed reason=" + ex.Message);
                log.Exception(ex);
                sharedTeamsLoaded = false;
                ReplaceSharedTeams(Array.Empty<SharedSessionTeam>());
                TeamAppSyncStatusText = "Unable to load teams: " + ex.Message;
                OnPropertyChanged(nameof(TeamAppSyncStatusText));
                NotifyTeamSelectorStateChanged();
                return OperationResult.Failure(TeamAppSyncStatusText);
            }
            finally
            {
                IsSharedTeamsLoading = false;
                NotifyTeamSelectorStateChanged();
                if (shouldRefreshStatus)
                {
                    UpdateTeamAppSyncStatus();
                }
            }
        }

        /// <summary>
        /// Rebuilds the team list sorted by name and keeps the previously selected team by id, else
        /// the first team. Assigning SelectedSharedTeam can reload configs and apps through its
        /// setter.
        /// </summary>
        private void ReplaceSharedTeams(IReadOnlyList<SharedSessionTeam> teams)
        {
            var currentTeamId = SelectedSharedTeam?.TeamId;
            var orderedTeams = teams
                .OrderBy(team => team.Name, StringComparer.OrdinalIgnoreCase)
                .Select(team => new SharedSessionTeamViewModel(team))
                .ToArray();

            ObservableCollectionSync.Replace(SharedTeams, orderedTeams);

            SelectedSharedTeam = SharedTeams.FirstOrDefault(team => currentTeamId is { } id && team.TeamId == id)
                ?? SharedTeams.FirstOrDefault();
            SyncSharedTeamSelectionState();

            OnPropertyChanged(nameof(HasSharedTeams));
            OnPropertyChanged(nameof(HasSelectedSharedTeam));
            OnPropertyChanged(nameof(CanConfigureTeamPublishing));
            OnPropertyChanged(nameof(IsSelectedTeamPublishingEnabled));
            OnPropertyChanged(nameof(CanUploadTeamApps));
            OnPropertyChanged(nameof(CanSyncTeamApps));
            NotifyTeamSelectorStateChanged();
            UpdateTeamAppSyncStatus();
        }

        /// <summary>
        /// Fire-and-forget team load. Nothing happens while a load runs; when teams are loaded with
        /// a selection and no force is given, only the status is refreshed. Otherwise the previous
        /// token is cancelled and disposed and a new load starts.
        /// </summary>
        private void BeginSharedTeamsLoad(bool force = false)
        {
            if (IsSharedTeamsLoading)
            {
                return;
            }

            if (!force && SharedTeams.Count > 0 && SelectedSharedTeam is not null)
            {
                UpdateTeamAppSyncStatus();
                return;
            }

            sharedTeamsLoadCancellation?.Cancel();
            sharedTeamsLoadCancellation?.Dispose();
            sharedTeamsLoadCancellation = new CancellationTokenSource();
            _ = LoadSharedTeamsInBackgroundAsync(force, sharedTeamsLoadCancellation.Token);
        }

        /// <summary>
        /// A failure goes into the status text unless the load was cancelled, for example by
        /// Shutdown.
        /// </summary>
        private async Task LoadSharedTeamsInBackgroundAsync(bool force, CancellationToken cancellationToken)
        {
            var result = await EnsureSharedTeamsLoadedAsync(force, cancellationToken);
            if (!result.IsSuccess && !cancellationToken.IsCancellationRequested)
            {
                TeamAppSyncStatusText = result.Message;
                OnPropertyChanged(nameof(TeamAppSyncStatusText));
            }
        }

        private void CancelSharedTeamsLoad()
        {
            sharedTeamsLoadCancellation?.Cancel();
            sharedTeamsLoadCancellation?.Dispose();
            sharedTeamsLoadCancellation = null;
        }

        private void NotifyTeamSelectorStateChanged()
        {
            OnPropertyChanged(nameof(TeamSelectorButtonText));
            OnPropertyChanged(nameof(TeamSelectorDialogSubtitle));
            OnPropertyChanged(nameof(TeamSelectorEmptyText));
            OnPropertyChanged(nameof(CanRefreshSharedTeams));
            OnPropertyChanged(nameof(IsTeamStatusBusy));
        }

        /// <summary>
        /// Marks the selected team by reference or by team id, so a rebuilt view model for the same
        /// team still shows as selected.
        /// </summary>
        private void SyncSharedTeamSelectionState()
        {
            foreach (var team in SharedTeams)
            {
                team.IsSelected = ReferenceEquals(team, SelectedSharedTeam)
                    || (SelectedSharedTeam is not null && team.TeamId == SelectedSharedTeam.TeamId);
            }
        }

        /// <summary>
        /// Registers each cloud app with a non-blank id. Apps new to the catalog are given the team
        /// source, team id and team name and counted; existing apps are passed null for these. Team
        /// icons are then applied where ShouldApplyTeamAppIcon allows.
        /// </summary>
        private int HydrateTeamApps(IReadOnlyList<TeamAppCloudProfile> cloudApps)
        {
            var importedCount = 0;

            foreach (var app in cloudApps)
            {
                if (string.IsNullOrWhiteSpace(app.AppId))
                {
                    continue;
                }

                // Checked before EnsureKnown, because afterwards every app exists.
                var existed = knownAppsDataSource.TryGet(app.AppId, out _);
                var metadataIconGlyph = TeamAppMetadata.TryReadIconGlyph(app.Metadata);
                knownAppsDataSource.EnsureKnown(
                    app.AppId,
                    app.Name,
                    lastSeenUtc: DateTimeOffset.UtcNow,
                    iconGlyph: metadataIconGlyph,
                    sourceKind: existed ? null : TeamSyncSourceKind,
                    sourceTeamId: existed ? null : app.TeamId.ToString("D"),
                    sourceTeamName: existed ? null : SelectedSharedTeam?.Name);
                if (ShouldApplyTeamAppIcon(app, existed))
                {
                    ApplyTeamAppIcon(app, metadataIconGlyph);
                }

                if (!existed)
                {
                    importedCount++;
                }
            }

            return importedCount;
        }

        /// <summary>
        /// Stores the latest cloud app per non-empty cloud id and the issued profiles that have an
        /// id and a document, ordered by issue time (update time when unset) and then creation
        /// time, newest first. Each profile is then copied into the local cache; the return counts
        /// those that were cached.
        /// </summary>
        private int HydrateTeamPairingProfiles(
            IReadOnlyList<TeamAppCloudProfile> cloudApps,
            IReadOnlyList<TeamPairingConfigCloudProfile> cloudConfigs)
        {
            teamSyncedAppsById = cloudApps
                .Where(static app => app.Id != Guid.Empty)
                .GroupBy(static app => app.Id)
                .ToDictionary(static group => group.Key, static group => group.OrderByDescending(app => app.UpdatedAt).First());

            teamSyncedPairingConfigs = cloudConfigs
                .Where(static config => config.IsIssued
                    && !string.IsNullOrWhiteSpace(config.ConfigId)
                    && config.ConfigDocument is not null)
                .OrderByDescending(static config => config.IssuedAt ?? config.UpdatedAt)
                .ThenByDescending(static config => config.CreatedAt)
                .ToArray();

            var syncedCount = 0;
            foreach (var config in teamSyncedPairingConfigs)
            {
                if (TryCacheTeamPairingProfile(config))
                {
                    syncedCount++;
                }
            }

            return syncedCount;
        }

        private void ClearTeamSyncedPairingProfiles()
        {
            teamSyncedPairingConfigs = Array.Empty<TeamPairingConfigCloudProfile>();
            teamSyncedAppsById = new Dictionary<Guid, TeamAppCloudProfile>();
        }

        /// <summary>
        /// Removes each distinct revoked config id from the local cache; the count includes only
        /// ids that were actually present.
        /// </summary>
        private int ApplyRevokedTeamPairingProfiles(IReadOnlyList<TeamPairingConfigCloudProfile> cloudConfigs)
        {
            var revokedConfigIds = cloudConfigs
                .Where(static config => config.IsRevoked && !string.IsNullOrWhiteSpace(config.ConfigId))
                .Select(static config => config.ConfigId)
                .Distinct(StringComparer.Ordinal)
                .ToArray();

            var removedCount = 0;
            foreach (var configId in revokedConfigIds)
            {
                if (pairingConfigCache.Remove(configId))
                {
                    removedCount++;
                }
            }

            return removedCount;
        }

        /// <summary>
        /// Upserts every local catalog app to the team, passing the cloud profile that matches its
        /// app id ignoring case, if any. The dictionary starts from the cloud profiles and takes
        /// each saved result, so it ends up holding profiles for all local apps plus cloud-only
        /// apps. The first failed save throws and aborts the sync.
        /// </summary>
        private async Task<Dictionary<string, TeamAppCloudProfile>> SaveLocalAppsToTeamAsync(
            SharedSessionTeam team,
            IReadOnlyList<TeamAppCloudProfile> cloudApps,
            CancellationToken cancellationToken)
        {
            var profilesByAppId = cloudApps
                .Where(static app => !string.IsNullOrWhiteSpace(app.AppId))
                .GroupBy(static app => app.AppId, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(
                    static group => group.Key,
                    static group => group.OrderByDescending(app => app.UpdatedAt).First(),
                    StringComparer.OrdinalIgnoreCase);

            foreach (var localApp in knownAppsDataSource.GetSnapshot())
            {
                cancellationToken.ThrowIfCancellationRequested();
                profilesByAppId.TryGetValue(localApp.AppId, out var existingProfile);
                var result = await sharedSessionCloudService.SaveTeamAppAsync(team, existingProfile, localApp, cancellationToken)
                    .ConfigureAwait(false);
                if (!result.IsSuccess || result.App is null)
                {
                    throw new InvalidOperationException(result.Message);
                }

                profilesByAppId[result.App.AppId] = result.App;
            }

            return profilesByAppId;
        }

        /// <summary>
        /// Publishes local configs the team does not know yet, newest first. Skipped: expired
        /// configs, configs that came from a team, ids the team already has as issued or revoked,
        /// apps without a team profile and team apps with a pending request. Each publish creates a
        /// team request with the default duration, at once marks it issued with the local config,
        /// and records the id so it is not published twice.
        /// </summary>
        private async Task<int> PublishLocalPairingConfigsAsync(
            SharedSessionTeam team,
            IReadOnlyDictionary<string, TeamAppCloudProfile> profilesByAppId,
            IReadOnlyList<TeamPairingConfigCloudProfile> cloudConfigs,
            CancellationToken cancellationToken)
        {
            var now = DateTimeOffset.UtcNow;
            var pendingTeamAppIds = cloudConfigs
                .Where(static config => config.IsPending)
                .Select(static config => config.TeamAppId)
                .ToHashSet();
            var existingConfigIds = cloudConfigs
                .Where(static config => (config.IsIssued || config.IsRevoked) && !string.IsNullOrWhiteSpace(config.ConfigId))
                .Select(static config => config.ConfigId)
                .ToHashSet(StringComparer.Ordinal);
            var publishedCount = 0;

            foreach (var cachedConfig in pairingConfigCache.GetSnapshot().OrderByDescending(static item => item.Config.IssuedAt))
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (cachedConfig.Config.ExpiresAt <= now ||
                    string.Equals(cachedConfig.SourceKind, TeamSyncSourceKind, StringComparison.Ordinal) ||
                    existingConfigIds.Contains(cachedConfig.Config.ConfigId))
                {
                    continue;
                }

                if (!profilesByAppId.TryGetValue(cachedConfig.Config.AppId, out var teamApp))
                {
                    continue;
                }

                if (pendingTeamAppIds.Contains(teamApp.Id))
                {
                    continue;
                }

                var pairingResult = await sharedSessionCloudService
                    .CreateTeamPairingRequestAsync(team, teamApp, DefaultPairingDurationInput, cancellationToken)
                    .ConfigureAwait(false);
                if (!pairingResult.IsSuccess || pairingResult.PairingConfig is null)
                {
                    throw new InvalidOperationException(pairingResult.Message);
                }

                await MarkTeamPairingConfigIssuedAsync(
                        pairingResult.PairingConfig,
                        cachedConfig,
                        cancellationToken)
                    .ConfigureAwait(false);
                existingConfigIds.Add(cachedConfig.Config.ConfigId);
                publishedCount++;
            }

            return publishedCount;
        }

        /// <summary>
        /// Fulfils requests made in the cloud, oldest first: the team app is found by cloud id, the
        /// requested duration parsed, a config issued locally, read back from the cache and
        /// uploaded as issued. A missing app, bad duration or missing cache entry marks that
        /// request failed and the loop goes on. The pending list is the one read at sync start, so
        /// requests created by publishing are not handled again.
        /// </summary>
        private async Task<int> IssuePendingTeamPairingRequestsAsync(
            SharedSessionTeam team,
            IReadOnlyDictionary<string, TeamAppCloudProfile> profilesByAppId,
            IReadOnlyList<TeamPairingConfigCloudProfile> cloudConfigs,
            CancellationToken cancellationToken)
        {
            // Keyed by cloud id, because pending requests refer to the team app's cloud id rather
            // than its app id.
            var profilesById = profilesByAppId.Values
                .GroupBy(static app => app.Id)
                .ToDictionary(static group => group.Key, static group => group.First());
            var issuedCount = 0;

            foreach (var pendingConfig in cloudConfigs
                         .Where(static config => config.IsPending)
                         .OrderBy(static config => config.CreatedAt))
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (!profilesById.TryGetValue(pendingConfig.TeamAppId, out var teamApp))
                {
                    await sharedSessionCloudService.MarkTeamPairingConfigFailedAsync(
                            pendingConfig,
                            "Studio could not find the team app for this pairing request.",
                            cancellationToken)
                        .ConfigureAwait(false);
                    continue;
                }

                if (!PairingConfigDuration.TryParse(pendingConfig.RequestedDuration, out var duration, out var durationError))
                {
                    await sharedSessionCloudService.MarkTeamPairingConfigFailedAsync(
                            pendingConfig,
                            durationError ?? "Invalid pairing duration.",
                            cancellationToken)
                        .ConfigureAwait(false);
                    continue;
                }

                var issueResult = pairingConfigService.Issue(teamApp.Name, teamApp.AppId, duration);
                var cachedConfig = pairingConfigCache.Find(issueResult.ConfigId);
                if (cachedConfig is null)
                {
                    await sharedSessionCloudService.MarkTeamPairingConfigFailedAsync(
                            pendingConfig,
                            $"Studio issued config {issueResult.ConfigId}, but it could not be loaded from the local cache.",
                            cancellationToken)
                        .ConfigureAwait(false);
                    continue;
                }

                knownAppsDataSource.EnsureKnown(
                    teamApp.AppId,
                    teamApp.Name,
                    lastSeenUtc: cachedConfig.Config.IssuedAt);
                await MarkTeamPairingConfigIssuedAsync(
                        pendingConfig,
                        cachedConfig,
                        cancellationToken)
                    .ConfigureAwait(false);
                issuedCount++;
            }

            return issuedCount;
        }

        /// <summary>
        /// Builds the document from the current network state, captured synchronously here, tags it
        /// with the team source and uploads both the JSON and the compact code with the config's
        /// issue and expiry times. A failed upload throws, which stops the caller's sync.
        /// </summary>
        private async Task MarkTeamPairingConfigIssuedAsync(
            TeamPairingConfigCloudProfile pairingConfig,
            CachedPairingConfig cachedConfig,
            CancellationToken cancellationToken)
        {
            var discovery = HostAddressDiscovery.Capture();
            var wifiName = HostAddressDiscovery.ResolveWifiNetworkName(discovery);
            var configDocument = PairingConfigDocumentFactory.Create(
                cachedConfig.Config,
                discovery.Addresses,
                cachedConfig.Config.Host.HostName,
                wifiName,
                TeamSyncSourceKind);
            // An empty object is used only if parsing yields null.
            var configJsonNode = JsonNode.Parse(PairingConfigDocumentJson.Serialize(configDocument, indented: false))
                                 ?? new JsonObject();
            var compactCode = PairingConfigCodeGenerator.Serialize(configDocument);
            var result = await sharedSessionCloudService.MarkTeamPairingConfigIssuedAsync(
                    pairingConfig,
                    cachedConfig.Config.ConfigId,
                    configJsonNode,
                    compactCode,
                    cachedConfig.Config.IssuedAt,
                    cachedConfig.Config.ExpiresAt,
                    cancellationToken)
                .ConfigureAwait(false);
            if (!result.IsSuccess)
            {
                throw new InvalidOperationException(result.Message);
            }
        }

        /// <summary>
        /// An icon applies only if the metadata yields an image path. New apps always take it;
        /// existing apps take it when they have no image, are team-sourced, or came from the same
        /// team, so an image chosen locally for a local app is kept.
        /// </summary>
        private bool ShouldApplyTeamAppIcon(TeamAppCloudProfile app, bool existedBeforeHydration)
        {
            var materializedIconPath = TeamAppMetadata.TryMaterializeIconImage(applicationPaths, app.AppId, app.Metadata);
            if (materializedIconPath is null)
            {
                return false;
            }

            if (!existedBeforeHydration)
            {
                return true;
            }

            if (knownAppsDataSource.TryGet(app.AppId, out var existingApp))
            {
                return string.IsNullOrWhiteSpace(existingApp?.IconImagePath) ||
                       string.Equals(existingApp.SourceKind, TeamSyncSourceKind, StringComparison.Ordinal) ||
                       string.Equals(
                           existingApp.SourceTeamId,
                           app.TeamId.ToString("D"),
                           StringComparison.Ordinal);
            }

            return false;
        }

        /// <summary>
        /// Re-saves the app with the team image and the local codebase path; the glyph is the first
        /// non-blank of the team glyph, the local glyph and the default team glyph.
        /// </summary>
        private void ApplyTeamAppIcon(TeamAppCloudProfile app, string iconGlyph)
        {
            var materializedIconPath = TeamAppMetadata.TryMaterializeIconImage(applicationPaths, app.AppId, app.Metadata);
            if (string.IsNullOrWhiteSpace(materializedIconPath))
            {
                return;
            }

            var existingApp = knownAppsDataSource.TryGet(app.AppId, out var knownApp) ? knownApp : null;
            knownAppsDataSource.Save(
                app.AppId,
                app.Name,
                FirstNonEmpty(iconGlyph, existingApp?.IconGlyph, DefaultTeamAppIconGlyph),
                existingApp?.CodebasePath,
                materializedIconPath);
        }

        /// <summary>
        /// Copies a team profile into the local cache as a team-sourced, unconsumed config with an
        /// empty challenge private key, but only if its document parses and carries the same config
        /// id as the profile.
        /// </summary>
        private bool TryCacheTeamPairingProfile(TeamPairingConfigCloudProfile config)
        {
            if (string.IsNullOrWhiteSpace(config.ConfigId) || config.ConfigDocument is null)
            {
                return false;
            }

            var publicConfig = TryCreatePublicPairingConfig(config.ConfigDocument.ToJsonString());
            if (publicConfig is null || !string.Equals(publicConfig.ConfigId, config.ConfigId, StringComparison.Ordinal))
            {
                return false;
            }

            pairingConfigCache.Add(new CachedPairingConfig
            {
                Config = publicConfig,
                ChallengePrivateKey = string.Empty,
                Consumed = false,
                SourceKind = TeamSyncSourceKind,
                SourceTeamId = config.TeamId.ToString("D"),
                SourceTeamName = SelectedSharedTeam?.Name,
                CompactCode = config.CompactCode,
            });
            return true;
        }

        /// <summary>
        /// Turns a team profile into a list item even when its document cannot be parsed. The app
        /// id falls back from the document to the team app and then to the team app's cloud id, and
        /// the name falls back to the app id. Missing issue or expiry times take the creation time,
        /// so a profile without expiry fails the QR usability check once that time has passed.
        /// </summary>
        private ConfigItemViewModel? CreateTeamSyncedConfigItem(TeamPairingConfigCloudProfile config)
        {
            if (string.IsNullOrWhiteSpace(config.ConfigId) || config.ConfigDocument is null)
            {
                return null;
            }

            teamSyncedAppsById.TryGetValue(config.TeamAppId, out var teamApp);
            PairingConfigDocument? document = null;
            try
            {
                document = JsonSerializer.Deserialize<PairingConfigDocument>(config.ConfigDocument.ToJsonString(), JsonUtil.Compact);
            }
            catch (JsonException)
            {
            }

            var appId = FirstNonEmpty(document?.Config?.AppId, teamApp?.AppId, config.TeamAppId.ToString("D"));
            var appName = FirstNonEmpty(document?.Config?.AppName, teamApp?.Name, appId);
            return new ConfigItemViewModel
            {
                ConfigId = config.ConfigId,
                AppId = appId,
                AppName = appName,
                ConfigJson = CreatePublicPairingConfigJson(config.ConfigDocument.ToJsonString()),
                CompactCode = config.CompactCode,
                SourceKind = TeamSyncSourceKind,
                SourceTeamName = SelectedSharedTeam?.Name,
                IssuedAtUtc = config.IssuedAt ?? config.CreatedAt,
                ExpiresAtUtc = config.ExpiresAt ?? config.CreatedAt,
                Consumed = false,
            };
        }

        /// <summary>
        /// Left alone while a sync runs, so the sync's own progress text stays; otherwise the text
        /// is chosen by loading state, selection and publishing rights.
        /// </summary>
        private void UpdateTeamAppSyncStatus()
        {
            if (IsTeamAppSyncBusy)
            {
                return;
            }

            TeamAppSyncStatusText = IsSharedTeamsLoading
                ? "Loading teams..."
                : SelectedSharedTeam is null
                    ? sharedTeamsLoaded
                        ? "No teams are available for app sync."
                        : "Sync will load your teams before pulling team apps and connection profiles."
                    : CanUploadTeamApps
                        ? $"Ready to sync with {SelectedSharedTeam.Name}. Publishing local apps and connection profiles is enabled for this team."
                        : SelectedSharedTeam.CanManageApps
                            ? $"Ready to sync from {SelectedSharedTeam.Name}. Publishing local apps and connection profiles is off for this team."
                            : $"Ready to sync from {SelectedSharedTeam.Name} in read-only mode. Members receive team profiles; admin or owner role is required to create or publish.";
            OnPropertyChanged(nameof(TeamAppSyncStatusText));
        }

        /// <summary>
        /// Publishing opt-in is stored per user as a list of team ids in preferences; the empty id
        /// is never enabled.
        /// </summary>
        private bool IsTeamPublishingEnabled(Guid teamId)
        {
            if (teamId == Guid.Empty)
            {
                return false;
            }

            var configuredTeamIds = ParseTeamIds(userPreferences.TeamAppPublishingEnabledTeamIds);
            return configuredTeamIds.Contains(teamId);
        }

        /// <summary>
        /// Adds or removes the id and writes the list back sorted and separated by ";". Returns
        /// false when the id was already in the wanted state, so callers skip their change notices.
        /// </summary>
        private bool SetTeamPublishingEnabled(Guid teamId, bool isEnabled)
        {
            if (teamId == Guid.Empty)
            {
                return false;
            }

            var configuredTeamIds = ParseTeamIds(userPreferences.TeamAppPublishingEnabledTeamIds);
            var changed = isEnabled ? configuredTeamIds.Add(teamId) : configuredTeamIds.Remove(teamId);
            if (!changed)
            {
                return false;
            }

            userPreferences.TeamAppPublishingEnabledTeamIds = string.Join(
                ";",
                configuredTeamIds.OrderBy(static id => id).Select(static id => id.ToString("D")));
            return true;
        }

        /// <summary>
        /// Accepts ";", "," or space as separators and skips text that is not a GUID as well as the
        /// empty GUID; blank input gives an empty set.
        /// </summary>
        private static HashSet<Guid> ParseTeamIds(string? value)
        {
            var ids = new HashSet<Guid>();
            if (string.IsNullOrWhiteSpace(value))
            {
                return ids;
            }

            foreach (var segment in value.Split(new[] { ';', ',', ' ' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                if (Guid.TryParse(segment, out var teamId) && teamId != Guid.Empty)
                {
                    ids.Add(teamId);
                }
            }

            return ids;
        }

        /// <summary>
        /// Returns the first non-blank value trimmed, or an empty string when all are blank: ("", "
        /// x ", "y") gives "x".
        /// </summary>
        private static string FirstNonEmpty(params string?[] values)
        {
            foreach (var value in values)
            {
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value.Trim();
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// (1, "app") gives "1 app"; (3, "app") gives "3 apps".
        /// </summary>
        private static string FormatCount(int count, string singular)
        {
            return $"{count} {(count == 1 ? singular : singular + "s")}";
        }

        /// <summary>
        /// Case-insensitive set of trimmed search values: blanks are ignored and values differing
        /// only by case are kept once. ToSearchText joins them sorted with spaces, so the same
        /// inputs always give the same text, which AppItemsEqual compares.
        /// </summary>
        private sealed class AppSearchMetadata
        {
            private readonly HashSet<string> values = new(StringComparer.OrdinalIgnoreCase);

            public IEnumerable<string> Values => values;

            public void Add(string? value)
            {
                if (string.IsNullOrWhiteSpace(value))
                {
                    return;
                }

                values.Add(value.Trim());
            }

            public void AddRange(IEnumerable<string> source)
            {
                foreach (var value in source)
                {
                    Add(value);
                }
            }

            public string ToSearchText()
            {
                return string.Join(" ", values.Order(StringComparer.OrdinalIgnoreCase));
            }
        }
    }
}
