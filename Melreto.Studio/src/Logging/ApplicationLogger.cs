/*
 * Formats each message as one timestamped line carrying the process id, the upper-cased level and
 * the logger's tag, then adds it to the shared in-memory buffer and, when a writer was given, to
 * the log file. Write returns early when the logger is disabled or the shared filter rejects the
 * level, so a level change made on that filter affects every logger holding it. Events are
 * flattened into one Info line and then passed to an overridable hook.
 */
using System.Globalization;
using Melreto.Core;

namespace Melreto.Studio.Logging;

/// <summary>
/// Writes "2026-01-02T03:04:05.678Z [pid] LEVEL Tag: message" lines to the log buffer and the log
/// file, at or above the filter's minimum level. Events are logged at Info as
/// "event name=value ..." and handed to <see cref="OnEvent(string, (string Name, object? Value)[])"/>.
/// </summary>
public class ApplicationLogger : ILogger
{
    private readonly ILogFilter filter;
    private readonly int processId;
    private readonly IMutableApplicationLogBuffer applicationLogBuffer;
    private readonly LogFileWriter? logFileWriter;
    private readonly bool isEnabled;

    public ApplicationLogger(string tag, ILogFilter filter, int processId, IMutableApplicationLogBuffer applicationLogBuffer, LogFileWriter? logFileWriter, bool isEnabled)
    {
        Tag = tag;
        this.filter = filter ?? throw new ArgumentNullException(nameof(filter));
        this.processId = processId;
        this.applicationLogBuffer = applicationLogBuffer ?? throw new ArgumentNullException(nameof(applicationLogBuffer));
        this.logFileWriter = logFileWriter;
        this.isEnabled = isEnabled;
    }

    public string Tag { get; }

    public void Info(string message) => Write(LogLevel.Info, message);

    public void Warning(string message) => Write(LogLevel.Warning, message);

    public void Exception(Exception exception) => Write(LogLevel.Error, exception.ToString());

    public void Event(string eventName, params (string Name, object? Value)[] parameters)
    {
        // Prepend puts the event name before the pairs, so Event("open", ("id", 7), ("ok", true))
        // logs "event open id=7 ok=True"; a null value prints as nothing after "=".
        Write(LogLevel.Info, string.Join(' ', parameters.Select(parameter => $"{parameter.Name}={parameter.Value}").Prepend("event " + eventName)));
        // The hook runs after Write whatever the filter decided, so subclasses receive the event
        // even when its line was dropped.
        OnEvent(eventName, parameters);
    }

    protected virtual void OnEvent(string eventName, IReadOnlyDictionary<string, object>? properties = null)
    {
    }

    protected virtual void OnEvent(string eventName, params (string Name, object? Value)[] parameters)
    {
    }

    private void Write(LogLevel level, string message)
    {
        if (!isEnabled || !filter.IsEnabled(level))
        {
            return;
        }

        // Invariant culture keeps the timestamp and numbers the same on every machine, and the
        // level name is upper-cased, so Warning is written as WARNING.
        string line = string.Create(CultureInfo.InvariantCulture, $"{DateTime.UtcNow:yyyy-MM-ddTHH:mm:ss.fffZ} [{processId}] {level.ToString().ToUpperInvariant()} {Tag}: {message}");
        applicationLogBuffer.Add(line);
        logFileWriter?.WriteLine(line);
    }
}
