/*
 * A .NET MAUI view that shows a log source and exposes bindable settings for position, probe
 * range, scroll mode, time format and click commands. It implements ILogTableEvents explicitly, so
 * the table's row callbacks reach it only through that interface. Clicks and double-clicks each
 * raise a .NET event and then run an optional command. Slice-boundary requests raise only an
 * event. Copy requests format the entry and write it to the clipboard in the background, logging
 * the outcome.
 */
using System.Windows.Input;
using Melreto.Studio.Logging;
using Melreto.Studio.Logs;

namespace Melreto.Studio.Controls;

internal sealed class LogView : View, ILogTableEvents
{
    private static readonly ILogger log = Logger.Create(trackFile: true);

    public static readonly BindableProperty LogSourceProperty = BindableProperty.Create(
        nameof(LogSource),
        typeof(ILogSource),
        typeof(LogView));

    /// <summary>
    /// Position and ProbeRange default to null and bind one-way, so the view reads them from the
    /// binding source but never writes changes back.
    /// </summary>
    public static readonly BindableProperty PositionProperty = BindableProperty.Create(
        nameof(Position),
        typeof(int?),
        typeof(LogView),
        null,
        BindingMode.OneWay);

    public static readonly BindableProperty ProbeRangeProperty = BindableProperty.Create(
        nameof(ProbeRange),
        typeof(LogProbeRange),
        typeof(LogView),
        null,
        BindingMode.OneWay);

    /// <summary>
    /// TrackLatest applies when nothing is bound.
    /// </summary>
    public static readonly BindableProperty LogEntryScrollModeProperty = BindableProperty.Create(
        nameof(LogEntryScrollMode),
        typeof(LogScrollMode),
        typeof(LogView),
        LogScrollMode.TrackLatest,
        BindingMode.OneWay);

    /// <summary>
    /// Local is the default, and the same value is passed to the clipboard builders in
    /// CopyLogEntryAsync, so copied timestamps follow the chosen format.
    /// </summary>
    public static readonly BindableProperty LogTimeFormatProperty = BindableProperty.Create(
        nameof(LogTimeFormat),
        typeof(LogTimeFormat),
        typeof(LogView),
        LogTimeFormat.Local,
        BindingMode.OneWay);

    public static readonly BindableProperty LogClickedCommandProperty = BindableProperty.Create(
        nameof(LogClickedCommand),
        typeof(ICommand),
        typeof(LogView));

    public static readonly BindableProperty LogEntryDoubleClickedCommandProperty = BindableProperty.Create(
        nameof(LogEntryDoubleClickedCommand),
        typeof(ICommand),
        typeof(LogView));

    public event EventHandler<LogEntrySelectionEventArgs>? LogEntryClicked;

    public event EventHandler<LogEntrySelectionEventArgs>? LogEntryDoubleClicked;

    public event EventHandler<LogEntrySliceBoundaryRequestedEventArgs>? LogEntrySliceBoundaryRequested;

    public ILogSource? LogSource
    {
        get => (ILogSource?)GetValue(LogSourceProperty);
        set => SetValue(LogSourceProperty, value);
    }

    public int? Position
    {
        get => (int?)GetValue(PositionProperty);
        set => SetValue(PositionProperty, value);
    }

    public LogProbeRange? ProbeRange
    {
        get => (LogProbeRange?)GetValue(ProbeRangeProperty);
        set => SetValue(ProbeRangeProperty, value);
    }

    public LogScrollMode LogEntryScrollMode
    {
        get => (LogScrollMode)GetValue(LogEntryScrollModeProperty);
        set => SetValue(LogEntryScrollModeProperty, value);
    }

    public LogTimeFormat LogTimeFormat
    {
        get => (LogTimeFormat)GetValue(LogTimeFormatProperty);
        set => SetValue(LogTimeFormatProperty, value);
    }

    public ICommand? LogClickedCommand
    {
        get => (ICommand?)GetValue(LogClickedCommandProperty);
        set => SetValue(LogClickedCommandProperty, value);
    }

    public ICommand? LogEntryDoubleClickedCommand
    {
        get => (ICommand?)GetValue(LogEntryDoubleClickedCommandProperty);
        set => SetValue(LogEntryDoubleClickedCommandProperty, value);
    }

    void ILogTableEvents.OnLogEntryClicked(LogDisplayEntry logEntry)
    {
        // The event fires before the command, and the args take LogSource as it is at click time.
        // A null command makes the ?. chain yield null, which fails the == true test, so Execute
        // is skipped, as it is when CanExecute returns false.
        LogEntryClicked?.Invoke(this, new LogEntrySelectionEventArgs(logEntry, LogSource!));

        if (LogClickedCommand?.CanExecute(logEntry) == true)
        {
            LogClickedCommand.Execute(logEntry);
        }
    }

    void ILogTableEvents.OnLogEntryDoubleClicked(LogDisplayEntry logEntry)
    {
        // Same order as a single click: event first, then the command only when it is set and
        // CanExecute returns true.
        LogEntryDoubleClicked?.Invoke(this, new LogEntrySelectionEventArgs(logEntry, LogSource!));

        if (LogEntryDoubleClickedCommand?.CanExecute(logEntry) == true)
        {
            LogEntryDoubleClickedCommand.Execute(logEntry);
        }
    }

    void ILogTableEvents.OnLogEntryCopyRequested(LogDisplayEntry logEntry, LogEntryClipboardFormat format)
    {
        // The task is discarded so the callback returns at once; CopyLogEntryAsync catches its own
        // exceptions, so a failed copy is only logged.
        _ = CopyLogEntryAsync(logEntry, format);
    }

    void ILogTableEvents.OnLogEntrySliceBoundaryRequested(
        LogDisplayEntry logEntry,
        LogSliceBoundaryKind boundary)
    {
        // No command exists for this request, so only subscribers to
        // LogEntrySliceBoundaryRequested see it.
        LogEntrySliceBoundaryRequested?.Invoke(
            this,
            new LogEntrySliceBoundaryRequestedEventArgs(logEntry, LogSource!, boundary));
    }

    private async Task CopyLogEntryAsync(LogDisplayEntry logEntry, LogEntryClipboardFormat format)
    {
        try
        {
            // Without a log source, the current UTC time is used as the session start passed to
            // the builders.
            var sessionStartUtc = LogSource?.StartUtc ?? DateTimeOffset.UtcNow;
            // Only Json selects the JSON builder; every other format value produces plain text.
            var clipboardText = format == LogEntryClipboardFormat.Json
                ? logEntry.BuildClipboardJson(LogTimeFormat, sessionStartUtc)
                : logEntry.BuildClipboardText(LogTimeFormat, sessionStartUtc);

            await Clipboard.Default.SetTextAsync(clipboardText);
            log.Info($"log_entry_copy_completed index={logEntry.Index} format={format}");
        }
        catch (Exception exception)
        {
            // Any failure, including a clipboard error, is logged at info level with its message
            // and not rethrown.
            log.Info($"log_entry_copy_failed index={logEntry.Index} format={format} message={exception.Message}");
        }
    }
}
