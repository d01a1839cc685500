using System.ComponentModel;
using System.Text.Json.Nodes;

using Melreto.Pairing.Models;
using Melreto.Host.Rendering;
using Melreto.Studio.Mvvm;
using Melreto.Studio.Theming;
using Color = Microsoft.Maui.Graphics.Color;

namespace Melreto.Studio.ViewModels;

/// <summary>
/// Exposes a stored Melreto session to the Studio UI.
/// </summary>
internal sealed partial class SessionViewModel
	: BaseViewModel
{
	private string? lastUpdatedDisplay;
	private string? metricSummary;
	private HostMetricChartState? metricChart = HostMetricChartState.Empty;
	private string? selectedVisualTreeSnapshotImagePath;
	private string? currentSessionImagePath;
	private string? currentSessionImageFrameId;
	private DateTimeOffset? currentSessionImageCapturedAtUtc;
	private DateTimeOffset? currentSessionImagePlaybackUtc;
	private int currentSessionImageWidth;
	private int currentSessionImageHeight;
	private IReadOnlyList<SessionTouchInputRecord> currentSessionImageTouches = [];
	private string? sessionImageSummary;
	private bool isHistorical;
	private SessionReplaySource? replaySource;
	private bool isPinned;
	private bool isLive;
	private bool isConnected;
	private bool isSelected;
	private DeviceAppProfile? deviceProfile;
	private string? deviceProfileJson;
	private JsonObject? customProperties;
	private string? recordedAppIconImagePath;

	/// <summary>
	/// Gets the last updated local timestamp shown in the session summary.
	/// </summary>
	public string LastUpdatedDisplay
	{
		// The null-forgiving read assumes the backing field was assigned before first binding. If
		// it never was, consumers receive null despite the non-nullable type.
		get => this.lastUpdatedDisplay!;
		private set
		{
			// Ordinal comparison skips the notification when the text is identical, avoiding
			// redundant UI refreshes.
			if (string.Equals(this.lastUpdatedDisplay, value, StringComparison.Ordinal))
				return;

			this.lastUpdatedDisplay = value;
			OnPropertyChanged(nameof(LastUpdatedDisplay));
		}
	}

	/// <summary>
	/// Gets the current app lifecycle state formatted for display.
	/// </summary>
	public string AppStateDisplay
		=> this.AppState.ToString();

	/// <summary>
	/// Gets the timestamp of the last lifecycle state change formatted for display.
	/// </summary>
	public string AppStateChangedDisplay
		=> this.AppStateChangedUtc?.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss zzz") ?? string.Empty;

	/// <summary>
	/// Gets a value indicating whether a timestamp is available for the last state change.
	/// </summary>
	public bool HasAppStateChangedUtc
		=> this.AppStateChangedUtc is not null;

	/// <summary>
	/// Recomputed on every read, so the four badge properties below re-run the resolver each time
	/// the UI binds them. They are raised together whenever IsLive changes, because the resolved
	/// state can depend on live status.
	/// </summary>
	private AppLifecycleState SessionImageAppState
		=> ResolveSessionImageAppState();

	/// <summary>
	/// Gets the glyph used in the screenshot lifecycle badge.
	/// </summary>
	public string SessionImageStateGlyph
		=> this.SessionImageAppState switch
		{
			AppLifecycleState.Foreground => "\ue220",
			AppLifecycleState.Background => "\ue224",
			_ => "\ue3e8"
		};

	/// <summary>
	/// Gets the accessible text for the screenshot lifecycle badge.
	/// </summary>
	public string SessionImageStateLabel
		=> this.SessionImageAppState switch
		{
			AppLifecycleState.Foreground => "App in foreground",
			AppLifecycleState.Background => "App in background",
			_ => "App state unknown"
		};

	/// <summary>
	/// Gets the background color for the screenshot lifecycle badge.
	/// </summary>
	public Color SessionImageStateBackgroundColor
		=> this.SessionImageAppState switch
		{
			AppLifecycleState.Foreground => this.themingService.CurrentTheme.SuccessBackground.ToMauiColor(),
			AppLifecycleState.Background => this.themingService.CurrentTheme.WarningBackground.ToMauiColor(),
			_ => this.themingService.CurrentTheme.InfoBackground.ToMauiColor()
		};

	/// <summary>
	/// Gets the glyph color for the screenshot lifecycle badge.
	/// </summary>
	public Color SessionImageStateForegroundColor
		=> this.SessionImageAppState switch
		{
			AppLifecycleState.Foreground => this.themingService.CurrentTheme.SuccessForegroundStrong.ToMauiColor(),
			AppLifecycleState.Background => this.themingService.CurrentTheme.WarningForegroundStrong.ToMauiColor(),
			_ => this.themingService.CurrentTheme.InfoForegroundStrong.ToMauiColor()
		};
	/// <summary>
	/// Gets the short metrics summary shown in the detail panel.
	/// </summary>
	public string MetricSummary
	{
		// Same rule as LastUpdatedDisplay: callers get null if the summary was never set.
		get => this.metricSummary!;
		private set
		{
			// Ordinal equality keeps the metric summary from re-notifying on identical text.
			if (string.Equals(this.metricSummary, value, StringComparison.Ordinal))
				return;

			this.metricSummary = value;
			OnPropertyChanged(nameof(MetricSummary));
		}
	}

	/// <summary>
	/// Gets the recorded metrics chart, if available.
	/// </summary>
	public HostMetricChartState?
		MetricChart
	{
		get => this.metricChart;
		private set
		{
			// Reference comparison, so a new chart instance always raises notifications even when
			// its content matches the old one.
			if (this.metricChart == value)
				return;

			// Assigning null hides the chart, and every capability flag is re-announced so it can
			// re-evaluate against the missing chart.
			this.metricChart = value;
			// Notifications for the cloud AI, FPS and memory capability flags come before
			// MetricChart itself. Bindings that react to MetricChart then see those dependent
			// values already announced.
			OnPropertyChanged(nameof(HasCloudAiMetrics));
			OnPropertyChanged(nameof(CanSubmitCloudAiExtraction));
			OnPropertyChanged(nameof(CloudAiActionStatusText));
			OnPropertyChanged(nameof(HasFpsTelemetryMetrics));
			OnPropertyChanged(nameof(CanToggleFpsTelemetryAnalysis));
			OnPropertyChanged(nameof(HasMemoryTelemetryMetrics));
			OnPropertyChanged(nameof(CanToggleMemoryTelemetryAnalysis));
			OnPropertyChanged(nameof(MetricChart));
		}
	}

	/// <summary>
	/// Gets the telemetry observations used for interactive timeline lookup, if available.
	/// </summary>
	public IReadOnlyList<TelemetryAnalysisEventViewModel> TelemetryAnalysisEvents => telemetryAnalysisEvents;

	/// <summary>
	/// Gets the telemetry analysis graph samples whose point source is currently visible, if available.
	/// </summary>
	public IReadOnlyList<TelemetryAnalysisEventViewModel> VisibleTelemetryAnalysisEvents => visibleTelemetryAnalysisEvents;

	/// <summary>
	/// Gets the telemetry event selected from the analysis chart, if any.
	/// </summary>
	public string? SelectedTelemetryAnalysisEventId => selectedTelemetryAnalysisEventId;

	/// <summary>
	/// Gets a value indicating whether the telemetry analysis chart has legend items.
	/// </summary>
	public bool HasTelemetryLegendItems => TelemetryLegendItems.Count > 0;

	/// <summary>
	/// Gets the data channel identifiers that should be rendered on the metric chart.
	/// </summary>
	public IReadOnlyList<byte> VisibleMetricChartChannelIds => visibleMetricChartChannelIds;

	/// <summary>
	/// Gets a value indicating whether annotations should be rendered on the metric chart.
	/// </summary>
	public bool ShowMetricChartAnnotations => showMetricChartAnnotations;

	/// <summary>
	/// Gets a value indicating whether touch input markers should be rendered on the metric chart.
	/// </summary>
	public bool ShowMetricChartTouchInput => showMetricChartTouchInput;

	/// <summary>
	/// Gets a value indicating whether FPS analysis events should be rendered on the metric chart.
	/// </summary>
	public bool ShowMetricChartFpsAnalysis => showMetricChartFpsAnalysis;

	/// <summary>
	/// Gets a value indicating whether memory analysis events should be rendered on the metric chart.
	/// </summary>
	public bool ShowMetricChartMemoryAnalysis => showMetricChartMemoryAnalysis;

	/// <summary>
	/// Gets a value indicating whether visual tree snapshots should be rendered on the metric chart.
	/// </summary>
	public bool ShowMetricChartVisualTreeSnapshots => showMetricChartVisualTreeSnapshots;

	/// <summary>
	/// Gets a value indicating whether session image probes should be rendered on the metric chart.
	/// </summary>
	public bool ShowMetricChartArtifactSnapshots => showMetricChartArtifactSnapshots;

	/// <summary>
	/// Gets a value indicating whether lifecycle transition markers should be rendered on the metric chart.
	/// </summary>
	public bool ShowMetricChartLifecycleTransitions => showMetricChartLifecycleTransitions;

	/// <summary>
	/// Gets the raw annotation records in the order returned by the store.
	/// </summary>
	public IReadOnlyList<SessionAnnotation>
		AnnotationRecords => this.annotations;

	/// <summary>
	/// Gets the recorded app lifecycle transitions in timeline order.
	/// </summary>
	public IReadOnlyList<SessionLifecycleTransition>
		LifecycleTransitionRecords => this.lifecycleTransitions;

	/// <summary>
	/// Gets the explicit timeline probe timestamp associated with this session, if any.
	/// </summary>
	public DateTimeOffset?
		TimelineProbeUtc => this.timelineProbeUtc;

	/// <summary>
	/// Gets a value indicating whether lifecycle transitions are available for this session.
	/// </summary>
	public bool HasLifecycleTransitions => this.lifecycleTransitions.Count > 0;

	/// <summary>
	/// Gets the raw visual tree snapshot records in the order returned by the store.
	/// </summary>
	public IReadOnlyList<SessionVisualTreeSnapshot>
		VisualTreeSnapshotRecords => this.visualTreeSnapshots;

	/// <summary>
	/// Gets the number of recorded annotations.
	/// </summary>
	public int AnnotationCount
		=> this.AnnotationTabs.Count;

	/// <summary>
	/// Gets a value indicating whether the session has any annotations.
	/// </summary>
	public bool HasAnnotations
		=> this.AnnotationTabs.Count > 0;

	/// <summary>
	/// Gets a value indicating whether the session has multiple annotations.
	/// </summary>
	public bool HasMultipleAnnotations
		=> this.AnnotationCount > 1;

	/// <summary>
	/// Gets a value indicating whether the session has no annotations.
	/// </summary>
	public bool HasNoAnnotations
		=> this.HasAnnotations is false;

	/// <summary>
	/// Gets the currently selected annotation identifier, if any.
	/// </summary>
	public string?
		SelectedAnnotationId => this.selectedAnnotationId;

	/// <summary>
	/// Gets the currently selected annotation, if any.
	/// </summary>
	public SessionAnnotationViewModel?
		SelectedAnnotation => this.selectedAnnotation;

	/// <summary>
	/// Gets the index of the currently selected annotation, or -1.
	/// </summary>
	public int
		SelectedAnnotationIndex => this.selectedAnnotationIndex;

	/// <summary>
	/// Gets a value indicating whether an annotation is currently selected.
	/// </summary>
	public bool
		HasSelectedAnnotation => this.SelectedAnnotation is not null;

	/// <summary>
	/// Gets a value indicating whether to show the annotation tab strip.
	/// </summary>
	public bool
		ShowAnnotationTabs => this.HasAnnotations && (this.HasMultipleAnnotations || this.HasSelectedAnnotation is false);

	/// <summary>
	/// Gets the number of annotations that are currently selected.
	/// </summary>
	public int
		SelectedAnnotationCount => this.selectedAnnotationIds.Count;

	/// <summary>
	/// Gets a value indicating whether more than one annotation is selected.
	/// </summary>
	public bool
		HasMultipleSelectedAnnotations => this.SelectedAnnotationCount > 1;

	/// <summary>
	/// Gets a value indicating whether the selected annotation may be edited.
	/// </summary>
	public bool
		CanEditSelectedAnnotation => this.IsReadOnlyReplay is false && this.SelectedAnnotationCount is 1 && this.SelectedAnnotation is not null;

	/// <summary>
	/// Gets a value indicating whether the selected annotations may be deleted.
	/// </summary>
	public bool
		CanDeleteSelectedAnnotation => this.IsReadOnlyReplay is false && this.SelectedAnnotationCount > 0;

	/// <summary>
	/// Gets a value indicating whether the selected annotation prompt may be copied.
	/// </summary>
	public bool
		CanCopySelectedAnnotationPrompt => this.SelectedAnnotationCount is 1 && this.SelectedAnnotation is not null;

	/// <summary>
	/// Gets a value indicating whether the selected timespan annotation may populate the workspace searcher.
	/// </summary>
	public bool
		CanExtractSelectedAnnotationSession => this.SelectedAnnotationCount is 1 && this.SelectedAnnotation?.IsTimespan is true;

	/// <summary>
	/// Gets the label for the selected annotation.
	/// </summary>
	public string
		SelectedAnnotationLabel => this.HasMultipleSelectedAnnotations ? $"{this.SelectedAnnotationCount} annotations selected" : this.SelectedAnnotation?.Label ?? "No annotation selected";

	/// <summary>
	/// Gets the time display for the selected annotation.
	/// </summary>
	public string
		SelectedAnnotationTimeDisplay => this.HasMultipleSelectedAnnotations ? BuildSelectedAnnotationTimeDisplay() : this.SelectedAnnotation?.TimeDisplay ?? string.Empty;

	/// <summary>
	/// Gets the duration display for the selected annotation.
	/// </summary>
	public string
		SelectedAnnotationDurationDisplay => this.HasMultipleSelectedAnnotations ? "Bulk selection" : this.SelectedAnnotation?.DurationDisplay ?? string.Empty;

	/// <summary>
	/// Gets the notes for the selected annotation.
	/// </summary>
	public string
		SelectedAnnotationNotes => this.HasMultipleSelectedAnnotations ? string.Empty : this.SelectedAnnotation?.Notes ?? string.Empty;

	/// <summary>
	/// Gets a value indicating whether the selected annotation has notes.
	/// </summary>
	public bool
		SelectedAnnotationHasNotes => this.HasMultipleSelectedAnnotations is false && this.SelectedAnnotation?.HasNotes is true;

	/// <summary>
	/// Gets a concise screenshot geometry summary for the selected annotation.
	/// </summary>
	public string
		SelectedAnnotationGeometrySummary => this.HasMultipleSelectedAnnotations ? BuildSelectedAnnotationGeometrySummary() : this.SelectedAnnotation?.GeometrySummary ?? "No screenshot geometry";

	/// <summary>
	/// Gets a value indicating whether the selected annotation has a reticle target.
	/// </summary>
	public bool
		SelectedAnnotationHasTarget => this.HasMultipleSelectedAnnotations is false && this.SelectedAnnotation?.Annotation.Target is not null;

	/// <summary>
	/// Gets a concise target summary for the selected annotation.
	/// </summary>
	public string
		SelectedAnnotationTargetSummary => this.HasMultipleSelectedAnnotations ? string.Empty : BuildAnnotationTargetDisplaySummary(this.SelectedAnnotation?.Annotation.Target);

	/// <summary>
	/// Gets the caption shown by the destructive selected annotation control.
	/// </summary>
	public string
		DeleteSelectedAnnotationButtonText => this.HasMultipleSelectedAnnotations is false ? "Delete" : $"Delete Selected ({this.SelectedAnnotationCount})";

	/// <summary>
	/// Gets advisory guidance for the session detail annotation surface.
	/// </summary>
	public string AnnotationInteractionHint
		=> this.IsReadOnlyReplay
			? this.HasSelectedAnnotation || this.HasMultipleSelectedAnnotations
				? "Cloud replays are read-only. Existing annotations can be inspected, copied, and extracted, but not edited."
				: "Cloud replays are read-only. Annotation edits are disabled for this replay."
		: this.HasMultipleSelectedAnnotations is false
			? this.HasSelectedAnnotation
				? "Click an annotation on the timeline or in the tabs to focus it. Shift-left-click the screenshot to create a new point or drag a region."
				: "Shift-click the timeline for a timeline note, or shift-left-click the screenshot to create a geometry annotation."
			: "Shift-click annotations to extend the selection. Right-click a selected annotation to delete the selection.";

	/// <summary>
	/// Gets the number of recorded visual tree snapshots.
	/// </summary>
	public int VisualTreeSnapshotCount
		=> this.VisualTreeSnapshotTabs.Count;

	/// <summary>
	/// Gets a value indicating whether the session has any visual tree snapshots.
	/// </summary>
	public bool HasVisualTreeSnapshots
		=> this.VisualTreeSnapshotCount > 0;

	/// <summary>
	/// Gets a value indicating whether the session has no visual tree snapshots.
	/// </summary>
	public bool HasNoVisualTreeSnapshots
		=> this.HasVisualTreeSnapshots is false;

	/// <summary>
	/// Gets a value indicating whether to show the visual tree snapshot marker strip.
	/// </summary>
	public bool ShowVisualTreeSnapshotTabs
		=> this.HasVisualTreeSnapshots && (this.VisualTreeSnapshotCount > 1 || this.HasSelectedVisualTreeSnapshot is false);

	/// <summary>
	/// Gets the currently selected visual tree snapshot identifier, if any.
	/// </summary>
	public string?
		SelectedVisualTreeSnapshotId => this.selectedVisualTreeSnapshotId;

	/// <summary>
	/// Gets the currently selected visual tree snapshot, if any.
	/// </summary>
	public SessionVisualTreeSnapshotViewModel?
		SelectedVisualTreeSnapshot => this.selectedVisualTreeSnapshot;

	/// <summary>
	/// Gets the index of the currently selected visual tree snapshot, or -1.
	/// </summary>
	public int
		SelectedVisualTreeSnapshotIndex => this.selectedVisualTreeSnapshotIndex;

	/// <summary>
	/// Gets a value indicating whether a visual tree snapshot is currently selected.
	/// </summary>
	public bool
		HasSelectedVisualTreeSnapshot => this.SelectedVisualTreeSnapshot is not null;

	/// <summary>
	/// Gets the visual tree element selected on the replayed screenshot canvas.
	/// </summary>
	public VisualTreeNodeViewModel? SelectedVisualTreeSnapshotNode => this.selectedVisualTreeSnapshotNode;

	/// <summary>
	/// Gets a value indicating whether an element is selected on the replayed visual tree.
	/// </summary>
	public bool HasSelectedVisualTreeSnapshotNode => this.SelectedVisualTreeSnapshotNode is not null;

	/// <summary>
	/// Gets the screenshot currently covered by the selected visual tree snapshot.
	/// </summary>
	public string? SelectedVisualTreeSnapshotImagePath
	{
		// Null or whitespace means the selected snapshot has no screenshot, which hides replay
		// element selection.
		get => this.selectedVisualTreeSnapshotImagePath;
		private set
		{
			if (string.Equals(this.selectedVisualTreeSnapshotImagePath, value, StringComparison.Ordinal))
				return;

			// Element selection visibility depends on this path being non-blank, so it is
			// re-announced together with the path.
			this.selectedVisualTreeSnapshotImagePath = value;
			OnPropertyChanged(nameof(HasSelectedVisualTreeSnapshotImage));
			OnPropertyChanged(nameof(IsReplayVisualTreeSnapshotElementSelectionVisible));
			OnPropertyChanged(nameof(SelectedVisualTreeSnapshotImagePath));
		}
	}

	/// <summary>
	/// Gets a value indicating whether the selected visual tree snapshot has a screenshot.
	/// </summary>
	public bool HasSelectedVisualTreeSnapshotImage
		=> string.IsNullOrWhiteSpace(this.SelectedVisualTreeSnapshotImagePath) is false;

	/// <summary>
	/// Gets a value indicating whether replay selection controls are available.
	/// </summary>
	public bool IsReplayVisualTreeSnapshotElementSelectionVisible
		=> this.IsLive is false
			&& this.HasSelectedVisualTreeSnapshot
			&& this.HasSelectedVisualTreeSnapshotImage
			&& this.SelectedVisualTreeSnapshotCanvasNodes.Count > 0;

	/// <summary>
	/// Gets the selected visual tree snapshot title.
	/// </summary>
	public string
		SelectedVisualTreeSnapshotTitle => this.SelectedVisualTreeSnapshot?.Title ?? "No visual tree snapshot selected";

	/// <summary>
	/// Gets the selected visual tree snapshot capture time.
	/// </summary>
	public string
		SelectedVisualTreeSnapshotTimeDisplay => this.SelectedVisualTreeSnapshot is null ? string.Empty : $"Captured at {this.SelectedVisualTreeSnapshot.CapturedAtUtc.ToLocalTime():HH:mm:ss}";

	/// <summary>
	/// Gets the selected visual tree snapshot detail summary.
	/// </summary>
	public string
		SelectedVisualTreeSnapshotDetailSummary => this.SelectedVisualTreeSnapshot?.DetailSummary ?? string.Empty;

	/// <summary>
	/// Gets the selected visual tree snapshot screenshot summary.
	/// </summary>
	public string
		SelectedVisualTreeSnapshotScreenshotSummary => this.SelectedVisualTreeSnapshot?.ScreenshotSummary ?? string.Empty;

	/// <summary>
	/// Gets the selected visual tree snapshot payload summary.
	/// </summary>
	public string
		SelectedVisualTreeSnapshotPayloadSummary => this.SelectedVisualTreeSnapshot?.PayloadSummary ?? string.Empty;

	/// <summary>
	/// Gets the selected visual tree snapshot durable identifier.
	/// </summary>
	public string
		SelectedVisualTreeSnapshotIdDisplay => this.SelectedVisualTreeSnapshot?.SnapshotIdDisplay ?? string.Empty;

	/// <summary>
	/// Gets the selected replay visual tree element title.
	/// </summary>
	public string
		SelectedVisualTreeSnapshotElementTitle => this.SelectedVisualTreeSnapshotNode?.DisplayName ?? "No element selected";

	/// <summary>
	/// Gets the selected replay visual tree element summary.
	/// </summary>
	public string
		SelectedVisualTreeSnapshotElementSummary => this.SelectedVisualTreeSnapshotNode?.DetailSummary ?? string.Empty;

	/// <summary>
	/// Gets the selected replay visual tree element path.
	/// </summary>
	public string
		SelectedVisualTreeSnapshotElementPath => this.SelectedVisualTreeSnapshotNode?.TargetPathSummary ?? string.Empty;

	/// <summary>
	/// Gets advisory guidance for the visual tree snapshot chart.
	/// </summary>
	public string
		VisualTreeSnapshotInteractionHint => this.HasSelectedVisualTreeSnapshot
			? this.IsLive
				? "Press and drag across the timeline to inspect captured screenshots and logs; release to return to live updates."
				: "Click a snapshot to jump the replay, then select elements on the replay image."
			: "Capture a visual tree from the live inspector to add timeline markers here.";

	/// <summary>
	/// Gets the path of the image currently shown in the session image track, if any.
	/// </summary>
	public string?
		CurrentSessionImagePath
	{
		// The path is the single source for image presence. Frame id, capture time and size update
		// independently and may briefly lag it.
		get => this.currentSessionImagePath;
		private set
		{
			if (string.Equals(this.currentSessionImagePath, value, StringComparison.Ordinal))
				return;

			// Path drives the HasSessionImage and HasNoSessionImage flags and the overlay text. A
			// whitespace-only path counts as no image.
			this.currentSessionImagePath = value;
			OnPropertyChanged(nameof(HasSessionImage));
			OnPropertyChanged(nameof(HasNoSessionImage));
			OnPropertyChanged(nameof(SessionImageBackgroundOverlayMessage));
			OnPropertyChanged(nameof(CurrentSessionImagePath));
		}
	}

	/// <summary>
	/// Gets the identifier of the frame currently shown in the session image track, if any.
	/// </summary>
	public string?
		CurrentSessionImageFrameId
	{
		get => this.currentSessionImageFrameId;
		private set
		{
			// Frame id changes notify only themselves. The image path setter handles image
			// presence separately.
			if (string.Equals(this.currentSessionImageFrameId, value, StringComparison.Ordinal))
				return;

			this.currentSessionImageFrameId = value;
			OnPropertyChanged(nameof(CurrentSessionImageFrameId));
		}
	}

	/// <summary>
	/// Gets the capture time for the frame currently shown in the session image track, if any.
	/// </summary>
	public DateTimeOffset?
		CurrentSessionImageCapturedAtUtc
	{
		// Null means no frame is shown.
		get => this.currentSessionImageCapturedAtUtc;
		private set
		{
			// Nullable.Equals treats two nulls as equal and compares the DateTimeOffset values
			// otherwise. An unchanged capture time therefore raises nothing.
			if (Nullable.Equals<DateTimeOffset>(this.currentSessionImageCapturedAtUtc, value))
				return;

			// Applies to live and replayed frames alike.
			this.currentSessionImageCapturedAtUtc = value;
			OnPropertyChanged(nameof(CurrentSessionImageCapturedAtUtc));
		}
	}

	/// <summary>
	/// Gets the actual timeline playback time served while scrubbing, if available.
	/// </summary>
	public DateTimeOffset?
		CurrentSessionImagePlaybackUtc
	{
		get => this.currentSessionImagePlaybackUtc;
		private set
		{
			// Stays null when no scrub is in progress. Equal playback times are skipped to avoid
			// repainting on every identical scrub tick.
			if (Nullable.Equals<DateTimeOffset>(this.currentSessionImagePlaybackUtc, value))
				return;

			// Set independently of the capture time, so the two can differ while scrubbing.
			this.currentSessionImagePlaybackUtc = value;
			OnPropertyChanged(nameof(CurrentSessionImagePlaybackUtc));
		}
	}

	/// <summary>
	/// Gets the width of the frame currently shown in the session image track, if any.
	/// </summary>
	public int
		CurrentSessionImageWidth
	{
		get => this.currentSessionImageWidth;
		private set
		{
			// Zero is the unset width. Setting the same value again raises nothing.
			if (this.currentSessionImageWidth == value)
				return;

			this.currentSessionImageWidth = value;
			OnPropertyChanged(nameof(CurrentSessionImageWidth));
		}
	}

	/// <summary>
	/// Gets the height of the frame currently shown in the session image track, if any.
	/// </summary>
	public int
		CurrentSessionImageHeight
	{
		get => this.currentSessionImageHeight;
		private set
		{
			// Zero is the unset height, with the same equality rule as the width.
			if (this.currentSessionImageHeight == value)
				return;

			this.currentSessionImageHeight = value;
			OnPropertyChanged(nameof(CurrentSessionImageHeight));
		}
	}

	/// <summary>
	/// Gets a value indicating whether the recorded session image track has any frames.
	/// </summary>
	public bool
		HasSessionImage => string.IsNullOrWhiteSpace(this.CurrentSessionImagePath) is false;

	/// <summary>
	/// Gets a value indicating whether the recorded session image track has no frames.
	/// </summary>
	public bool
		HasNoSessionImage => this.HasSessionImage is false;

	/// <summary>
	/// Gets the raw recorded session image frames in the order returned by the store.
	/// </summary>
	public IReadOnlyList<SessionImageFrame>
		SessionImageRecords => this.sessionImages;

	/// <summary>
	/// Gets the raw recorded touch input records for this session.
	/// </summary>
	public IReadOnlyList<SessionTouchInputRecord>
		TouchRecords => this.touchRecords;

	/// <summary>
	/// Gets the touch inputs associated with the frame currently shown in the session image track.
	/// </summary>
	public IReadOnlyList<SessionTouchInputRecord>
		CurrentSessionImageTouches
	{
		get => this.currentSessionImageTouches;
		private set
		{
			// Reference or Equals comparison on the list. A rebuilt list with the same touches
			// still notifies unless the list type overrides Equals.
			if (Equals(this.currentSessionImageTouches, value))
				return;

			this.currentSessionImageTouches = value;
			OnPropertyChanged(nameof(CurrentSessionImageTouches));
		}
	}

	/// <summary>
	/// Gets the number of recorded touch inputs attached to this session.
	/// </summary>
	public int
		TouchInputCount => this.touchRecords.Count;

	/// <summary>
	/// Gets a value indicating whether this session has recorded touch input.
	/// </summary>
	public bool
		HasTouchInput => this.TouchInputCount > 0;

	/// <summary>
	/// Gets a value indicating whether the selected timeline point falls while the app is backgrounded.
	/// </summary>
	public bool
		ShowSessionImageBackgroundOverlay => this.SessionImageAppState == AppLifecycleState.Background;

	/// <summary>
	/// Gets the recorded session image collection summary.
	/// </summary>
	public string?
		SessionImageSummary
	{
		get => this.sessionImageSummary;
		private set
		{
			// Summary text notifies alone, since no other property is derived from it.
			if (string.Equals(this.sessionImageSummary, value, StringComparison.Ordinal))
				return;

			this.sessionImageSummary = value;
			// Null is allowed and means no summary is available.
			OnPropertyChanged(nameof(SessionImageSummary));
		}
	}

	/// <summary>
	/// Gets the session image frame count.
	/// </summary>
	public int
		SessionImageCount => this.sessionImages.Count;

	/// <summary>
	/// Gets the overlay message shown when no screenshot is available for the current timeline point.
	/// </summary>
	public string
		SessionImageBackgroundOverlayMessage
	{
		get
		{
			// With no frame at all, the message says no screenshot exists. With a frame, it says
			// the latest frame up to this moment is shown.
			if (this.HasSessionImage is false)
			{
				// Treat as live only while no explicit timeline probe is set. Once a probe
				// timestamp exists, a live session uses the historical wording.
				return this.IsLive && this.timelineProbeUtc is null
					? "Live screenshot updates pause while the app is backgrounded. A new frame will appear when the app returns to the foreground."
					: "The app was in the background at this point in the timeline. No screenshot was available for this moment.";
			}

			return this.IsLive && this.timelineProbeUtc is null
				? "The app is backgrounded. The latest captured frame is shown; captures may pause or appear blank until the app returns to the foreground."
				: "The app was in the background at this point in the timeline. The latest captured frame up to this moment is shown; captures may pause or appear blank until the app returns to the foreground.";
		}
	}

	/// <summary>
	/// Gets a value indicating whether the session is historical.
	/// </summary>
	public bool
		IsHistorical
	{
		get => this.isHistorical;
		private set
		{
			// Historical status changes the source display and replay badge text, so those are
			// raised before IsHistorical itself.
			if (this.isHistorical == value)
				return;

			// Raised last, after its derived displays, matching the order used by the other
			// setters.
			this.isHistorical = value;
			OnPropertyChanged(nameof(SessionSourceDisplay));
			OnPropertyChanged(nameof(ReplaySourceBadgeText));
			OnPropertyChanged(nameof(ReplaySourceBadgeDetail));
			OnPropertyChanged(nameof(IsHistorical));
		}
	}

	/// <summary>
	/// Gets read-only replay source metadata when this view describes a team-shared replay.
	/// </summary>
	public SessionReplaySource?
		ReplaySource
	{
		get => this.replaySource;
		private set
		{
			// Uses object.Equals, so whether two distinct replay sources count as equal depends on
			// SessionReplaySource's own equality.
			if (Equals(this.replaySource, value))
				return;

			this.replaySource = value;
			// Replay source drives read-only mode through IsCloudReplay, so every edit,
			// attachment, metadata and cloud AI gate must be re-announced here. A new property
			// that reads IsReadOnlyReplay or IsCloudReplay needs a matching line in this list, or
			// its binding goes stale.
			OnPropertyChanged(nameof(SessionSourceDisplay));
			OnPropertyChanged(nameof(ReplaySourceBadgeText));
			OnPropertyChanged(nameof(ReplaySourceBadgeDetail));
			OnPropertyChanged(nameof(IsCloudReplay));
			OnPropertyChanged(nameof(CloudSyncedSessionId));
			OnPropertyChanged(nameof(IsCloudSyncedForAnalysis));
			OnPropertyChanged(nameof(CanPickAttachment));
			OnPropertyChanged(nameof(CanAddAttachment));
			OnPropertyChanged(nameof(AttachmentAccessMessage));
			OnPropertyChanged(nameof(CanOpenInBrowser));
			OnPropertyChanged(nameof(CanRefreshCloudAi));
			OnPropertyChanged(nameof(CanSubmitCloudAiExtraction));
			OnPropertyChanged(nameof(CloudAiActionStatusText));
			OnPropertyChanged(nameof(CloudAiGuardMessage));
			OnPropertyChanged(nameof(IsReadOnlyReplay));
			OnPropertyChanged(nameof(CanEditSelectedAnnotation));
			OnPropertyChanged(nameof(CanDeleteSelectedAnnotation));
			OnPropertyChanged(nameof(AnnotationInteractionHint));
			OnPropertyChanged(nameof(CanEditMetadata));
			OnPropertyChanged(nameof(CanSaveMetadata));
			OnPropertyChanged(nameof(MetadataEditStatusText));
			OnPropertyChanged(nameof(HasReplaySourceBadge));
			OnPropertyChanged(nameof(ReplaySource));
		}
	}

	/// <summary>
	/// Gets a value indicating whether this view represents a cloudbound replay.
	/// </summary>
	public bool
		IsCloudReplay => string.Equals(this.ReplaySource?.Kind, "cloud", StringComparison.OrdinalIgnoreCase);

	/// <summary>
	/// Gets a value indicating whether editing workflows must remain read-only for this replay.
	/// </summary>
	public bool
		IsReadOnlyReplay => this.IsCloudReplay;

	/// <summary>
	/// Gets a value indicating whether the session is pinned.
	/// </summary>
	public bool
		IsPinned
	{
		get => this.isPinned;
		private set
		{
			// Pin state drives the menu caption and the status text, so those are raised first.
			if (this.isPinned == value)
				return;

			// Raised last, after its derived captions.
			this.isPinned = value;
			OnPropertyChanged(nameof(PinMenuText));
			OnPropertyChanged(nameof(PinnedStatusDisplay));
			OnPropertyChanged(nameof(IsPinned));
		}
	}

	/// <summary>
	/// Gets the text shown for the pin menu item.
	/// </summary>
	public string
		PinMenuText => IsPinned ? "Unpin Session" : "Pin Session";

	/// <summary>
	/// Gets the pinned status text.
	/// </summary>
	public string
		PinnedStatusDisplay => IsPinned ? "Pinned" : "Not pinned";

	/// <summary>
	/// Gets a value indicating whether the session is live.
	/// </summary>
	public bool
		IsLive
	{
		get => this.isLive;
		private set
		{
			if (this.isLive == value)
				return;

			// Live status feeds the badge, overlay, replay selection, attachment, telemetry toggle
			// and cloud AI properties. All of them are raised here because none of them notifies
			// on its own.
			this.isLive = value;
			OnPropertyChanged(nameof(LogScrollMode));
			OnPropertyChanged(nameof(SessionImageStateGlyph));
			OnPropertyChanged(nameof(SessionImageStateLabel));
			OnPropertyChanged(nameof(SessionImageStateBackgroundColor));
			OnPropertyChanged(nameof(SessionImageStateForegroundColor));
			OnPropertyChanged(nameof(ShowSessionImageBackgroundOverlay));
			OnPropertyChanged(nameof(SessionImageBackgroundOverlayMessage));
			OnPropertyChanged(nameof(IsReplayVisualTreeSnapshotElementSelectionVisible));
			OnPropertyChanged(nameof(VisualTreeSnapshotInteractionHint));
			OnPropertyChanged(nameof(CanShareToTeam));
			OnPropertyChanged(nameof(CanPickAttachment));
			OnPropertyChanged(nameof(CanAddAttachment));
			OnPropertyChanged(nameof(AttachmentAccessMessage));
			OnPropertyChanged(nameof(CanToggleFpsTelemetryAnalysis));
			OnPropertyChanged(nameof(CanToggleMemoryTelemetryAnalysis));
			OnPropertyChanged(nameof(FpsTelemetryAnalysisActionDescription));
			OnPropertyChanged(nameof(MemoryTelemetryAnalysisActionDescription));
			OnPropertyChanged(nameof(ArtifactSnapshotInteractionHint));
			OnPropertyChanged(nameof(CanSubmitCloudAiExtraction));
			OnPropertyChanged(nameof(CloudAiActionStatusText));
			OnPropertyChanged(nameof(CanSelectCloudAiSlice));
			OnPropertyChanged(nameof(CloudAiSliceSelectorStatus));
			OnPropertyChanged(nameof(CloudAiGuardMessage));
			OnPropertyChanged(nameof(IsLive));
		}
	}

	/// <summary>
	/// Gets a value indicating whether host events are actively reaching Studio.
	/// </summary>
	public bool
		IsConnected
	{
		get => this.isConnected;
		private set
		{
			// CanForceDisconnect simply mirrors the connection flag, so it is raised together with
			// IsConnected.
			if (this.isConnected == value)
				return;

			// Raised last, after CanForceDisconnect.
			this.isConnected = value;
			OnPropertyChanged(nameof(CanForceDisconnect));
			OnPropertyChanged(nameof(IsConnected));
		}
	}

	/// <summary>
	/// Gets a value indicating whether forcing connection state is currently valid.
	/// </summary>
	public bool CanForceDisconnect => this.IsConnected;

	/// <summary>
	/// Gets or sets a value indicating whether the session row is selected.
	/// </summary>
	public bool
		IsSelected
	{
		get => this.isSelected;
		// This is the only public setter among these state properties. The list view writes row
		// selection directly.
		set
		{
			if (this.isSelected == value)
				return;

			// Notifies only IsSelected, since no derived property reads row selection.
			this.isSelected = value;
			OnPropertyChanged(nameof(IsSelected));
		}
	}

	/// <summary>
	/// Gets the source display string.
	/// </summary>
	public string
		SessionSourceDisplay => BuildSessionSourceDisplay(this.IsHistorical, this.ReplaySource);

	/// <summary>
	/// Gets the structured device profile snapshot captured for this session, if any.
	/// </summary>
	public DeviceAppProfile?
		DeviceProfile
	{
		get => this.deviceProfile;
		private set
		{
			// Both the structured profile and the raw JSON feed HasDeviceProfile, so each setter
			// raises it. HasDeviceProfile is true if either one is present.
			if (Equals(this.deviceProfile, value))
				return;

			// HasDeviceProfile is raised before DeviceProfile, so dependent visibility updates
			// first.
			this.deviceProfile = value;
			OnPropertyChanged(nameof(HasDeviceProfile));
			OnPropertyChanged(nameof(DeviceProfile));
		}
	}

	/// <summary>
	/// Gets the raw device profile JSON captured for this session, if any.
	/// </summary>
	public string?
		DeviceProfileJson
	{
		get => this.deviceProfileJson;
		private set
		{
			// Ordinal comparison, so a change in JSON whitespace or key order counts as a change.
			if (string.Equals(this.deviceProfileJson, value, StringComparison.Ordinal))
				return;

			// Stored as given, with no parsing here. DeviceProfile is set separately, so the two
			// may disagree.
			this.deviceProfileJson = value;
			OnPropertyChanged(nameof(HasDeviceProfile));
			OnPropertyChanged(nameof(DeviceProfileJson));
		}
	}

	/// <summary>
	/// Gets the custom properties captured for this session, if any.
	/// </summary>
	public JsonObject?
		CustomProperties
	{
		get => this.customProperties;
		private set
		{
			// JsonObject does not override Equals, so this is a reference check. Mutating the same
			// object in place never raises a notification.
			if (Equals(this.customProperties, value))
				return;

			// After a change, bindings see the new object. Earlier references still point to the
			// old one.
			this.customProperties = value;
			OnPropertyChanged(nameof(CustomProperties));
		}
	}

	/// <summary>
	/// Gets the recorded app icon image path for the session target device/app, if available.
	/// </summary>
	public string?
		RecordedAppIconImagePath
	{
		get => this.recordedAppIconImagePath;
		private set
		{
			// Ordinal comparison, so paths that differ only in letter case count as different
			// icons.
			if (string.Equals(this.recordedAppIconImagePath, value, StringComparison.Ordinal))
				return;

			// Only the path is stored. Whether the file exists is not checked here.
			this.recordedAppIconImagePath = value;
			OnPropertyChanged(nameof(RecordedAppIconImagePath));
		}
	}

	/// <summary>
	/// Gets a value indicating whether a device profile snapshot is available.
	/// </summary>
	public bool
		HasDeviceProfile => this.DeviceProfile is not null || string.IsNullOrWhiteSpace(this.DeviceProfileJson) is false;
}
