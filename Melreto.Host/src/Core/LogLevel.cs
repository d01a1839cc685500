namespace Melreto.Core;

/// <summary>
/// Severity of a log line, from the most detailed to the most severe.
/// </summary>
public enum LogLevel
{
    Verbose,
    Debug,
    Info,
    Warning,
    Error
}
