namespace Melreto.Studio.ViewModels;

/// <summary>
/// Represents the outcome of an MelreTo config file export.
/// </summary>
/// <param name="IsSuccess">
/// Indicates whether the export completed successfully.
/// </param>
/// <param name="Message">
/// Optional result message.
/// </param>
/// <param name="ExportFilePath">
/// Exported file path when available.
/// </param>
internal readonly record struct ConfigExportResult(
    bool IsSuccess,
    string? Message,
    string? ExportFilePath)
{
    /// <summary>
    /// A successful export always carries a path; Failure always leaves it null.
    /// </summary>
    public static ConfigExportResult Success(string message, string exportFilePath)
    {
        return new ConfigExportResult(
            IsSuccess: true,
            Message: message,
            ExportFilePath: exportFilePath);
    }

    public static ConfigExportResult Failure(string message)
    {
        return new ConfigExportResult(
            IsSuccess: false,
            Message: message,
            ExportFilePath: null);
    }
}
