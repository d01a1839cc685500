namespace Melreto.Host;

/// <summary>
/// Trimming a session's timeline either removes the selected range or keeps only it.
/// </summary>
public enum SessionTimelineTrimMode
{
    RemoveSelected,
    KeepSelected
}

/// <summary>
/// The outcome of extracting part of a session into a new one.
/// </summary>
public sealed record SessionExtractionResult(bool IsSuccess, string Message, AppSessionSnapshot? ExtractedSession)
{
    public static SessionExtractionResult Success(AppSessionSnapshot extractedSession, string message) => new(true, message, extractedSession);

    public static SessionExtractionResult Failure(string message) => new(false, message, null);
}

/// <summary>
/// The outcome of importing a session archive.
/// </summary>
public sealed record SessionImportResult(bool IsSuccess, string Message, AppSessionSnapshot? ImportedSession)
{
    public static SessionImportResult Success(AppSessionSnapshot importedSession, string message) => new(true, message, importedSession);

    public static SessionImportResult Failure(string message) => new(false, message, null);
}

/// <summary>
/// What the user chose in the telemetry analysis event dialog.
/// </summary>
public enum TelemetryAnalysisEventDialogAction
{
    Close,
    CreateAnnotation
}
