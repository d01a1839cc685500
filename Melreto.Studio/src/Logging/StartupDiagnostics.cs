/*
 * Writes startup events as one-line text records to standard error and to a per-run log file. The
 * constructor first points the file at a temp folder. UseApplicationLogsPath later moves the file
 * to the app's logs folder and flushes any buffered lines there. A line is held in pendingLines
 * when no path is set, or when appending fails and no fallback is left, and it waits there for a
 * later flush. Every read or write of the path, fallback and buffer fields other than the
 * constructor's happens under the gate lock.
 */
using System.Globalization;
using System.Text;

namespace Melreto.Studio.Logging;

internal sealed class StartupDiagnostics
{
    /// <summary>
    /// Fixed at construction and reused in every file name, so the temp file and the application
    /// file of one run share the same suffix.
    /// </summary>
    private readonly string runId;
    private readonly object gate = new();
    private readonly List<string> pendingLines = new();
    private string? fallbackLogFilePath;
    private string? logFilePath;
    /// <summary>
    /// Set by the first TryUseFallbackLogFilePath call, so the temp path is built only once; later
    /// calls can only switch back to it.
    /// </summary>
    private bool fallbackAttempted;

    public StartupDiagnostics()
    {
        runId = DateTime.UtcNow.ToString("yyyy-MM-ddTHH-mm-ss", CultureInfo.InvariantCulture);
        // Gives early events a file target at once instead of leaving them only in the buffer.
        TryUseFallbackLogFilePath();
    }

    public string LogFilePath
    {
        get
        {
            lock (gate)
            {
                // Empty rather than null when no path is set, for example after building the temp
                // folder failed.
                return logFilePath ?? string.Empty;
            }
        }
    }

    public void UseApplicationLogsPath(string? applicationLogsPath)
    {
        // A blank path keeps the current target and only records an event.
        if (string.IsNullOrWhiteSpace(applicationLogsPath))
        {
            Event("startup_diagnostics_log_path_missing");
            return;
        }

        lock (gate)
        {
            var previousLogFilePath = logFilePath ?? string.Empty;
            logFilePath = Path.Combine(applicationLogsPath, "startup-diagnostics-" + runId + ".log");
            // Flushing before the selection event keeps buffered lines ahead of it in the new
            // file; lines already written to the temp file stay there.
            FlushPendingLines();
            // lock is reentrant, so WriteRaw taking gate again on this thread does not deadlock.
            WriteLine(
                "I",
                "startup_diagnostics_log_path_selected",
                new Dictionary<string, object?>
                {
                    ["previousLogFilePath"] = previousLogFilePath,
                    ["currentLogFilePath"] = logFilePath,
                });
        }
    }

    public void Event(string eventName, IReadOnlyDictionary<string, object?>? properties = null)
    {
        WriteLine("I", eventName, properties);
    }

    public void Warning(string eventName, IReadOnlyDictionary<string, object?>? properties = null)
    {
        WriteLine("W", eventName, properties);
    }

    public void Exception(string eventName, Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);
        WriteLine(
            "E",
            eventName,
            new Dictionary<string, object?>
            {
                ["exceptionType"] = exception.GetType().FullName,
                ["exceptionMessage"] = exception.Message,
            });
        // Appends the full exception text, with stack trace and inner exceptions, unformatted and
        // possibly spanning several lines, after the summary line.
        WriteRaw(exception.ToString());
    }

    public void UnhandledException(object? exceptionObject)
    {
        // A non-Exception object is logged only by its ToString text, and a null one as an empty
        // string.
        if (exceptionObject is Exception exception)
        {
            Exception("app_domain_unhandled_exception", exception);
            return;
        }

        WriteLine(
            "E",
            "app_domain_unhandled_non_exception",
            new Dictionary<string, object?> { ["exceptionObject"] = exceptionObject?.ToString() ?? string.Empty });
    }

    private void WriteLine(string level, string eventName, IReadOnlyDictionary<string, object?>? properties)
    {
        var line = BuildLine(level, eventName, properties);
        WriteRaw(line);
    }

    private void WriteRaw(string content)
    {
        // The console write happens outside the lock, so every line appears on standard error
        // whatever happens with the file.
        Console.Error.WriteLine(content);
        lock (gate)
        {
            if (string.IsNullOrWhiteSpace(logFilePath))
            {
                pendingLines.Add(content);
                return;
            }

            if (TryAppendLine(logFilePath, content))
            {
                return;
            }

            // When appending to the current path fails, the code switches once to the temp path
            // and writes the line there; if no switch is possible, the line goes back to the
            // buffer.
            if (TryUseFallbackLogFilePath())
            {
                TryAppendLine(logFilePath, content);
                return;
            }

            pendingLines.Add(content);
        }
    }

    private void FlushPendingLines()
    {
        if (pendingLines.Count == 0 || string.IsNullOrWhiteSpace(logFilePath))
        {
            return;
        }

        // Copying and then clearing lets a failure partway put back exactly the unwritten tail,
        // starting with the line that failed.
        var lines = pendingLines.ToArray();
        pendingLines.Clear();
        for (int i = 0; i < lines.Length; i++)
        {
            var line = lines[i];
            if (TryAppendLine(logFilePath, line))
            {
                continue;
            }

            pendingLines.AddRange(lines.Skip(i));
            // The recursive flush on the temp path ends because a second failure there makes
            // TryUseFallbackLogFilePath return false, as the fallback is then already current.
            if (TryUseFallbackLogFilePath())
            {
                FlushPendingLines();
            }

            return;
        }
    }

    private bool TryUseFallbackLogFilePath()
    {
        // After the first call this only restores the stored temp path, and it returns false if
        // there is none or it is already in use.
        if (fallbackAttempted)
        {
            if (string.IsNullOrWhiteSpace(fallbackLogFilePath) ||
                string.Equals(logFilePath, fallbackLogFilePath, StringComparison.Ordinal))
            {
                return false;
            }

            logFilePath = fallbackLogFilePath;
            return true;
        }

        fallbackAttempted = true;

        try
        {
            var tempLogFolder = Path.Combine(Path.GetTempPath(), "Melreto", "Studio", "logs");
            fallbackLogFilePath = Path.Combine(tempLogFolder, "startup-diagnostics-" + runId + ".log");
            // The path is assigned before the folder is created; if creation throws, logFilePath
            // is cleared but fallbackLogFilePath stays, so a later call can still switch to it.
            logFilePath = fallbackLogFilePath;
            Directory.CreateDirectory(tempLogFolder);
            return true;
        }
        catch
        {
            logFilePath = null;
            return false;
        }
    }

    private static bool TryAppendLine(string filePath, string content)
    {
        try
        {
            var directory = Path.GetDirectoryName(filePath);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                // Runs on every append so a removed folder is recreated; CreateDirectory does
                // nothing when the folder exists.
                Directory.CreateDirectory(directory);
            }

            File.AppendAllText(filePath, content + Environment.NewLine);
            return true;
        }
        catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException || exception is System.Security.SecurityException)
        {
            return false;
        }
    }

    private static string BuildLine(string level, string eventName, IReadOnlyDictionary<string, object?>? properties)
    {
        var builder = new StringBuilder();
        // Lines read "MM-dd HH:mm:ss.fff pid thread level AppStartup: event key=value ...", in
        // local time, unlike the UTC runId.
        builder.Append(DateTime.Now.ToString("MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture));
        builder.Append(' ');
        builder.Append(Environment.ProcessId.ToString(CultureInfo.InvariantCulture));
        builder.Append(' ');
        builder.Append(Thread.CurrentThread.ManagedThreadId.ToString(CultureInfo.InvariantCulture));
        builder.Append(' ');
        builder.Append(level);
        builder.Append(" AppStartup: ");
        builder.Append(eventName);

        if (properties is not null)
        {
            // Properties follow the dictionary's enumeration order.
            foreach (var property in properties)
            {
                builder.Append(' ');
                builder.Append(property.Key);
                builder.Append('=');
                builder.Append(FormatValue(property.Value));
            }
        }

        return builder.ToString();
    }

    private static string FormatValue(object? value)
    {
        if (value is null)
        {
            return "null";
        }

        // Quoting and escaping keep each value on one line and separable: the text a"b is written
        // as "a\"b".
        if (value is string text)
        {
            return "\"" + Escape(text) + "\"";
        }

        if (value is bool boolean)
        {
            return boolean ? "true" : "false";
        }

        // Culture-invariant, so 1.5 is written as 1.5 and never 1,5.
        return Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
    }

    private static string Escape(string text)
    {
        // Backslashes are escaped first, so the backslashes added for quotes and line breaks are
        // not doubled again.
        return text.Replace("\\", "\\\\", StringComparison.Ordinal)
            .Replace("\"", "\\\"", StringComparison.Ordinal)
            .Replace("\r", "\\r", StringComparison.Ordinal)
            .Replace("\n", "\\n", StringComparison.Ordinal);
    }
}
