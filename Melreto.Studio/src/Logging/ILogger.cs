namespace Melreto.Studio.Logging;

public interface ILogger
{
    void Info(string message);

    void Warning(string message);

    void Exception(Exception exception);

    /// <summary>
    /// Records a named event with its parameters, in their given order.
    /// </summary>
    void Event(string eventName, params (string Name, object? Value)[] parameters);
}

/// <summary>
/// One named value of a structured log line.
/// </summary>
public readonly record struct LogParameter(string Name, object? Value);
