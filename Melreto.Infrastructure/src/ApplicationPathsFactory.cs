namespace Melreto.Infrastructure;

/// <summary>
/// The application's folders, created on first use.
/// </summary>
public sealed record ApplicationPaths(string ApplicationDataPath, string ApplicationLogsPath, string ApplicationTempPath) : IApplicationPaths;

public static class ApplicationPathsFactory
{
    /// <summary>
    /// Data under the user's local application data folder (XDG_DATA_HOME or ~/.local/share on
    /// Linux, ~/Library/Application Support on macOS), logs beside it and temporary files under
    /// the system temp folder.
    /// </summary>
    public static IApplicationPaths Create()
    {
        string root = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
            "Melreto",
            "Studio");
        var paths = new ApplicationPaths(
            root,
            Path.Combine(root, "logs"),
            Path.Combine(Path.GetTempPath(), "Melreto", "Studio"));
        Directory.CreateDirectory(paths.ApplicationDataPath);
        Directory.CreateDirectory(paths.ApplicationLogsPath);
        Directory.CreateDirectory(paths.ApplicationTempPath);
        return paths;
    }
}
