using Melreto.Core;

namespace Melreto.Studio.Logging;

public interface ILogFilter
{
    LogLevel MinimumLevel { get; set; }

    bool IsEnabled(LogLevel level);
}

public sealed class LogFilter(LogLevel minimumLevel) : ILogFilter
{
    public LogLevel MinimumLevel { get; set; } = minimumLevel;

    public bool IsEnabled(LogLevel level) => level >= MinimumLevel;
}

public static class LogLevelMapper
{
    /// <summary>
    /// Maps a stored capture level name ("verbose", "Warning"...) to its level; anything else is
    /// Info.
    /// </summary>
    public static LogLevel Map(string? captureLevel)
        => Enum.TryParse(captureLevel?.Trim(), ignoreCase: true, out LogLevel level) && Enum.IsDefined(level) ? level : LogLevel.Info;
}
