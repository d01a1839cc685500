namespace Melreto.Studio.ViewModels;

/// <summary>
/// One step of a bulk session delete; CurrentSessionId is null before the first session starts.
/// </summary>
internal readonly record struct DashboardBulkDeleteProgress(int CompletedCount, int TotalCount, string? CurrentSessionId);
