/*
 * Lets the user pick a time slice of a recorded session, kept as seconds after the session's
 * creation time, and shows the logs and metric samples whose timestamps fall inside that slice.
 * The slice is read from the session's saved start and end strings and clamped and rounded by
 * NormalizeSeconds. Changes go through RefreshSelection, which filters the session's logs and
 * samples, replaces the contents of SliceLogSource, rebuilds both summaries and, when asked,
 * writes the slice back to the session. A flag set during that write makes the session's
 * PropertyChanged handler skip its own echo, while outside edits of the saved slice come back in
 * through ApplySelectionFromSession. SessionSliceLogSource holds the filtered logs under a lock
 * and raises one reset event for each replacement.
 */
using System.ComponentModel;
using System.Globalization;
using Melreto.Studio.Logs;
using Melreto.Studio.Mvvm;
using Melreto.Studio.ViewModels;
using Melreto.Host.Rendering;

namespace Melreto.Studio.Pages;

internal sealed class SessionSliceSelectorViewModel : BaseViewModel, IDisposable
{
    private readonly SessionViewModel session;
    private double selectedStartSeconds;
    private double selectedEndSeconds;
    private bool isDisposed;
    /// <summary>
    /// True only while SaveSelectionToSession writes the two strings. Without it, writing the start
    /// would fire SessionOnPropertyChanged before the end is written, pairing a new start with an
    /// old end and possibly resetting to the full session.
    /// </summary>
    private bool isSavingSelectionToSession;
    private bool isBusy;

    public SessionSliceSelectorViewModel(SessionViewModel session)
    {
        this.session = session ?? throw new ArgumentNullException(nameof(session));
        // Rounded to milliseconds and kept at least 0.001, so a zero-length session still has a
        // non-empty range, e.g. 0 s gives 0.001 and 12.34567 s gives 12.346.
        MaximumSeconds = Math.Round(Math.Max(0.001, session.Duration.TotalSeconds), 3);

        // A missing or unparseable saved value falls back to the matching bound of the full
        // session.
        var startSeconds = TryParseSeconds(session.CloudAiSliceStartSeconds, out var savedStartSeconds)
            ? savedStartSeconds
            : 0;
        var endSeconds = TryParseSeconds(session.CloudAiSliceEndSeconds, out var savedEndSeconds)
            ? savedEndSeconds
            : MaximumSeconds;
        selectedStartSeconds = NormalizeSeconds(startSeconds);
        selectedEndSeconds = NormalizeSeconds(endSeconds);
        // Checked after clamping, so a saved pair of 50 and 20, or two values both past the end
        // that clamp to MaximumSeconds, resets to the full range.
        if (selectedEndSeconds <= selectedStartSeconds)
        {
            selectedStartSeconds = 0;
            selectedEndSeconds = MaximumSeconds;
        }

        // Writes the normalized slice back so the session's strings match what is shown. The
        // handler is attached only afterwards, so this first write is not observed.
        RefreshSelection(saveToSession: true);
        session.PropertyChanged += SessionOnPropertyChanged;
    }

    public SessionViewModel Session => session;

    /// <summary>
    /// True while the session's content loads.
    /// </summary>
    public bool IsBusy
    {
        get => isBusy;
        set => SetProperty(ref isBusy, value);
    }

    public SessionSliceLogSource SliceLogSource { get; } = new();

    public string Subtitle => $"{session.DisplayTitle} / {session.DurationDisplay}";

    public double MaximumSeconds { get; }

    public double SelectedStartSeconds
    {
        get => selectedStartSeconds;
        set
        {
            // Compares the raw incoming value, before any normalization.
            if (selectedStartSeconds == value)
            {
                return;
            }

            // Kept at or below the end, e.g. with the end at 10 a value of 15 becomes 10. Start
            // may equal end; RefreshSelection widens that to 1 ms, and SaveSelectionToSession then
            // skips the save.
            var normalizedValue = Math.Min(NormalizeSeconds(value), selectedEndSeconds);
            if (SetProperty(ref selectedStartSeconds, normalizedValue))
            {
                RefreshSelection(saveToSession: true);
            }

            // Raised even when SetProperty reports no change. When it did change,
            // NotifySelectionChanged inside RefreshSelection has already raised these.
            OnPropertyChanged(nameof(SelectedStartDisplay));
            OnPropertyChanged(nameof(SelectionSummary));
            OnPropertyChanged(nameof(SliceHelpText));
            OnPropertyChanged(nameof(SelectionScopeKey));
            OnPropertyChanged(nameof(SelectedRangeStartUtc));
        }
    }

    public double SelectedEndSeconds
    {
        get => selectedEndSeconds;
        set
        {
            if (selectedEndSeconds == value)
            {
                return;
            }

            // Kept at or above the start, mirroring SelectedStartSeconds.
            var normalizedValue = Math.Max(NormalizeSeconds(value), selectedStartSeconds);
            if (SetProperty(ref selectedEndSeconds, normalizedValue))
            {
                RefreshSelection(saveToSession: true);
            }

            OnPropertyChanged(nameof(SelectedEndDisplay));
            OnPropertyChanged(nameof(SelectionSummary));
            OnPropertyChanged(nameof(SliceHelpText));
            OnPropertyChanged(nameof(SelectionScopeKey));
            OnPropertyChanged(nameof(SelectedRangeEndUtc));
        }
    }

    public string SelectedStartDisplay => FormatOffset(SelectedStartSeconds);

    public string SelectedEndDisplay => FormatOffset(SelectedEndSeconds);

    public string SelectionSummary => $"{SelectedStartDisplay} - {SelectedEndDisplay} / {FormatDuration(TimeSpan.FromSeconds(Math.Max(0, SelectedEndSeconds - SelectedStartSeconds)))} selected";

    public string SliceHelpText => $"Saved as {FormatSecondsInput(SelectedStartSeconds)}s to {FormatSecondsInput(SelectedEndSeconds)}s.";

    /// <summary>
    /// Changes whenever the session or either bound changes at millisecond resolution.
    /// </summary>
    public string SelectionScopeKey => $"{session.SessionId}:{FormatSecondsInput(SelectedStartSeconds)}:{FormatSecondsInput(SelectedEndSeconds)}";

    public DateTimeOffset? SelectedRangeStartUtc
    {
        // Never null, since it is the creation time plus the clamped offset. Setting null changes
        // nothing and only raises the notification again.
        get => BuildTimestamp(SelectedStartSeconds);
        set
        {
            if (SelectedRangeStartUtc == value)
            {
                return;
            }

            if (value.HasValue)
            {
                // Goes through the SelectedStartSeconds setter, so the value is clamped against
                // the end, refreshed and saved.
                SelectedStartSeconds = ConvertTimestampToSeconds(value.Value);
            }
            OnPropertyChanged(nameof(SelectedRangeStartUtc));
        }
    }

    public DateTimeOffset? SelectedRangeEndUtc
    {
        get => BuildTimestamp(SelectedEndSeconds);
        set
        {
            if (SelectedRangeEndUtc == value)
            {
                return;
            }

            if (value.HasValue)
            {
                SelectedEndSeconds = ConvertTimestampToSeconds(value.Value);
            }
            OnPropertyChanged(nameof(SelectedRangeEndUtc));
        }
    }

    public HostMetricChartState FullMetricChart => session.MetricChart;

    public IReadOnlyList<SessionAnnotation> TimelineAnnotations => session.AnnotationRecords;

    public IReadOnlyList<SessionVisualTreeSnapshot> TimelineVisualTreeSnapshots => session.VisualTreeSnapshotRecords;

    public IReadOnlyList<SessionArtifactSnapshot> TimelineArtifactSnapshots => session.ArtifactSnapshotRecords;

    public IReadOnlyList<SessionLifecycleTransition> TimelineLifecycleTransitions => session.LifecycleTransitionRecords;

    public IReadOnlyList<SessionTouchInputRecord> TimelineTouchRecords => session.TouchRecords;

    private string telemetrySummary = string.Empty;

    public string TelemetrySummary
    {
        get => telemetrySummary;
        private set
        {
            if (string.Equals(telemetrySummary, value, StringComparison.Ordinal))
            {
                return;
            }

            telemetrySummary = value;
            OnPropertyChanged(nameof(TelemetrySummary));
        }
    }

    /// <summary>
    /// Looks at the whole session's chart, not the slice. It can be false while TelemetrySummary
    /// still reads "No samples" for the selected range.
    /// </summary>
    public bool HasNoTelemetrySamples => session.MetricChart.Metrics.Count == 0;

    private string logSummary = string.Empty;

    public string LogSummary
    {
        get => logSummary;
        private set
        {
            if (string.Equals(logSummary, value, StringComparison.Ordinal))
            {
                return;
            }

            logSummary = value;
            OnPropertyChanged(nameof(LogSummary));
        }
    }

    public void SelectFullSession()
    {
        // Fields are set directly, skipping the setters' clamping, because 0 to MaximumSeconds is
        // always a valid pair. The slice is also saved to the session.
        selectedStartSeconds = 0;
        selectedEndSeconds = MaximumSeconds;
        OnPropertyChanged(nameof(SelectedStartSeconds));
        OnPropertyChanged(nameof(SelectedEndSeconds));
        RefreshSelection(saveToSession: true);
    }

    /// <summary>
    /// Shows the whole session without writing it to the session, as the view's state while the
    /// session's content loads.
    /// </summary>
    public void ResetSelectionToFullSession()
    {
        selectedStartSeconds = 0;
        selectedEndSeconds = MaximumSeconds;
        OnPropertyChanged(nameof(SelectedStartSeconds));
        OnPropertyChanged(nameof(SelectedEndSeconds));
        RefreshSelection(saveToSession: false);
    }

    /// <summary>
    /// Reads the session again once its content has loaded: the saved slice, its logs and samples,
    /// and the timeline records.
    /// </summary>
    public void Refresh()
    {
        // ApplySelectionFromSession refreshes only when a bound moved. The call after it
        // re-filters the newly loaded logs and samples even when the saved slice is unchanged.
        ApplySelectionFromSession();
        RefreshSelection(saveToSession: false);
        OnPropertyChanged(nameof(FullMetricChart));
        OnPropertyChanged(nameof(TimelineAnnotations));
        OnPropertyChanged(nameof(TimelineVisualTreeSnapshots));
        OnPropertyChanged(nameof(TimelineArtifactSnapshots));
        OnPropertyChanged(nameof(TimelineLifecycleTransitions));
        OnPropertyChanged(nameof(TimelineTouchRecords));
    }

    public void Dispose()
    {
        // A second call does nothing.
        if (isDisposed)
        {
            return;
        }

        session.PropertyChanged -= SessionOnPropertyChanged;
        SliceLogSource.Dispose();
        isDisposed = true;
    }

    private void SessionOnPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only outside changes to the two saved slice strings are applied.
        if (isSavingSelectionToSession ||
            e.PropertyName is not (nameof(SessionViewModel.CloudAiSliceStartSeconds) or nameof(SessionViewModel.CloudAiSliceEndSeconds)))
        {
            return;
        }

        ApplySelectionFromSession();
    }

    private void ApplySelectionFromSession()
    {
        var startSeconds = TryParseSeconds(session.CloudAiSliceStartSeconds, out var savedStartSeconds)
            ? NormalizeSeconds(savedStartSeconds)
            : 0;
        var endSeconds = TryParseSeconds(session.CloudAiSliceEndSeconds, out var savedEndSeconds)
            ? NormalizeSeconds(savedEndSeconds)
            : MaximumSeconds;
        if (endSeconds <= startSeconds)
        {
            startSeconds = 0;
            endSeconds = MaximumSeconds;
        }

        // Differences under half a millisecond count as equal, matching the 3-decimal rounding, so
        // a parse round trip of the same value causes no refresh.
        var startChanged = Math.Abs(selectedStartSeconds - startSeconds) > 0.0005;
        var endChanged = Math.Abs(selectedEndSeconds - endSeconds) > 0.0005;
        if (!startChanged && !endChanged)
        {
            return;
        }

        // Both fields are written before any notification, so a listener on either sees a
        // consistent pair.
        selectedStartSeconds = startSeconds;
        selectedEndSeconds = endSeconds;
        if (startChanged)
        {
            OnPropertyChanged(nameof(SelectedStartSeconds));
        }

        if (endChanged)
        {
            OnPropertyChanged(nameof(SelectedEndSeconds));
        }
        // Not saved back, because the values just came from the session.
        RefreshSelection(saveToSession: false);
    }

    private void RefreshSelection(bool saveToSession = true)
    {
        var startUtc = BuildTimestamp(SelectedStartSeconds);
        var endUtc = BuildTimestamp(SelectedEndSeconds);
        // A zero-width selection becomes a 1 ms window, e.g. both bounds at 5 s give 5.000 to
        // 5.001 s after creation.
        if (endUtc <= startUtc)
        {
            endUtc = startUtc.AddMilliseconds(1);
        }

        // Both bounds are inclusive, so an entry stamped exactly at the end is kept.
        var logs = session.LogSource.Logs
            .Where(log => TimestampIsInRange(log.TimestampUtc, startUtc, endUtc))
            .ToArray();
        var metrics = session.MetricChart.Metrics
            .Where(sample => TimestampIsInRange(sample.CapturedAtUtc, startUtc, endUtc))
            .ToArray();
        // The slice's start time becomes the log source's StartUtc, and all entries are replaced
        // at once.
        SliceLogSource.Reset(startUtc, logs);
        // These private setters skip equal text, but NotifySelectionChanged raises both names
        // again anyway.
        TelemetrySummary = BuildTelemetrySummary(metrics);
        LogSummary = BuildLogSummary(logs.Length);
        if (saveToSession)
        {
            SaveSelectionToSession();
        }

        NotifySelectionChanged();
    }

    private void SaveSelectionToSession()
    {
        // A live session is never written. A zero-width slice is not written either, so the
        // session keeps its previous slice.
        if (session.IsLive || SelectedEndSeconds <= SelectedStartSeconds)
        {
            return;
        }

        isSavingSelectionToSession = true;
        try
        {
            session.CloudAiSliceStartSeconds = FormatSecondsInput(SelectedStartSeconds);
            session.CloudAiSliceEndSeconds = FormatSecondsInput(SelectedEndSeconds);
        }
        finally
        {
            isSavingSelectionToSession = false;
        }
    }

    private void NotifySelectionChanged()
    {
        OnPropertyChanged(nameof(SelectedStartDisplay));
        OnPropertyChanged(nameof(SelectedEndDisplay));
        OnPropertyChanged(nameof(SelectionSummary));
        OnPropertyChanged(nameof(SliceHelpText));
        OnPropertyChanged(nameof(SelectionScopeKey));
        OnPropertyChanged(nameof(SelectedRangeStartUtc));
        OnPropertyChanged(nameof(SelectedRangeEndUtc));
        OnPropertyChanged(nameof(TelemetrySummary));
        OnPropertyChanged(nameof(HasNoTelemetrySamples));
        OnPropertyChanged(nameof(LogSummary));
    }

    /// <summary>
    /// NaN or infinity becomes 0. Other values are rounded to milliseconds and clamped, e.g. -2
    /// gives 0, 1.23456 gives 1.235 and anything past the end gives MaximumSeconds.
    /// </summary>
    private double NormalizeSeconds(double value)
    {
        if (!double.IsFinite(value))
        {
            return 0;
        }

        return Math.Clamp(Math.Round(value, 3), 0, MaximumSeconds);
    }

    /// <summary>
    /// Clamps but does not round, so it is also safe for unnormalized seconds.
    /// </summary>
    private DateTimeOffset BuildTimestamp(double seconds)
        => session.CreatedUtc.ToUniversalTime().AddSeconds(Math.Clamp(seconds, 0, MaximumSeconds));

    /// <summary>
    /// A timestamp before the session's creation gives a negative offset, which NormalizeSeconds
    /// turns into 0.
    /// </summary>
    private double ConvertTimestampToSeconds(DateTimeOffset timestampUtc)
        => NormalizeSeconds((timestampUtc.ToUniversalTime() - session.CreatedUtc.ToUniversalTime()).TotalSeconds);

    private static string BuildTelemetrySummary(IReadOnlyList<SessionMetricSample> metrics)
    {
        // Counts distinct ChannelId values among the samples inside the slice only.
        var channelCount = metrics
            .Select(sample => sample.ChannelId)
            .Distinct()
            .Count();

        return metrics.Count == 0
            ? "No samples"
            : $"{metrics.Count:N0} samples / {channelCount:N0} channels";
    }

    private static string BuildLogSummary(int logCount)
        => logCount == 0
            ? "No logs"
            : $"{logCount:N0} logs";

    private static bool TimestampIsInRange(DateTimeOffset timestampUtc, DateTimeOffset startUtc, DateTimeOffset endUtc)
    {
        // Converted to UTC before comparing. The bounds passed in already come from BuildTimestamp
        // in UTC.
        var utcTimestamp = timestampUtc.ToUniversalTime();
        return utcTimestamp >= startUtc && utcTimestamp <= endUtc;
    }

    private static bool TryParseSeconds(string? text, out double value)
    {
        value = 0;
        // Tries the current culture first, then the invariant one, e.g. "1.5" fails under a
        // comma-decimal culture but parses as 1.5 invariantly. Infinite or NaN results are
        // rejected, and on failure the value stays 0.
        return !string.IsNullOrWhiteSpace(text) &&
               (double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.CurrentCulture, out value) ||
                double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value)) &&
               double.IsFinite(value);
    }

    /// <summary>
    /// Invariant text with up to three decimals and no trailing zeros, e.g. 12.5 gives "12.5", 3
    /// gives "3", and a negative value gives "0".
    /// </summary>
    private static string FormatSecondsInput(double seconds)
        => Math.Round(Math.Max(0, seconds), 3)
            .ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>
    /// Negative offsets show as 0. For example, 3725 gives "1:02:05", 75 gives "1:15" and 9.26
    /// gives "9.3s".
    /// </summary>
    private static string FormatOffset(double seconds)
    {
        seconds = Math.Max(0, seconds);
        var duration = TimeSpan.FromSeconds(seconds);
        if (duration.TotalHours >= 1)
        {
            return duration.ToString(@"h\:mm\:ss", CultureInfo.InvariantCulture);
        }

        if (duration.TotalMinutes >= 1)
        {
            return duration.ToString(@"m\:ss", CultureInfo.InvariantCulture);
        }

        return $"{Math.Round(seconds, 1):0.#}s";
    }

    /// <summary>
    /// Same layout as FormatOffset, but with no clamp; the caller passes a non-negative length.
    /// </summary>
    private static string FormatDuration(TimeSpan duration)
    {
        if (duration.TotalHours >= 1)
        {
            return duration.ToString(@"h\:mm\:ss", CultureInfo.InvariantCulture);
        }

        if (duration.TotalMinutes >= 1)
        {
            return duration.ToString(@"m\:ss", CultureInfo.InvariantCulture);
        }

        return $"{Math.Round(duration.TotalSeconds, 1):0.#}s";
    }
}

internal sealed class SessionSliceLogSource : ILogSource, IDisposable
{
    /// <summary>
    /// Guards logs and startUtc. Reset swaps in a new array instead of mutating, so a list already
    /// returned by Logs never changes under its reader.
    /// </summary>
    private readonly object gate = new();
    private IReadOnlyList<LogDisplayEntry> logs = [];
    /// <summary>
    /// Holds the construction time until the first Reset supplies the slice start.
    /// </summary>
    private DateTimeOffset startUtc = DateTimeOffset.UtcNow;
    private bool isDisposed;

    public event EventHandler<LogEntriesChangedEventArgs>? EntriesChanged;

    public DateTimeOffset StartUtc
    {
        get
        {
            lock (gate)
            {
                return startUtc;
            }
        }
    }

    public IReadOnlyList<LogDisplayEntry> Logs
    {
        get
        {
            lock (gate)
            {
                return logs;
            }
        }
    }

    public int Count
    {
        get
        {
            lock (gate)
            {
                return logs.Count;
            }
        }
    }

    public bool TryGetLogAt(int index, out LogDisplayEntry? entry)
    {
        lock (gate)
        {
            // The unsigned cast makes a negative index huge, e.g. -1 becomes 4294967295, so one
            // compare rejects both ends.
            if ((uint)index >= (uint)logs.Count)
            {
                entry = null;
                return false;
            }

            entry = logs[index];
            return true;
        }
    }

    public void Reset(DateTimeOffset startUtc, IReadOnlyList<LogDisplayEntry> entries)
    {
        // After Dispose, a reset is ignored and no event is raised.
        if (isDisposed)
        {
            return;
        }

        ArgumentNullException.ThrowIfNull(entries);
        LogChangeSet? removed;
        LogChangeSet? added;
        lock (gate)
        {
            // The removed set covers every old entry and the added set every new one. Either is
            // null when its side is empty.
            removed = logs.Count == 0 ? null : new LogChangeSet(0, logs.Count);
            // Each entry is wrapped with its position in the new list.
            var nextLogs = entries
                .Select((entry, index) => new LogDisplayEntry(entry, index))
                .ToArray();
            added = nextLogs.Length == 0 ? null : new LogChangeSet(0, nextLogs.Length);
            logs = nextLogs;
            this.startUtc = startUtc.ToUniversalTime();
        }

        // Raised after leaving the lock, so handler code never runs while gate is held.
        EntriesChanged?.Invoke(this, new LogEntriesChangedEventArgs(this, isReset: true, added, removed));
    }

    public void Dispose()
    {
        if (isDisposed)
        {
            return;
        }

        lock (gate)
        {
            logs = [];
        }

        // Drops every subscriber, so nothing raised later can reach old listeners.
        EntriesChanged = null;
        isDisposed = true;
    }
}
