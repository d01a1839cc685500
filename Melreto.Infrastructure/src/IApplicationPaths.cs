namespace Melreto.Infrastructure;

/// <summary>
/// The folders the application keeps its data, logs and temporary files in.
/// </summary>
public interface IApplicationPaths
{
    string ApplicationDataPath { get; }

    string ApplicationLogsPath { get; }

    string ApplicationTempPath { get; }
}
