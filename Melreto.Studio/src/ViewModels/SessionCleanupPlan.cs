namespace Melreto.Studio.ViewModels;

/// <summary>
/// Describes the artifact cache cleanup action selected for a session.
/// </summary>
/// <param name="SessionIds">Retained sessions whose cache artifacts are removed.</param>
/// <param name="TotalCacheSizeBytes">Cached artifact size for the selected retained sessions.</param>
/// <param name="ProjectedCacheSizeBytes">Estimated workspace cache size after cleanup.</param>
/// <param name="MaximumCacheSizeBytes">Configured maximum workspace cache size.</param>
/// <param name="RetentionCandidateCount">All retained sessions eligible for this action.</param>
/// <param name="CacheCandidateCount">Retained sessions that currently have cached artifacts.</param>
internal sealed record SessionCleanupPlan(
    IReadOnlyList<string> SessionIds,
    long TotalCacheSizeBytes,
    long ProjectedCacheSizeBytes,
    long MaximumCacheSizeBytes,
    int RetentionCandidateCount,
    int CacheCandidateCount)
{
    /// <summary>
    /// One deletion per listed session id, so duplicate ids are counted twice.
    /// </summary>
    public int DeleteCount => SessionIds.Count;
}
