/*
 * Holds a session view model's attachment and hosted AI analysis state, and raises the property
 * notifications that keep dependent bindings in step. Callers wrap async work in the Begin/End
 * pairs, which set busy flags and clear the message. They then pass results back through
 * ApplySessionAttachments, AddSessionAttachment, RemoveSessionAttachment or ApplyCloudAiReadState.
 * Cloud work depends on a cloud session id set by MarkCloudSynced; until it parses to a non-empty
 * Guid, the attachment access text and the request builder report that the session must be shared.
 * The analysis slice is kept as two invariant-formatted second strings that the slice setters
 * clamp to the session duration.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text.Json;
using Melreto.Host;
using Melreto.Studio.Models;
using Melreto.Studio.Mvvm;
using Melreto.Studio.Services;
using Melreto.Studio.Utilities;

namespace Melreto.Studio.ViewModels;

internal sealed partial class SessionViewModel : BaseViewModel
{
    /// <summary>
    /// Live state is checked first, so a live session gets the stop-and-share text even when it is
    /// already synced. Otherwise the text depends only on whether a non-empty cloud session id
    /// parses.
    /// </summary>
    public string AttachmentAccessMessage => IsLive
        ? "Stop and share this session to a team before adding attachments."
        : !IsCloudSyncedForAnalysis
            ? "Share this session to a team before adding attachments."
            : "Add files that give reviewers extra context for this session.";

    /// <summary>
    /// The setter is private. Outside code changes the selection through SelectAttachment, which
    /// ignores null, or through the apply, add and remove methods.
    /// </summary>
    public SessionAttachmentViewModel? SelectedAttachment
    {
        get => selectedAttachment;
        private set
        {
            // Returns early on an equal value, so assigning the same item again raises no
            // notifications.
            if (Equals(selectedAttachment, value))
            {
                return;
            }

            if (SetProperty(ref selectedAttachment, value))
            {
                NotifySelectedAttachmentChanged();
            }

            // These dependants are raised whenever the value differs, even if SetProperty reported
            // no change.
            OnPropertyChanged(nameof(HasSelectedAttachment));
            OnPropertyChanged(nameof(CanOpenSelectedAttachment));
        }
    }

    public bool HasSelectedAttachment => SelectedAttachment is not null;

    /// <summary>
    /// Opening needs a selection and is blocked while IsAttachmentBusy is true.
    /// </summary>
    public bool CanOpenSelectedAttachment => HasSelectedAttachment && !IsAttachmentBusy;

    /// <summary>
    /// Each Begin method clears AttachmentMessage so a stale result is not shown during the new
    /// operation. The matching End method leaves the message alone, so a result set in between
    /// survives.
    /// </summary>
    public void BeginAttachmentLoading()
    {
        IsAttachmentLoading = true;
        AttachmentMessage = string.Empty;
    }

    public void EndAttachmentLoading()
    {
        IsAttachmentLoading = false;
    }

    public void BeginAttachmentUploading()
    {
        IsAttachmentUploading = true;
        AttachmentMessage = string.Empty;
    }

    public void EndAttachmentUploading()
    {
        IsAttachmentUploading = false;
    }

    public void BeginAttachmentOpening()
    {
        IsAttachmentOpening = true;
        AttachmentMessage = string.Empty;
    }

    public void EndAttachmentOpening()
    {
        IsAttachmentOpening = false;
    }

    public void SetAttachmentMessage(string? message)
    {
        AttachmentMessage = message;
    }

    /// <summary>
    /// Replaces the whole list. Limits are applied first so the size displays use the new caps.
    /// Items are then sorted newest first by CreatedAt. The previous selection is kept by Id if it
    /// still exists; otherwise the first, newest item is selected, or null on an empty list.
    /// </summary>
    public void ApplySessionAttachments(
        IReadOnlyList<SharedSessionAttachment> attachments,
        SharedSessionAttachmentLimits limits,
        string message = "")
    {
        ApplyAttachmentLimits(limits);
        var viewModels = attachments
            .OrderByDescending(attachment => attachment.CreatedAt)
            .Select(attachment => new SessionAttachmentViewModel(attachment))
            .ToArray();
        ObservableCollectionSync.Replace(Attachments, viewModels);
        // SelectedAttachment?.Id is read before the setter runs, so it still refers to the old
        // selection. Matching by Id rather than by reference is needed because every item here is
        // a freshly built view model.
        SelectedAttachment = Attachments.FirstOrDefault(attachment => attachment.Id == SelectedAttachment?.Id)
            ?? Attachments.FirstOrDefault();
        // The message is always overwritten, so the default empty string clears any earlier
        // attachment message.
        AttachmentMessage = message;
        NotifyAttachmentCollectionChanged();
    }

    /// <summary>
    /// Overload for callers without server limits. It applies
    /// SharedSessionAttachmentLimits.Default, which replaces any limits applied earlier.
    /// </summary>
    public void ApplySessionAttachments(IReadOnlyList<SharedSessionAttachment> attachments, string message = "")
    {
        ApplySessionAttachments(attachments, SharedSessionAttachmentLimits.Default, message);
    }

    /// <summary>
    /// Limits pass through Normalize before they are stored. The size displays and summary read the
    /// stored fields, so they are raised here explicitly.
    /// </summary>
    public void ApplyAttachmentLimits(SharedSessionAttachmentLimits limits)
    {
        var normalizedLimits = limits.Normalize();
        attachmentMaxFileBytes = normalizedLimits.MaxFileBytes;
        attachmentMaxTotalBytes = normalizedLimits.MaxTotalBytes;
        OnPropertyChanged(nameof(AttachmentMaxFileSizeDisplay));
        OnPropertyChanged(nameof(AttachmentTotalSizeDisplay));
        OnPropertyChanged(nameof(AttachmentLimitSummary));
        NotifyAttachmentStateChanged();
    }

    /// <summary>
    /// Upserts by Id. An existing entry is replaced in place and keeps its position; a new one goes
    /// to index 0 to match the newest-first order of ApplySessionAttachments. The added item
    /// becomes the selection and the draft form is reset.
    /// </summary>
    public void AddSessionAttachment(SharedSessionAttachment attachment)
    {
        var viewModel = new SessionAttachmentViewModel(attachment);
        var existing = Attachments.FirstOrDefault(candidate => candidate.Id == attachment.Id);
        if (existing is not null)
        {
            var index = Attachments.IndexOf(existing);
            Attachments[index] = viewModel;
        }
        else
        {
            Attachments.Insert(0, viewModel);
        }

        SelectedAttachment = viewModel;
        ClearAttachmentDraft();
        NotifyAttachmentCollectionChanged();
    }

    /// <summary>
    /// Unknown ids are ignored with no notifications. After a removal the selection moves to the
    /// first remaining item, even if the removed item was not the selected one, and becomes null
    /// when the list empties.
    /// </summary>
    public void RemoveSessionAttachment(Guid attachmentId)
    {
        var existing = Attachments.FirstOrDefault(candidate => candidate.Id == attachmentId);
        if (existing is null)
        {
            return;
        }

        Attachments.Remove(existing);
        SelectedAttachment = Attachments.FirstOrDefault();
        NotifyAttachmentCollectionChanged();
    }

    /// <summary>
    /// Null is ignored, so a list control clearing its own selection cannot clear
    /// SelectedAttachment; only a concrete item replaces it.
    /// </summary>
    public void SelectAttachment(SessionAttachmentViewModel? attachment)
    {
        if (attachment is null)
        {
            return;
        }

        SelectedAttachment = attachment;
    }

    /// <summary>
    /// Null or whitespace paths become an empty path. Name and size are reset first and refilled
    /// only if the file exists at that moment, so a missing file leaves the path set with an empty
    /// name and a size of zero. The draft name is taken from the file name only when none was
    /// typed; for example, trace.zip gives trace.
    /// </summary>
    public void SetAttachmentDraftFile(string? filePath)
    {
        var normalizedPath = string.IsNullOrWhiteSpace(filePath) ? string.Empty : filePath.Trim();
        attachmentDraftFilePath = normalizedPath;
        attachmentDraftFileName = string.Empty;
        attachmentDraftFileSize = 0L;

        if (!string.IsNullOrWhiteSpace(normalizedPath) && File.Exists(normalizedPath))
        {
            var fileInfo = new FileInfo(normalizedPath);
            attachmentDraftFileName = fileInfo.Name;
            // Math.Max keeps the stored draft size at zero or above.
            attachmentDraftFileSize = Math.Max(0L, fileInfo.Length);
            if (string.IsNullOrWhiteSpace(AttachmentDraftName))
            {
                AttachmentDraftName = Path.GetFileNameWithoutExtension(fileInfo.Name);
            }
        }

        OnPropertyChanged(nameof(AttachmentDraftFilePath));
        OnPropertyChanged(nameof(AttachmentDraftFileName));
        OnPropertyChanged(nameof(AttachmentDraftFileDisplay));
        OnPropertyChanged(nameof(HasAttachmentDraftFile));
        NotifyAttachmentStateChanged();
    }

    /// <summary>
    /// Name and notes are cleared before the file, so SetAttachmentDraftFile(null) sees an empty
    /// draft name. With a null path it does no file lookup.
    /// </summary>
    public void ClearAttachmentDraft()
    {
        AttachmentDraftName = string.Empty;
        AttachmentDraftNotes = string.Empty;
        SetAttachmentDraftFile(null);
    }

    /// <summary>
    /// Raised after any change to the Attachments collection. It also covers the total size and
    /// limit summary because they depend on the items, then chains to the state notifications.
    /// </summary>
    private void NotifyAttachmentCollectionChanged()
    {
        OnPropertyChanged(nameof(AttachmentCount));
        OnPropertyChanged(nameof(HasAttachments));
        OnPropertyChanged(nameof(HasNoAttachments));
        OnPropertyChanged(nameof(AttachmentTotalSizeDisplay));
        OnPropertyChanged(nameof(AttachmentLimitSummary));
        NotifyAttachmentStateChanged();
    }

    /// <summary>
    /// Grouped notifications for the computed properties that depend on busy flags, the draft, the
    /// selection or the sync state.
    /// </summary>
    private void NotifyAttachmentStateChanged()
    {
        OnPropertyChanged(nameof(IsAttachmentBusy));
        OnPropertyChanged(nameof(CanPickAttachment));
        OnPropertyChanged(nameof(CanAddAttachment));
        OnPropertyChanged(nameof(CanOpenSelectedAttachment));
        OnPropertyChanged(nameof(AttachmentAccessMessage));
    }

    private void NotifySelectedAttachmentChanged()
    {
        OnPropertyChanged(nameof(HasSelectedAttachment));
        OnPropertyChanged(nameof(CanOpenSelectedAttachment));
    }

    /// <summary>
    /// A fixed list of three kinds, built once with display names from SessionAiExtractionKind.
    /// Each option's IsAvailable is updated later by RefreshCloudAiProviderAvailability.
    /// </summary>
    public ObservableCollection<SessionAiOptionViewModel> CloudAiKindOptions { get; } = new(new[] { "analysis", "mermaid", "performance" }.Select(kind => new SessionAiOptionViewModel(kind, SessionAiExtractionKind.ToDisplayName(kind))));

    /// <summary>
    /// Rebuilt from the stored extraction list by RefreshCloudAiExtractionRunViewModels rather than
    /// edited item by item.
    /// </summary>
    public ObservableCollection<SessionAiExtractionRunViewModel> CloudAiExtractionRuns { get; } = new();

    /// <summary>
    /// Empty when no cloud id resolves, so the Guid parse below fails and the session counts as not
    /// synced.
    /// </summary>
    public string CloudSyncedSessionId => ResolveCloudSessionId() ?? string.Empty;

    /// <summary>
    /// An all-zero Guid is rejected too, so only a parsed, non-empty id enables cloud actions.
    /// </summary>
    public bool IsCloudSyncedForAnalysis => Guid.TryParse(CloudSyncedSessionId, out var sessionId) && sessionId != Guid.Empty;

    public bool CanOpenInBrowser => IsCloudSyncedForAnalysis;

    public bool CanShareToTeam => !IsLive;

    public bool HasCloudAiCapabilities => cloudAiCapabilities is not null;

    /// <summary>
    /// The loading and submitting setters raise the same dependants, because IsCloudAiIdle, refresh
    /// and submit availability, and the status text all combine both flags.
    /// </summary>
    public bool IsCloudAiLoading
    {
        get => isCloudAiLoading;
        private set
        {
            if (isCloudAiLoading == value)
            {
                return;
            }

            if (SetProperty(ref isCloudAiLoading, value))
            {
                NotifyCloudAiActionStateChanged();
            }

            OnPropertyChanged(nameof(IsCloudAiIdle));
            OnPropertyChanged(nameof(CanRefreshCloudAi));
            OnPropertyChanged(nameof(CanSubmitCloudAiExtraction));
            OnPropertyChanged(nameof(CloudAiActionStatusText));
        }
    }

    public bool IsCloudAiSubmitting
    {
        get => isCloudAiSubmitting;
        private set
        {
            if (isCloudAiSubmitting == value)
            {
                return;
            }

            if (SetProperty(ref isCloudAiSubmitting, value))
            {
                NotifyCloudAiActionStateChanged();
            }

            OnPropertyChanged(nameof(IsCloudAiIdle));
            OnPropertyChanged(nameof(CanRefreshCloudAi));
            OnPropertyChanged(nameof(CanSubmitCloudAiExtraction));
            OnPropertyChanged(nameof(CloudAiActionStatusText));
        }
    }

    public bool IsCloudAiIdle => !IsCloudAiLoading && !IsCloudAiSubmitting;

    /// <summary>
    /// Null is stored as empty, so HasCloudAiMessage and bindings never see null.
    /// </summary>
    public string CloudAiMessage
    {
        get => cloudAiMessage;
        private set
        {
            if (string.Equals(cloudAiMessage, value, StringComparison.Ordinal))
            {
                return;
            }

            if (!SetProperty(ref cloudAiMessage, value ?? string.Empty))
            {
                return;
            }

            OnPropertyChanged(nameof(HasCloudAiMessage));
        }
    }

    public bool HasCloudAiMessage => !string.IsNullOrWhiteSpace(CloudAiMessage);

    /// <summary>
    /// There is no backing field; the option is looked up from selectedCloudAiKind on each read,
    /// giving null if the stored kind is not one of the three options. Setting null leaves the kind
    /// unchanged but still raises a change notification.
    /// </summary>
    public SessionAiOptionViewModel? SelectedCloudAiKindOption
    {
        get => CloudAiKindOptions.FirstOrDefault(option => string.Equals(option.Value, selectedCloudAiKind, StringComparison.Ordinal));
        set
        {
            if (Equals(SelectedCloudAiKindOption, value))
            {
                return;
            }

            if (value is not null)
            {
                SelectedCloudAiKind = value.Value;
            }

            OnPropertyChanged(nameof(SelectedCloudAiKindOption));
        }
    }

    /// <summary>
    /// Input is normalized by SessionAiExtractionKind.Normalize before it is stored. The early
    /// check compares the raw input, but SetProperty compares the normalized value, so if
    /// normalizing yields the current kind only the dependent texts are refreshed.
    /// </summary>
    public string SelectedCloudAiKind
    {
        get => selectedCloudAiKind;
        set
        {
            if (string.Equals(selectedCloudAiKind, value, StringComparison.Ordinal))
            {
                return;
            }

            var previousKind = selectedCloudAiKind;
            var normalizedKind = SessionAiExtractionKind.Normalize(value);
            if (!SetProperty(ref selectedCloudAiKind, normalizedKind))
            {
                OnPropertyChanged(nameof(CanSubmitCloudAiExtraction));
                OnPropertyChanged(nameof(CloudAiActionStatusText));
                OnPropertyChanged(nameof(CloudAiExtractionHistorySummary));
                return;
            }

            // The prompt is replaced with the new kind's default only when it is empty or still
            // equals the old kind's default, so instructions the user edited survive a kind
            // switch.
            if (string.IsNullOrWhiteSpace(CloudAiPromptInstructions)
                || string.Equals(CloudAiPromptInstructions, DefaultPromptForCloudKind(previousKind), StringComparison.Ordinal))
            {
                CloudAiPromptInstructions = DefaultPromptForCloudKind(normalizedKind);
            }

            OnPropertyChanged(nameof(SelectedCloudAiKindOption));
            // The run list is filtered by kind, so it must be rebuilt whenever the kind changes.
            RefreshCloudAiExtractionRunViewModels();
            NotifyCloudAiActionStateChanged();
            OnPropertyChanged(nameof(CanSubmitCloudAiExtraction));
            OnPropertyChanged(nameof(CloudAiActionStatusText));
            OnPropertyChanged(nameof(CloudAiExtractionHistorySummary));
        }
    }

    public string CloudAiPromptInstructions
    {
        get => cloudAiPromptInstructions;
        set
        {
            if (string.Equals(cloudAiPromptInstructions, value, StringComparison.Ordinal))
            {
                return;
            }

            if (!SetProperty(ref cloudAiPromptInstructions, value ?? string.Empty))
            {
                return;
            }

            OnPropertyChanged(nameof(CloudAiPromptCharacterCountText));
            NotifyCloudAiActionStateChanged();
        }
    }

    /// <summary>
    /// N0 adds group separators in the current culture; for example, 1234 of 4000 shows as 1,234 /
    /// 4,000 characters in an English culture.
    /// </summary>
    public string CloudAiPromptCharacterCountText => $"{CloudAiPromptInstructions.Length:N0} / {CloudAiPromptLimit:N0} characters";

    /// <summary>
    /// Kept as trimmed text rather than a number so the user can type freely. Parsing and clamping
    /// happen in ResolveCloudAiSliceInputSeconds when a boundary is set.
    /// </summary>
    public string CloudAiSliceStartSeconds
    {
        get => cloudAiSliceStartSeconds;
        set
        {
            var normalized = value?.Trim() ?? string.Empty;
            if (string.Equals(cloudAiSliceStartSeconds, normalized, StringComparison.Ordinal))
            {
                return;
            }

            if (!SetProperty(ref cloudAiSliceStartSeconds, normalized))
            {
                return;
            }

            NotifyCloudAiActionStateChanged();
        }
    }

    public string CloudAiSliceEndSeconds
    {
        get => cloudAiSliceEndSeconds;
        set
        {
            var normalized = value?.Trim() ?? string.Empty;
            if (string.Equals(cloudAiSliceEndSeconds, normalized, StringComparison.Ordinal))
            {
                return;
            }

            if (!SetProperty(ref cloudAiSliceEndSeconds, normalized))
            {
                return;
            }

            NotifyCloudAiActionStateChanged();
        }
    }

    /// <summary>
    /// These flags decide which source part names GetAutomaticCloudAiSourceParts includes, each one
    /// mirroring a content property of the session.
    /// </summary>
    private bool HasCloudAiLogs => HasLogs;

    private bool HasCloudAiScreenshots => SessionImageCount > 0;

    private bool HasCloudAiVisualTree => HasVisualTreeSnapshots;

    private bool HasCloudAiMetrics => MetricChart.Metrics.Count > 0;

    private bool HasCloudAiAnnotations => HasAnnotations;

    private bool HasCloudAiArtifacts => HasArtifactSnapshots;

    /// <summary>
    /// Toggling archived visibility rebuilds the run list, because archived runs are filtered out
    /// in RefreshCloudAiExtractionRunViewModels.
    /// </summary>
    public bool CloudAiShowArchivedRuns
    {
        get => cloudAiShowArchivedRuns;
        set
        {
            if (cloudAiShowArchivedRuns == value)
            {
                return;
            }

            if (!SetProperty(ref cloudAiShowArchivedRuns, value))
            {
                OnPropertyChanged(nameof(CloudAiExtractionHistorySummary));
                return;
            }

            RefreshCloudAiExtractionRunViewModels();
            OnPropertyChanged(nameof(CloudAiExtractionHistorySummary));
        }
    }

    /// <summary>
    /// Refreshing requires a synced session and no load or submit in progress.
    /// </summary>
    public bool CanRefreshCloudAi => IsCloudSyncedForAnalysis
        && IsCloudAiIdle;

    /// <summary>
    /// Capability checks apply only when the session is synced and capabilities are loaded.
    /// Otherwise the result rests on the session being stopped, idle and having analysis source
    /// parts.
    /// </summary>
    public bool CanSubmitCloudAiExtraction
    {
        get
        {
            if (IsLive || !IsCloudAiIdle)
            {
                return false;
            }

            // Submission always targets the analysis kind with the openai provider in thorough
            // mode, so these checks mirror TryBuildCloudAiExtractionRequest. Unsynced sessions and
            // unloaded capabilities pass through here and are reported only when the request is
            // built.
            if (IsCloudSyncedForAnalysis
                && cloudAiCapabilities is not null
                && (!cloudAiCapabilities.IsKindEnabled("analysis")
                    || !cloudAiCapabilities.IsProviderConfigured("openai")
                    || !cloudAiCapabilities.ThoroughAnalysisEnabled
                    || !IsWithinCloudAiMaxSessionDuration()))
            {
                return false;
            }

            return GetAutomaticCloudAiSourceParts("analysis").Count > 0;
        }
    }

    public bool CanSelectCloudAiSlice => !IsLive && Duration > TimeSpan.Zero;

    public string CloudAiSliceSelectorStatus => BuildCloudAiSliceSelectorStatus();

    public string CloudAiGuardMessage => BuildCloudAiGuardMessage();

    public string CloudAiActionStatusText => BuildCloudAiActionStatusText();

    public string CloudAiExtractionHistorySummary => BuildCloudAiExtractionHistorySummary();

    public bool HasCloudAiExtractionRuns => CloudAiExtractionRuns.Count > 0;

    public bool HasNoCloudAiExtractionRuns => !HasCloudAiExtractionRuns;

    /// <summary>
    /// Summaries for another local session are ignored by an ordinal SessionId comparison, so a
    /// share result meant for a different session cannot relink this one. The cloud id is stored in
    /// the hyphenated D format, which Guid.TryParse accepts.
    /// </summary>
    public void MarkCloudSynced(SharedSessionSummary summary)
    {
        ArgumentNullException.ThrowIfNull(summary);

        if (!string.Equals(summary.SessionId, SessionId, StringComparison.Ordinal))
        {
            return;
        }

        cloudSyncedSessionId = summary.Id.ToString("D");
        NotifyCloudAnalysisSessionChanged();
    }

    public void ClearCloudAiMessage()
    {
        CloudAiMessage = string.Empty;
    }

    /// <summary>
    /// Begin methods clear CloudAiMessage so an old error is not shown during the new request. End
    /// methods keep whatever message was set in the meantime.
    /// </summary>
    public void BeginCloudAiLoading()
    {
        IsCloudAiLoading = true;
        CloudAiMessage = string.Empty;
    }

    public void EndCloudAiLoading()
    {
        IsCloudAiLoading = false;
    }

    public void BeginCloudAiSubmitting()
    {
        IsCloudAiSubmitting = true;
        CloudAiMessage = string.Empty;
    }

    public void EndCloudAiSubmitting()
    {
        IsCloudAiSubmitting = false;
    }

    public void SetCloudAiMessage(string? message)
    {
        CloudAiMessage = message ?? string.Empty;
    }

    /// <summary>
    /// Converts an absolute time range into offsets from CreatedUtc. Reversed bounds are swapped,
    /// times before the session start clamp to 0, and the end never falls below the start. With a
    /// 60 s session starting at 10:00:00, the range 10:00:50 to 10:01:30 gives 50 and 60. No
    /// minimum length is enforced, so start and end can be equal.
    /// </summary>
    public void SetCloudAiSlice(DateTimeOffset startUtc, DateTimeOffset endUtc)
    {
        startUtc = startUtc.ToUniversalTime();
        endUtc = endUtc.ToUniversalTime();

        if (endUtc < startUtc)
        {
            (startUtc, endUtc) = (endUtc, startUtc);
        }

        var sessionStartUtc = CreatedUtc.ToUniversalTime();
        var startSeconds = Math.Max(0d, (startUtc - sessionStartUtc).TotalSeconds);
        var endSeconds = Math.Max(startSeconds, (endUtc - sessionStartUtc).TotalSeconds);

        if (Duration > TimeSpan.Zero)
        {
            var durationSeconds = Duration.TotalSeconds;
            startSeconds = Math.Min(startSeconds, durationSeconds);
            endSeconds = Math.Min(Math.Max(endSeconds, startSeconds), durationSeconds);
        }

        CloudAiSliceStartSeconds = FormatCloudAiSliceSeconds(startSeconds);
        CloudAiSliceEndSeconds = FormatCloudAiSliceSeconds(endSeconds);
    }

    public OperationResult SetCloudAiSliceStart(DateTimeOffset timestampUtc)
    {
        return SetCloudAiSliceBoundary(timestampUtc, isStart: true);
    }

    public OperationResult SetCloudAiSliceEnd(DateTimeOffset timestampUtc)
    {
        return SetCloudAiSliceBoundary(timestampUtc, isStart: false);
    }

    /// <summary>
    /// Moves one boundary and repairs the other so the slice stays non-empty. The other boundary is
    /// read from the current text fields; blank or unparsable text falls back to 0 or the full
    /// duration.
    /// </summary>
    private OperationResult SetCloudAiSliceBoundary(DateTimeOffset timestampUtc, bool isStart)
    {
        if (IsLive)
        {
            return OperationResult.Failure("Stop the live session before choosing an analysis slice.");
        }

        if (Duration <= TimeSpan.Zero)
        {
            return OperationResult.Failure("Session duration is unavailable.");
        }

        var durationSeconds = Duration.TotalSeconds;
        // The minimum length is capped at the duration, so a session shorter than
        // MinimumCloudAiSliceSeconds can still produce a slice covering all of it.
        var minimumSliceSeconds = Math.Min(MinimumCloudAiSliceSeconds, durationSeconds);
        var boundarySeconds = ResolveCloudAiOffsetSeconds(timestampUtc, durationSeconds);
        var startSeconds = ResolveCloudAiSliceInputSeconds(CloudAiSliceStartSeconds, fallbackSeconds: 0d, durationSeconds);
        var endSeconds = ResolveCloudAiSliceInputSeconds(CloudAiSliceEndSeconds, fallbackSeconds: durationSeconds, durationSeconds);

        if (isStart)
        {
            // A start at or past the current end first pushes the end to the session end; a start
            // at the very end is then pulled back by the minimum length. With duration 60, minimum
            // 5 and end 30, a new start of 40 gives 40 to 60, and a new start of 60 gives 55 to
            // 60.
            startSeconds = boundarySeconds;
            if (endSeconds <= startSeconds)
            {
                endSeconds = durationSeconds;
            }

            if (endSeconds <= startSeconds)
            {
                startSeconds = Math.Max(0d, endSeconds - minimumSliceSeconds);
            }
        }
        else
        {
            // An end at or before the start resets the start to 0, and an end of 0 then becomes
            // the minimum length. With duration 60, minimum 5 and start 20, a new end of 10 gives
            // 0 to 10, and a new end of 0 gives 0 to 5.
            endSeconds = boundarySeconds;
            if (startSeconds >= endSeconds)
            {
                startSeconds = 0d;
            }

            if (endSeconds <= startSeconds)
            {
                endSeconds = Math.Min(durationSeconds, startSeconds + minimumSliceSeconds);
            }
        }

        // Final guard for the case where the repairs above still leave an empty slice; nothing is
        // stored then.
        if (endSeconds <= startSeconds)
        {
            return OperationResult.Failure("The analysis slice must have a start and end time.");
        }

        CloudAiSliceStartSeconds = FormatCloudAiSliceSeconds(startSeconds);
        CloudAiSliceEndSeconds = FormatCloudAiSliceSeconds(endSeconds);

        return OperationResult.Success(isStart
            ? $"Analysis slice start set to {CloudAiSliceStartSeconds}s."
            : $"Analysis slice end set to {CloudAiSliceEndSeconds}s.");
    }

    /// <summary>
    /// Stores the latest capabilities and extraction list before refreshing, so when the kind is
    /// forced to analysis its setter rebuilds the run list from the new data. A null extraction
    /// list becomes empty, null capabilities mark every kind option unavailable, and the message is
    /// replaced, so passing none clears it.
    /// </summary>
    public void ApplyCloudAiReadState(
        SessionAiCapabilities? capabilities,
        IReadOnlyList<SessionAiExtractionSummary>? extractions,
        string? message = null)
    {
        cloudAiCapabilities = capabilities;
        cloudAiExtractions = extractions ?? Array.Empty<SessionAiExtractionSummary>();

        NormalizeCloudAiFormForCapabilities();
        RefreshCloudAiProviderAvailability();
        RefreshCloudAiExtractionRunViewModels();
        CloudAiMessage = message ?? string.Empty;
        OnPropertyChanged(nameof(HasCloudAiCapabilities));
        NotifyCloudAiActionStateChanged();
    }

    /// <summary>
    /// The request is filled in even on failure, with an empty session Guid, so the out parameter
    /// is always assigned; only a true result carries the real cloud session id. Checks run in
    /// order, and the first one that fails sets the message.
    /// </summary>
    public bool TryBuildCloudAiExtractionRequest(
        out CreateSessionAiExtractionRequest request,
        out string message)
    {
        var mode = "thorough";
        var sourceParts = GetAutomaticCloudAiSourceParts("analysis");
        var model = SessionAiProvider.DefaultModel("openai");
        request = new CreateSessionAiExtractionRequest(
            Guid.Empty,
            "analysis",
            mode,
            "openai",
            model,
            sourceParts,
            PromptInstructions: DefaultPromptForCloudKind("analysis"));
        message = string.Empty;

        if (!Guid.TryParse(CloudSyncedSessionId, out var cloudSessionId) || cloudSessionId == Guid.Empty)
        {
            message = "Share this session to a team before running cloud AI analysis.";
            return false;
        }

        if (IsLive)
        {
            message = "Stop and cloud sync the session before running cloud AI analysis.";
            return false;
        }

        if (cloudAiCapabilities is null)
        {
            message = "Hosted AI analysis options are still loading. Try again in a moment.";
            return false;
        }

        if (!cloudAiCapabilities.IsKindEnabled("analysis"))
        {
            message = $"{SessionAiExtractionKind.ToDisplayName("analysis")} extraction is not enabled for this organisation.";
            return false;
        }

        if (!cloudAiCapabilities.IsProviderConfigured("openai"))
        {
            message = $"{SessionAiProvider.ToDisplayName("openai")} is not configured for this organisation.";
            return false;
        }

        if (!cloudAiCapabilities.ThoroughAnalysisEnabled)
        {
            message = "Thorough AI extraction is not enabled for this organisation.";
            return false;
        }

        // Duration is rounded to whole milliseconds and compared with the cap in milliseconds.
        // With a 600-second cap the limit is 600000 ms, so 600.0004 s rounds to 600000 and passes.
        var durationMs = (long?)Math.Round(Duration.TotalMilliseconds);
        if (durationMs is null || durationMs.Value <= 0)
        {
            message = "Session duration is unavailable for hosted AI analysis.";
            return false;
        }

        if (durationMs.Value > cloudAiCapabilities.MaxSessionDurationSeconds * 1000L)
        {
            message = $"Trim this session to {cloudAiCapabilities.MaxSessionDurationSeconds:N0} seconds or less before running hosted AI analysis.";
            return false;
        }

        if (sourceParts.Count == 0)
        {
            message = "No session sources are available for this analysis profile.";
            return false;
        }

        request = new CreateSessionAiExtractionRequest(
            cloudSessionId,
            "analysis",
            mode,
            "openai",
            model,
            sourceParts,
            PromptInstructions: DefaultPromptForCloudKind("analysis"));
        return true;
    }

    private void RefreshCloudAiSourceAvailability()
    {
        NotifyCloudAiActionStateChanged();
    }

    /// <summary>
    /// session_metadata always comes first. Other parts are added in a fixed order per kind, and
    /// only when the session has that content. Kinds other than performance and mermaid, analysis
    /// included, take the full set. With no argument, the currently selected kind is used.
    /// </summary>
    private IReadOnlyList<string> GetAutomaticCloudAiSourceParts(string? kind = null)
    {
        var parts = new List<string> { "session_metadata" };
        switch (SessionAiExtractionKind.Normalize(kind ?? SelectedCloudAiKind))
        {
            case "performance":
                AddCloudAiSourcePart(parts, "logs", HasCloudAiLogs);
                AddCloudAiSourcePart(parts, "metrics", HasCloudAiMetrics);
                AddCloudAiSourcePart(parts, "annotations", HasCloudAiAnnotations);
                AddCloudAiSourcePart(parts, "artifacts", HasCloudAiArtifacts);
                break;
            case "mermaid":
                AddCloudAiSourcePart(parts, "logs", HasCloudAiLogs);
                AddCloudAiSourcePart(parts, "screenshots", HasCloudAiScreenshots);
                AddCloudAiSourcePart(parts, "visual_tree", HasCloudAiVisualTree);
                AddCloudAiSourcePart(parts, "annotations", HasCloudAiAnnotations);
                AddCloudAiSourcePart(parts, "artifacts", HasCloudAiArtifacts);
                break;
            default:
                AddCloudAiSourcePart(parts, "logs", HasCloudAiLogs);
                AddCloudAiSourcePart(parts, "screenshots", HasCloudAiScreenshots);
                AddCloudAiSourcePart(parts, "visual_tree", HasCloudAiVisualTree);
                AddCloudAiSourcePart(parts, "metrics", HasCloudAiMetrics);
                AddCloudAiSourcePart(parts, "annotations", HasCloudAiAnnotations);
                AddCloudAiSourcePart(parts, "artifacts", HasCloudAiArtifacts);
                break;
        }

        return parts;
    }

    private static void AddCloudAiSourcePart(ICollection<string> parts, string part, bool isAvailable)
    {
        if (isAvailable)
        {
            parts.Add(part);
        }
    }

    /// <summary>
    /// With capabilities loaded, the kind is pinned to analysis, the only kind the request builder
    /// submits.
    /// </summary>
    private void NormalizeCloudAiFormForCapabilities()
    {
        if (cloudAiCapabilities is null)
        {
            return;
        }

        if (!string.Equals(SelectedCloudAiKind, "analysis", StringComparison.Ordinal))
        {
            SelectedCloudAiKind = "analysis";
        }
    }

    /// <summary>
    /// Options stay listed but are marked unavailable when their kind is disabled or no
    /// capabilities are loaded.
    /// </summary>
    private void RefreshCloudAiProviderAvailability()
    {
        foreach (var option in CloudAiKindOptions)
        {
            option.IsAvailable = cloudAiCapabilities?.IsKindEnabled(option.Value) ?? false;
        }
    }

    /// <summary>
    /// Run kinds are normalized before the ordinal comparison, so differently spelled server kinds
    /// still match the selected kind. Archived runs are kept only when CloudAiShowArchivedRuns is
    /// set, and server order is preserved.
    /// </summary>
    private void RefreshCloudAiExtractionRunViewModels()
    {
        var runs = cloudAiExtractions
            .Where(run => string.Equals(
                SessionAiExtractionKind.Normalize(run.Kind),
                SelectedCloudAiKind,
                StringComparison.Ordinal))
            .Where(run => CloudAiShowArchivedRuns || run.ArchivedAt is null)
            .Select(run => new SessionAiExtractionRunViewModel(run))
            .ToArray();
        ObservableCollectionSync.Replace(CloudAiExtractionRuns, runs);
        OnPropertyChanged(nameof(HasCloudAiExtractionRuns));
        OnPropertyChanged(nameof(HasNoCloudAiExtractionRuns));
        OnPropertyChanged(nameof(CloudAiExtractionHistorySummary));
    }

    /// <summary>
    /// Returns true with a null value for blank input, meaning not set. The current culture is
    /// tried first, then the invariant culture, so in a comma-decimal culture both 1,5 and 1.5
    /// parse. NaN or infinity parse but return false, though the value is still assigned.
    /// </summary>
    private static bool TryParseOptionalSeconds(string? text, out double? value)
    {
        value = null;
        if (string.IsNullOrWhiteSpace(text))
        {
            return true;
        }

        var normalized = text.Trim();
        if (!double.TryParse(
                normalized,
                NumberStyles.Float,
                CultureInfo.CurrentCulture,
                out var parsed)
            && !double.TryParse(
                normalized,
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out parsed))
        {
            return false;
        }

        value = parsed;
        return double.IsFinite(parsed);
    }

    /// <summary>
    /// Rounds to milliseconds and writes a dot decimal with no trailing zeros: 12.3456 becomes
    /// 12.346 and 5 stays 5. Negative values become 0.
    /// </summary>
    private static string FormatCloudAiSliceSeconds(double seconds)
    {
        return Math.Round(Math.Max(0d, seconds), 3).ToString("0.###", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Gives the seconds between the timestamp and CreatedUtc, both in UTC, clamped to the range
    /// from 0 to the duration.
    /// </summary>
    private double ResolveCloudAiOffsetSeconds(DateTimeOffset timestampUtc, double durationSeconds)
    {
        var sessionStartUtc = CreatedUtc.ToUniversalTime();
        var offset = (timestampUtc.ToUniversalTime() - sessionStartUtc).TotalSeconds;
        return Math.Min(durationSeconds, Math.Max(0d, offset));
    }

    /// <summary>
    /// Parse failures, non-finite numbers and blank text all return the fallback. Parsed values are
    /// clamped to the range from 0 to the duration.
    /// </summary>
    private static double ResolveCloudAiSliceInputSeconds(string? text, double fallbackSeconds, double durationSeconds)
    {
        if (!TryParseOptionalSeconds(text, out var value) || value is null)
        {
            return fallbackSeconds;
        }

        return Math.Min(durationSeconds, Math.Max(0d, value.Value));
    }
}
