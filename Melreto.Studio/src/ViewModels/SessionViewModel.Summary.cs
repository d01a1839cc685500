using Melreto.Studio.Logs;
using Melreto.Studio.Mvvm;
using Melreto.Studio.Preferences;
using Melreto.Studio.Services;
using Melreto.Studio.Theming;
using Melreto.Studio.Utilities;
using Microsoft.Maui.Graphics;
using Color = Microsoft.Maui.Graphics.Color;
using Microsoft.Maui;
using SkiaSharp;
using System.Collections.ObjectModel;

namespace Melreto.Studio.ViewModels;

/// <summary>
/// Represents a single captured session tab and its loaded data.
/// </summary>
internal sealed partial class SessionViewModel : BaseViewModel
{
    private string sessionId = string.Empty;
    private string appId = string.Empty;
    private string clientName = string.Empty;
    private string remoteAddress = string.Empty;
    private string? configId;
    private string? codebasePath;
    private string status = string.Empty;
    private DateTimeOffset createdUtc;
    private DateTimeOffset lastUpdatedUtc;
    private string createdDisplay = string.Empty;
    private string durationDisplay = string.Empty;
    private string sessionListTimestampText = string.Empty;
    private string sessionListDeviceText = string.Empty;
    private long cacheSizeBytes;
    private AppLifecycleState appState;
    private DateTimeOffset? appStateChangedUtc;
    private IReadOnlyList<SessionAnalysisRecord> analyses = [];
    private string appIconGlyph = string.Empty;
    private string? appIconImagePath;
    private SessionCaptureAuthorMetadata author = SessionCaptureAuthorMetadata.Empty;
    private string summaryMarkerGlyph = string.Empty;
    private Color summaryMarkerColor = Colors.Transparent;
    private Color summaryMarkerBackgroundColor = Colors.Transparent;
    private string summaryMarkerAlertTitle = string.Empty;
    private string summaryMarkerAlertMessage = string.Empty;

    private bool IsWithinCloudAiMaxSessionDuration()
    {
        // When capabilities have not loaded yet, the duration check does not block.
        // BuildCloudAiGuardMessage reports the loading state separately.
        if (cloudAiCapabilities is null)
        {
            return true;
        }

        // Duration is zero whenever LastUpdatedUtc precedes CreatedUtc, so an unknown or inverted
        // span fails the limit even when capabilities are loaded. For example, with a limit of 600
        // seconds, a 600-second session passes and a 601-second one does not.
        return Duration > TimeSpan.Zero
            && Duration.TotalSeconds <= cloudAiCapabilities.MaxSessionDurationSeconds;
    }

    private string? ResolveCloudSessionId()
    {
        // A cloud replay's own source id takes precedence over the synced id. An unparseable or
        // empty GUID falls through to the synced id rather than being returned.
        if (IsCloudReplay && Guid.TryParse(ReplaySource?.SourceId, out var replaySessionId) && replaySessionId != Guid.Empty)
        {
            return replaySessionId.ToString("D");
        }

        // Both paths return the "D" form (hyphenated, no braces), so the id looks the same
        // whichever path supplied it. An empty GUID counts as no id.
        return Guid.TryParse(cloudSyncedSessionId, out var syncedSessionId) && syncedSessionId != Guid.Empty
            ? syncedSessionId.ToString("D")
            : null;
    }

    /// <summary>
    /// The checks run in a fixed order and the first failure wins. Live state and sharing come
    /// before capability checks, so those messages show even while capabilities are still loading.
    /// </summary>
    private string BuildCloudAiGuardMessage()
    {
        if (IsLive)
        {
            return "Stop and share this session to a team before running hosted AI analysis.";
        }

        if (!IsCloudSyncedForAnalysis)
        {
            return "Share this session to a team before running hosted AI analysis.";
        }

        if (cloudAiCapabilities is null)
        {
            return "Loading hosted AI analysis options.";
        }

        if (!cloudAiCapabilities.IsKindEnabled("analysis"))
        {
            return "Summary extraction is not enabled for this organisation.";
        }

        if (!cloudAiCapabilities.IsProviderConfigured("openai"))
        {
            return "OpenAI is not configured for this organisation.";
        }

        if (!cloudAiCapabilities.ThoroughAnalysisEnabled)
        {
            return "Thorough AI extraction is not enabled for this organisation.";
        }

        // These duration checks repeat the rule in IsWithinCloudAiMaxSessionDuration, so the
        // message matches whatever that check decides.
        if (Duration <= TimeSpan.Zero)
        {
            return "Session duration is unavailable for hosted AI analysis.";
        }

        if (Duration.TotalSeconds > cloudAiCapabilities.MaxSessionDurationSeconds)
        {
            // N0 formats the limit with group separators and no decimals, so 3600 shows as "3,600"
            // under a culture that uses comma grouping.
            return $"Trim this session to {cloudAiCapabilities.MaxSessionDurationSeconds:N0} seconds or less before running hosted AI analysis.";
        }

        return "Ready to run thorough summary extraction.";
    }

    private string BuildCloudAiSliceSelectorStatus()
    {
        if (IsLive)
        {
            return "Slice selection is available after this session stops streaming.";
        }

        if (Duration <= TimeSpan.Zero)
        {
            return "Session duration is unavailable.";
        }

        return "Choose a range from the captured session timeline.";
    }

    private string BuildCloudAiActionStatusText()
    {
        if (IsCloudAiLoading)
        {
            return "Loading hosted AI analysis options.";
        }

        if (IsCloudAiSubmitting)
        {
            return "Running thorough summary extraction.";
        }

        // An unshared session that is still submittable gets a message saying Run will share it
        // first. This case is checked before the guard message, which would otherwise report that
        // sharing is required.
        if (!IsCloudSyncedForAnalysis && CanSubmitCloudAiExtraction)
        {
            return "Run will share this session to the selected team before starting hosted AI analysis.";
        }

        // When submission is blocked, the reason comes from BuildCloudAiGuardMessage, so both
        // texts follow one ordering of checks.
        return !CanSubmitCloudAiExtraction
            ? BuildCloudAiGuardMessage()
            : "Ready to run thorough summary extraction.";
    }

    private string BuildCloudAiExtractionHistorySummary()
    {
        // This counts archived runs of the selected kind across all extractions, not only the
        // visible list. The kind is normalized before an ordinal comparison with
        // SelectedCloudAiKind.
        var archivedRunCount = cloudAiExtractions.Count(run =>
            string.Equals(
                SessionAiExtractionKind.Normalize(run.Kind),
                SelectedCloudAiKind,
                StringComparison.Ordinal) &&
            run.ArchivedAt is not null);

        if (!CloudAiShowArchivedRuns)
        {
            // With archived runs hidden and none of them existing, the hidden suffix is left out.
            // For example, 3 visible runs and 2 archived runs give "3 visible / 2 archived
            // hidden".
            return archivedRunCount <= 0
                ? $"{CloudAiExtractionRuns.Count:N0} visible"
                : $"{CloudAiExtractionRuns.Count:N0} visible / {archivedRunCount:N0} archived hidden";
        }

        return $"{CloudAiExtractionRuns.Count:N0} visible / {archivedRunCount:N0} archived";
    }

    /// <summary>
    /// Every derived flag and message that depends on live, loading, submitting or synced state is
    /// raised here. Add to this list any new property that reads those states.
    /// </summary>
    private void NotifyCloudAiActionStateChanged()
    {
        OnPropertyChanged(nameof(IsCloudAiIdle));
        OnPropertyChanged(nameof(CanRefreshCloudAi));
        OnPropertyChanged(nameof(CanSubmitCloudAiExtraction));
        OnPropertyChanged(nameof(CanSelectCloudAiSlice));
        OnPropertyChanged(nameof(CloudAiSliceSelectorStatus));
        OnPropertyChanged(nameof(CloudAiGuardMessage));
        OnPropertyChanged(nameof(CloudAiActionStatusText));
        OnPropertyChanged(nameof(HasCloudAiMessage));
    }

    /// <summary>
    /// A change of synced id affects the action state and attachments as well as the id itself, so
    /// this method chains both notifiers.
    /// </summary>
    private void NotifyCloudAnalysisSessionChanged()
    {
        OnPropertyChanged(nameof(CloudSyncedSessionId));
        OnPropertyChanged(nameof(IsCloudSyncedForAnalysis));
        OnPropertyChanged(nameof(CanOpenInBrowser));
        NotifyCloudAiActionStateChanged();
        NotifyAttachmentStateChanged();
    }

    private static string DefaultPromptForCloudKind(string kind)
    {
        // Kinds are normalized before matching. Any unrecognized kind, including "analysis", gets
        // the analysis prompt.
        return SessionAiExtractionKind.Normalize(kind) switch
        {
            "mermaid" => DefaultCloudMermaidPrompt,
            "performance" => DefaultCloudPerformancePrompt,
            _ => DefaultCloudAnalysisPrompt,
        };
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="SessionViewModel"/> class.
    /// </summary>
    /// <param name="themingService">The active theming service.</param>
    public SessionViewModel(
        IThemingService themingService,
        string sessionCapturesRootPath,
        IUserPreferences userPreferences)
    {
        this.themingService = themingService ?? throw new ArgumentNullException(nameof(themingService));
        this.userPreferences = userPreferences ?? throw new ArgumentNullException(nameof(userPreferences));
        // The root path is validated before it is trimmed and stored. A path that is only
        // whitespace throws here instead of being stored as empty.
        ArgumentException.ThrowIfNullOrWhiteSpace(sessionCapturesRootPath);

        this.sessionCapturesRootPath = sessionCapturesRootPath.Trim();
        // The marker colours are taken from the theme at construction time only.
        var summaryColors = this.themingService.CurrentTheme;
        SummaryMarkerColor = summaryColors.InfoForeground.ToMauiColor();
        SummaryMarkerBackgroundColor = summaryColors.InfoBackground.ToMauiColor();

        // The "all streams" option is always first in LogStreamOptions and starts selected. The
        // SelectedLogStreamOption getter relies on this when it suppresses null.
        var allLogStreamsOption = CreateAllLogStreamsOption();
        LogStreamOptions.Add(allLogStreamsOption);
        selectedLogStreamOption = allLogStreamsOption;
    }

    /// <summary>
    /// Gets the unique session identifier.
    /// </summary>
    public required string SessionId
    {
        get => sessionId;
        init
        {
            // The init accessors still raise notifications, because initializers run after the
            // constructor and bindings may already observe dependent paths.
            if (string.Equals(sessionId, value, StringComparison.Ordinal))
            {
                return;
            }

            sessionId = value;
            // The folder and artifact paths are derived from SessionId, so they are refreshed
            // along with it.
            OnPropertyChanged(nameof(SessionFolderPath));
            OnPropertyChanged(nameof(SelectedArtifactEntryLocalPath));
            OnPropertyChanged(nameof(SessionId));
        }
    }

    /// <summary>
    /// Gets the app identifier for the captured session.
    /// </summary>
    public required string AppId
    {
        get => appId;
        init
        {
            if (string.Equals(appId, value, StringComparison.Ordinal))
            {
                return;
            }

            appId = value;
            OnPropertyChanged(nameof(AppIdentityDisplay));
            OnPropertyChanged(nameof(TabTitle));
            OnPropertyChanged(nameof(SessionFolderPath));
            OnPropertyChanged(nameof(SelectedArtifactEntryLocalPath));
            OnPropertyChanged(nameof(AppId));
        }
    }

    /// <summary>
    /// Gets the resolved client name.
    /// </summary>
    public required string ClientName
    {
        get => clientName;
        init
        {
            if (string.Equals(clientName, value, StringComparison.Ordinal))
            {
                return;
            }

            clientName = value;
            OnPropertyChanged(nameof(AppDisplayName));
            OnPropertyChanged(nameof(DisplayTitle));
            OnPropertyChanged(nameof(SessionListTitle));
            OnPropertyChanged(nameof(AppIdentityDisplay));
            OnPropertyChanged(nameof(TabTitle));
            OnPropertyChanged(nameof(ClientName));
        }
    }

    /// <summary>
    /// Gets the remote console client address.
    /// </summary>
    public required string RemoteAddress
    {
        get => remoteAddress;
        init
        {
            if (string.Equals(remoteAddress, value, StringComparison.Ordinal))
            {
                return;
            }

            remoteAddress = value;
            OnPropertyChanged(nameof(RemoteAddress));
        }
    }

    /// <summary>
    /// Gets the persisted project config identifier when the session remembers it.
    /// </summary>
    public string? ConfigId
    {
        get => configId;
        private set
        {
            if (string.Equals(configId, value, StringComparison.Ordinal))
            {
                return;
            }

            configId = value;
            OnPropertyChanged(nameof(ConfigId));
        }
    }

    /// <summary>
    /// Gets the session log source.
    /// </summary>
    public SessionLogSource LogSource { get; } = new();

    /// <summary>
    /// Gets the log stream dropdown options for this session.
    /// </summary>
    public ObservableCollection<SessionLogStreamOptionViewModel> LogStreamOptions { get; } = new();

    /// <summary>
    /// Gets or sets the selected log stream option for this session.
    /// </summary>
    public SessionLogStreamOptionViewModel SelectedLogStreamOption
    {
        // The null-forgiving operator is sound because the constructor always assigns the "all
        // streams" option.
        get => selectedLogStreamOption!;
        set
        {
            if (Equals(selectedLogStreamOption, value))
            {
                return;
            }

            // Assigning null falls back to the "all streams" option instead of clearing the
            // selection.
            var normalizedValue = value ?? LogStreamOptions.FirstOrDefault(static option => option.IsAllStreams);
            // Two different option instances with the same StreamId count as no change. This
            // avoids an unnecessary log reload.
            if (string.Equals(selectedLogStreamOption?.StreamId, normalizedValue?.StreamId, StringComparison.Ordinal))
            {
                return;
            }

            selectedLogStreamOption = normalizedValue;
            OnPropertyChanged(nameof(SelectedLogStreamOption));
            // The forced reset makes ApplySelectedLogStream reload the log source even when other
            // state looks unchanged. It must be set before that call.
            forceLogSourceReset = true;
            ApplySelectedLogStream();
        }
    }

    /// <summary>
    /// Gets a value indicating whether this session subscribed to more than one log stream.
    /// </summary>
    public bool HasMultipleLogStreams => LogStreamOptions.Count > 2;

    /// <summary>
    /// Gets the saved analysis history for this session.
    /// </summary>
    public IReadOnlyList<SessionAnalysisRecord> Analyses
    {
        get => analyses;
        private set
        {
            if (Equals(analyses, value))
            {
                return;
            }

            analyses = value;
            OnPropertyChanged(nameof(Analyses));
        }
    }

    /// <summary>
    /// Gets the available metric annotation tabs for chart focusing.
    /// </summary>
    public ObservableCollection<SessionAnnotationViewModel> AnnotationTabs { get; } = new();

    /// <summary>
    /// Gets the available visual tree snapshots that can be focused inside the selected metric channel context.
    /// </summary>
    public ObservableCollection<SessionVisualTreeSnapshotViewModel> VisualTreeSnapshotTabs { get; } = new();

    /// <summary>
    /// Gets the canvas node hierarchy for the currently selected visual tree snapshot.
    /// </summary>
    public ObservableCollection<VisualTreeNodeViewModel> SelectedVisualTreeSnapshotCanvasNodes { get; } = new();

    /// <summary>
    /// Gets the rectangle overlays rendered above the selected visual tree snapshot screenshot.
    /// </summary>
    public ObservableCollection<VisualTreeOverlayRectViewModel> SelectedVisualTreeSnapshotOverlayRects { get; } = new();

    /// <summary>
    /// Gets the dynamic telemetry-channel legend shown on metric charts.
    /// </summary>
    public ObservableCollection<SessionTelemetryLegendItemViewModel> TelemetryLegendItems { get; } = new();

    /// <summary>
    /// Gets the best display name for the app in the session.
    /// </summary>
    public string AppDisplayName
    {
        get => !string.IsNullOrWhiteSpace(appDisplayName)
            ? appDisplayName
            : ClientName;
    }

    /// <summary>
    /// Gets the explicit session name when the user has provided one.
    /// </summary>
    public string SessionName
    {
        get => persistedNameText;
    }

    /// <summary>
    /// Gets a value indicating whether the session has an explicit user-provided name.
    /// </summary>
    public bool HasSessionName
    {
        get => !string.IsNullOrWhiteSpace(SessionName);
    }

    /// <summary>
    /// Gets the primary display title for the session.
    /// </summary>
    public string DisplayTitle
    {
        get => HasSessionName
            ? SessionName
            : AppDisplayName;
    }

    /// <summary>
    /// Gets the app identity description shown under the display title.
    /// </summary>
    public string AppIdentityDisplay
    {
        // With a user name set, the app display name moves to the second line beside the id.
        // JoinNonEmpty falling back to AppId covers the case where nothing joins.
        get => HasSessionName
            ? JoinNonEmpty(AppDisplayName, AppId) ?? AppId
            : AppId;
    }

    /// <summary>
    /// Gets the app icon glyph when the host supplied one.
    /// </summary>
    public string AppIconGlyph
    {
        get => appIconGlyph;
        private set
        {
            if (string.Equals(appIconGlyph, value, StringComparison.Ordinal))
            {
                return;
            }

            appIconGlyph = value;
            OnPropertyChanged(nameof(AppIconGlyph));
        }
    }

    /// <summary>
    /// Gets the app icon image path when the host supplied one.
    /// </summary>
    public string? AppIconImagePath
    {
        get => appIconImagePath;
        private set
        {
            if (string.Equals(appIconImagePath, value, StringComparison.Ordinal))
            {
                return;
            }

            appIconImagePath = value;
            OnPropertyChanged(nameof(HasAppIconImagePath));
            OnPropertyChanged(nameof(AppIconImagePath));
        }
    }

    /// <summary>
    /// Gets a value indicating whether an app icon image path is available.
    /// </summary>
    public bool HasAppIconImagePath
    {
        get => !string.IsNullOrWhiteSpace(AppIconImagePath);
    }

    /// <summary>
    /// Gets or sets the explicit codebase name or path used to open the session's backing source.
    /// </summary>
    public string? CodebasePath
    {
        get => codebasePath;
        private set
        {
            if (string.Equals(codebasePath, value, StringComparison.Ordinal))
            {
                return;
            }

            codebasePath = value;
            OnPropertyChanged(nameof(HasCodebasePath));
            OnPropertyChanged(nameof(CodebasePath));
        }
    }

    /// <summary>
    /// Gets a value indicating whether a codebase path is available.
    /// </summary>
    public bool HasCodebasePath
    {
        get => !string.IsNullOrWhiteSpace(CodebasePath);
    }

    /// <summary>
    /// Gets the compact tab title.
    /// </summary>
    public string TabTitle
    {
        // Without a session name, the app id is placed in the parenthesis so tabs for apps with
        // the same display name stay distinguishable.
        get => HasSessionName
            ? SessionName + " (" + AppDisplayName + ")"
            : AppDisplayName + " (" + AppId + ")";
    }

    /// <summary>
    /// Gets the title shown in the left-hand session captures list.
    /// </summary>
    public string SessionListTitle
    {
        get => DisplayTitle;
    }

    /// <summary>
    /// Gets the second-line device summary shown in the left-hand session captures list.
    /// </summary>
    public string SessionListDeviceText
    {
        get => sessionListDeviceText;
        private set
        {
            if (string.Equals(sessionListDeviceText, value, StringComparison.Ordinal))
            {
                return;
            }

            sessionListDeviceText = value;
            OnPropertyChanged(nameof(HasSessionListDeviceText));
            OnPropertyChanged(nameof(SessionListDeviceText));
        }
    }

    /// <summary>
    /// Gets a value indicating whether a device summary line is available for the left-hand list.
    /// </summary>
    public bool HasSessionListDeviceText
    {
        get => !string.IsNullOrWhiteSpace(SessionListDeviceText);
    }

    /// <summary>
    /// Gets the third-line timestamp shown in the left-hand session captures list.
    /// </summary>
    public string SessionListTimestampText
    {
        get => sessionListTimestampText;
        private set
        {
            if (string.Equals(sessionListTimestampText, value, StringComparison.Ordinal))
            {
                return;
            }

            sessionListTimestampText = value;
            OnPropertyChanged(nameof(SessionListTimestampText));
        }
    }

    /// <summary>
    /// Gets a value indicating whether the session was opened from a replay source.
    /// </summary>
    public bool HasReplaySourceBadge => ReplaySource is not null;

    /// <summary>
    /// Gets the short replay source badge shown in the tab.
    /// </summary>
    public string ReplaySourceBadgeText => IsCloudReplay ? "Cloud replay" : SessionSourceDisplay;

    /// <summary>
    /// Gets the longer replay source detail used as tab tooltip text.
    /// </summary>
    public string ReplaySourceBadgeDetail => ReplaySource?.Detail ?? ReplaySourceBadgeText;

    /// <summary>
    /// Gets the resolved local session folder path when the host and app identity are available.
    /// </summary>
    public string? SessionFolderPath => SessionImageArtifactPath.ResolveSessionDirectoryPath(
        sessionCapturesRootPath,
        AppId,
        SessionId);

    /// <summary>
    /// Gets a value indicating whether this session contains log rows.
    /// </summary>
    public bool HasLogs => LogSource.Count > 0;

    /// <summary>
    /// Gets the number of log rows retained by the session source.
    /// </summary>
    public int LogCount => LogSource.Count;

    /// <summary>
    /// Gets a value indicating whether this session contains no log rows.
    /// </summary>
    public bool HasNoLogs => !HasLogs;

    /// <summary>
    /// Gets the pinned source-order position loaded around a jump, when any.
    /// </summary>
    public int? SelectedLogPosition => selectedLogPosition;

    /// <summary>
    /// Gets the currently loaded source-order range when position paging is active.
    /// </summary>
    public LogProbeRange? SelectedLogRange => selectedLogRange;

    /// <summary>
    /// Gets the desired scrolling behaviour for the log grid.
    /// </summary>
    public LogScrollMode LogScrollMode
        => IsLive && selectedLogPosition is null
            ? LogScrollMode.TrackLatest
            : LogScrollMode.None;

    /// <summary>
    /// Gets the log timestamp display mode for this session.
    /// </summary>
    public LogTimeFormat LogTimeFormat => LogTimeFormat.Local;

    /// <summary>
    /// Gets the current session status.
    /// </summary>
    public string Status
    {
        get => status;
        private set
        {
            if (string.Equals(status, value, StringComparison.Ordinal))
            {
                return;
            }

            status = value;
            OnPropertyChanged(nameof(Status));
        }
    }

    /// <summary>
    /// Gets the resolved session author metadata.
    /// </summary>
    public SessionCaptureAuthorMetadata Author
    {
        get => author;
        private set
        {
            if (Equals(author, value))
            {
                return;
            }

            author = value;
            OnPropertyChanged(nameof(Author));
        }
    }

    /// <summary>
    /// Gets the glyph displayed in the log Summary column for this session.
    /// </summary>
    public string SummaryMarkerGlyph
    {
        get => summaryMarkerGlyph;
        private set
        {
            if (string.Equals(summaryMarkerGlyph, value, StringComparison.Ordinal))
            {
                return;
            }

            summaryMarkerGlyph = value;
            OnPropertyChanged(nameof(SummaryMarkerGlyph));
        }
    }

    /// <summary>
    /// Gets the colour used for the summary marker glyph in the Summary column.
    /// </summary>
    public Color SummaryMarkerColor
    {
        get => summaryMarkerColor;
        private set
        {
            if (Equals(summaryMarkerColor, value))
            {
                return;
            }

            summaryMarkerColor = value;
            OnPropertyChanged(nameof(SummaryMarkerColor));
        }
    }

    /// <summary>
    /// Gets the background colour used for the summary marker badge in the Summary column.
    /// </summary>
    public Color SummaryMarkerBackgroundColor
    {
        get => summaryMarkerBackgroundColor;
        private set
        {
            if (Equals(summaryMarkerBackgroundColor, value))
            {
                return;
            }

            summaryMarkerBackgroundColor = value;
            OnPropertyChanged(nameof(SummaryMarkerBackgroundColor));
        }
    }

    /// <summary>
    /// Gets the summary alert title shown in the log grid.
    /// </summary>
    public string SummaryMarkerAlertTitle
    {
        get => summaryMarkerAlertTitle;
        private set
        {
            if (string.Equals(summaryMarkerAlertTitle, value, StringComparison.Ordinal))
            {
                return;
            }

            summaryMarkerAlertTitle = value;
            OnPropertyChanged(nameof(SummaryMarkerAlertTitle));
        }
    }

    /// <summary>
    /// Gets the summary alert message shown in the log grid.
    /// </summary>
    public string SummaryMarkerAlertMessage
    {
        get => summaryMarkerAlertMessage;
        private set
        {
            if (string.Equals(summaryMarkerAlertMessage, value, StringComparison.Ordinal))
            {
                return;
            }

            summaryMarkerAlertMessage = value;
            OnPropertyChanged(nameof(SummaryMarkerAlertMessage));
        }
    }

    /// <summary>
    /// Gets the created UTC timestamp.
    /// </summary>
    public DateTimeOffset CreatedUtc
    {
        get => createdUtc;
        private set
        {
            if (DateTimeOffset.Equals(createdUtc, value))
            {
                return;
            }

            // Duration and every cloud AI state derived from it depend on this timestamp, so all
            // of them are re-raised here. LastUpdatedUtc follows the same rule.
            createdUtc = value;
            OnPropertyChanged(nameof(CreatedLocalDate));
            OnPropertyChanged(nameof(CreatedDateGroupHeader));
            OnPropertyChanged(nameof(Duration));
            OnPropertyChanged(nameof(CanSubmitCloudAiExtraction));
            OnPropertyChanged(nameof(CloudAiActionStatusText));
            OnPropertyChanged(nameof(CanSelectCloudAiSlice));
            OnPropertyChanged(nameof(CloudAiSliceSelectorStatus));
            OnPropertyChanged(nameof(CloudAiGuardMessage));
            OnPropertyChanged(nameof(CreatedUtc));
        }
    }

    /// <summary>
    /// Gets the updated UTC timestamp.
    /// </summary>
    public DateTimeOffset LastUpdatedUtc
    {
        get => lastUpdatedUtc;
        private set
        {
            if (DateTimeOffset.Equals(lastUpdatedUtc, value))
            {
                return;
            }

            lastUpdatedUtc = value;
            OnPropertyChanged(nameof(Duration));
            OnPropertyChanged(nameof(CanSubmitCloudAiExtraction));
            OnPropertyChanged(nameof(CloudAiActionStatusText));
            OnPropertyChanged(nameof(CanSelectCloudAiSlice));
            OnPropertyChanged(nameof(CloudAiSliceSelectorStatus));
            OnPropertyChanged(nameof(CloudAiGuardMessage));
            OnPropertyChanged(nameof(LastUpdatedUtc));
        }
    }

    /// <summary>
    /// Gets the persisted on-disk size for this session's locally cached data.
    /// </summary>
    public long CacheSizeBytes
    {
        get => cacheSizeBytes;
        private set
        {
            if (cacheSizeBytes == value)
            {
                return;
            }

            cacheSizeBytes = value;
            OnPropertyChanged(nameof(CacheSizeDisplay));
            OnPropertyChanged(nameof(CacheSizeBytes));
        }
    }

    /// <summary>
    /// Gets the readable local cache size for this session.
    /// </summary>
    public string CacheSizeDisplay => SessionCleanupPolicy.FormatByteSize(CacheSizeBytes);

    /// <summary>
    /// Gets the local-date portion of the session's created timestamp.
    /// </summary>
    public DateTime CreatedLocalDate => CreatedUtc.ToLocalTime().Date;

    /// <summary>
    /// Gets the group header used when showing sessions by created date.
    /// </summary>
    public string CreatedDateGroupHeader => CreatedUtc.ToLocalTime().ToString("dddd, d MMMM yyyy");

    /// <summary>
    /// Gets the duration between the created and updated timestamps.
    /// </summary>
    public TimeSpan Duration => LastUpdatedUtc >= CreatedUtc
            ? LastUpdatedUtc - CreatedUtc
            : TimeSpan.Zero;

    /// <summary>
    /// Gets a compact display string for the session duration.
    /// </summary>
    public string DurationDisplay
    {
        get => durationDisplay;
        private set
        {
            if (string.Equals(durationDisplay, value, StringComparison.Ordinal))
            {
                return;
            }

            durationDisplay = value;
            OnPropertyChanged(nameof(DurationDisplay));
        }
    }

    /// <summary>
    /// Gets the most recently reported app lifecycle state.
    /// </summary>
    public AppLifecycleState AppState
    {
        get => appState;
        private set
        {
            if (appState == value)
            {
                return;
            }

            // The session image state visuals depend on both AppState and AppStateChangedUtc, so
            // both setters raise the same group of notifications.
            appState = value;
            OnPropertyChanged(nameof(AppStateDisplay));
            OnPropertyChanged(nameof(SessionImageStateGlyph));
            OnPropertyChanged(nameof(SessionImageStateLabel));
            OnPropertyChanged(nameof(SessionImageStateBackgroundColor));
            OnPropertyChanged(nameof(SessionImageStateForegroundColor));
            OnPropertyChanged(nameof(ShowSessionImageBackgroundOverlay));
            OnPropertyChanged(nameof(SessionImageBackgroundOverlayMessage));
            OnPropertyChanged(nameof(SessionImageAppState));
            OnPropertyChanged(nameof(AppState));
        }
    }

    /// <summary>
    /// Gets the UTC timestamp of the most recent state change.
    /// </summary>
    public DateTimeOffset? AppStateChangedUtc
    {
        get => appStateChangedUtc;
        private set
        {
            if (Nullable.Equals(appStateChangedUtc, value))
            {
                return;
            }

            appStateChangedUtc = value;
            OnPropertyChanged(nameof(AppStateChangedDisplay));
            OnPropertyChanged(nameof(HasAppStateChangedUtc));
            OnPropertyChanged(nameof(SessionImageStateGlyph));
            OnPropertyChanged(nameof(SessionImageStateLabel));
            OnPropertyChanged(nameof(SessionImageStateBackgroundColor));
            OnPropertyChanged(nameof(SessionImageStateForegroundColor));
            OnPropertyChanged(nameof(ShowSessionImageBackgroundOverlay));
            OnPropertyChanged(nameof(SessionImageBackgroundOverlayMessage));
            OnPropertyChanged(nameof(SessionImageAppState));
            OnPropertyChanged(nameof(AppStateChangedUtc));
        }
    }

    /// <summary>
    /// Gets the created timestamp shown in the metadata section.
    /// </summary>
    public string CreatedDisplay
    {
        get => createdDisplay;
        private set
        {
            if (string.Equals(createdDisplay, value, StringComparison.Ordinal))
            {
                return;
            }

            createdDisplay = value;
            OnPropertyChanged(nameof(CreatedDisplay));
        }
    }
}
