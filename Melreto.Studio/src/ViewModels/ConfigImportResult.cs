namespace Melreto.Studio.ViewModels;

/// <summary>
/// Represents the outcome of an MelreTo config file import.
/// </summary>
/// <param name="IsSuccess">
/// Indicates whether the import completed successfully.
/// </param>
/// <param name="Message">
/// Optional result message.
/// </param>
/// <param name="ImportedAppId">
/// Imported app id when available.
/// </param>
/// <param name="ImportedConfigId">
/// Imported config id when available.
/// </param>
internal readonly record struct ConfigImportResult(
    bool IsSuccess,
    string? Message,
    string? ImportedAppId,
    string? ImportedConfigId)
{
    /// <summary>
    /// Success always sets both ids; Failure always leaves them null, so callers can test IsSuccess
    /// before reading them.
    /// </summary>
    public static ConfigImportResult Success(
        string message,
        string importedAppId,
        string importedConfigId)
    {
        return new ConfigImportResult(
            IsSuccess: true,
            Message: message,
            ImportedAppId: importedAppId,
            ImportedConfigId: importedConfigId);
    }

    public static ConfigImportResult Failure(string message)
    {
        return new ConfigImportResult(
            IsSuccess: false,
            Message: message,
            ImportedAppId: null,
            ImportedConfigId: null);
    }
}
