namespace Melreto.Studio.ViewModels;

/// <summary>
/// An event an analysis found, before the strongest ones are kept.
/// </summary>
internal sealed record TelemetryAnalysisCandidate(TelemetryAnalysisEventViewModel Event);

/// <summary>
/// How far a telemetry analysis has come, in steps.
/// </summary>
internal sealed record TelemetryAnalysisProgress(string StatusText, int CompletedCount, int TotalCount);
