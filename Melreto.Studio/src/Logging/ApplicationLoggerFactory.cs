/*
 * Fixes one log file path per factory from the UTC start time and the process id, and gives every
 * logger it creates the same filter, file writer and process-wide buffer, so SetMinimumLogLevel
 * changes all of them at once.
 */
using Melreto.Core;

namespace Melreto.Studio.Logging;

public interface IApplicationLoggerFactory
{
    string LogFilePath { get; }

    LogLevel MinimumLogLevel { get; }

    void SetMinimumLogLevel(LogLevel level);
}

/// <summary>
/// Makes the loggers of one process: they share one filter, one log file under the logs folder
/// (studio-yyyyMMdd-HHmmss-pid.log) and the in-memory log buffer.
/// </summary>
public class ApplicationLoggerFactory : IApplicationLoggerFactory
{
    private readonly bool writeToFile;
    private LogFileWriter? logFileWriter;

    public ApplicationLoggerFactory(string applicationLogsPath, bool writeToFile)
    {
        this.writeToFile = writeToFile;
        ProcessId = Environment.ProcessId;
        // A blank logs folder leaves the path empty, which turns file output off for this factory
        // even when writeToFile is true.
        LogFilePath = string.IsNullOrWhiteSpace(applicationLogsPath)
            ? string.Empty
            : Path.Combine(applicationLogsPath, $"studio-{DateTime.UtcNow:yyyyMMdd-HHmmss}-{ProcessId}.log");
    }

    public string LogFilePath { get; }

    public LogLevel MinimumLogLevel => LogFilter.MinimumLevel;

    protected ILogFilter LogFilter { get; } = new LogFilter(LogLevel.Info);

    protected int ProcessId { get; }

    /// <summary>
    /// The writer is created on first use and then reused; it is null while file output is off or
    /// there is no path.
    /// </summary>
    protected LogFileWriter? LogFileWriter
        => writeToFile && LogFilePath.Length > 0 ? logFileWriter ??= new LogFileWriter(LogFilePath) : null;

    public void SetMinimumLogLevel(LogLevel level) => LogFilter.MinimumLevel = level;

    public virtual ILogger Create(string tag)
        => new ApplicationLogger(tag, LogFilter, ProcessId, MutableApplicationLogBuffer.Instance, LogFileWriter, true);

    public void Close() => logFileWriter?.Close();
}
