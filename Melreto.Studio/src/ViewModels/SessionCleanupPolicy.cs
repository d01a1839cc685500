/*
 * Builds a cleanup plan for a set of sessions and formats byte sizes for display. BuildPlan makes
 * two passes over deletable sessions, meaning those not pinned, not live and not in the optional
 * protected set. The first pass takes every such session created before the retention cutoff. The
 * second runs only if the projected cache still exceeds the cap, taking further sessions oldest
 * first until the projection fits. Both passes share one ordinal set of selected IDs, so no ID is
 * listed twice.
 */
namespace Melreto.Studio.ViewModels;

internal static class SessionCleanupPolicy
{
    public static SessionCleanupPlan BuildPlan(
        IReadOnlyList<SessionViewModel> sessions,
        int retentionDays,
        long maximumCacheBytes,
        DateTimeOffset nowUtc,
        ISet<string>? protectedSessionIds = null)
    {
        // Uses each session's own CacheSizeBytes; callers with other size figures can call the
        // candidate overload directly.
        var candidates = sessions
            .Select(session => new SessionCleanupCandidate(session, session.CacheSizeBytes))
            .ToArray();

        return BuildPlan(candidates, retentionDays, maximumCacheBytes, nowUtc, protectedSessionIds);
    }

    public static SessionCleanupPlan BuildPlan(
        IReadOnlyList<SessionCleanupCandidate> candidates,
        int retentionDays,
        long maximumCacheBytes,
        DateTimeOffset nowUtc,
        ISet<string>? protectedSessionIds = null)
    {
        candidates ??= Array.Empty<SessionCleanupCandidate>();

        // A retention of 0 or less becomes 1 day, and a negative cap becomes 0. A cap of 0 makes
        // the size pass keep deleting until the projection reaches 0 or deletable sessions run
        // out.
        var normalizedRetentionDays = Math.Max(1, retentionDays);
        var normalizedMaximumCacheBytes = Math.Max(0L, maximumCacheBytes);
        var retentionCutoffUtc = nowUtc.ToUniversalTime().AddDays(-normalizedRetentionDays);
        // Negative sizes count as 0 both here and when subtracted, so no entry can raise the total
        // or the projection.
        var totalCacheSizeBytes = candidates.Sum(candidate => Math.Max(0L, candidate.CacheSizeBytes));
        var projectedCacheSizeBytes = totalCacheSizeBytes;
        var sessionIdsToDelete = new List<string>();
        var selectedSessionIds = new HashSet<string>(StringComparer.Ordinal);

        // Ordered by creation time, with ties broken by last update. Every matched candidate is
        // deleted, so this order only fixes the order of the IDs in the plan.
        var retentionCandidates = candidates
            .Where(candidate => IsDeletable(candidate.Session, protectedSessionIds)
                && candidate.Session.CreatedUtc < retentionCutoffUtc)
            .OrderBy(candidate => candidate.Session.CreatedUtc)
            .ThenBy(candidate => candidate.Session.LastUpdatedUtc)
            .ToArray();

        foreach (var candidate in retentionCandidates)
        {
            if (!selectedSessionIds.Add(candidate.Session.SessionId))
                continue;

            sessionIdsToDelete.Add(candidate.Session.SessionId);
            projectedCacheSizeBytes = Math.Max(0L, projectedCacheSizeBytes - Math.Max(0L, candidate.CacheSizeBytes));
        }

        var cacheSizeReductionCount = 0;
        // Example: total 8 GiB, and retention removes 2 GiB, leaving 6 GiB against a 5 GiB cap.
        // The size pass then removes the oldest remaining sessions, say 0.6 GiB and then 0.7 GiB,
        // and stops at 4.7 GiB.
        if (projectedCacheSizeBytes > normalizedMaximumCacheBytes)
        {
            foreach (var candidate in candidates
                .Where(candidate => IsDeletable(candidate.Session, protectedSessionIds)
                    && candidate.CacheSizeBytes > 0
                    && !selectedSessionIds.Contains(candidate.Session.SessionId))
                .OrderBy(candidate => candidate.Session.CreatedUtc)
                .ThenBy(candidate => candidate.Session.LastUpdatedUtc))
            {
                // Checked before each removal, so the pass stops as soon as the projection is at
                // or under the cap.
                if (projectedCacheSizeBytes <= normalizedMaximumCacheBytes)
                    break;

                // Catches an ID repeated within this pass; IDs taken by the retention pass are
                // already filtered out above.
                if (!selectedSessionIds.Add(candidate.Session.SessionId))
                    continue;

                sessionIdsToDelete.Add(candidate.Session.SessionId);
                projectedCacheSizeBytes = Math.Max(0L, projectedCacheSizeBytes - candidate.CacheSizeBytes);
                cacheSizeReductionCount++;
            }
        }

        return new SessionCleanupPlan(
            sessionIdsToDelete,
            totalCacheSizeBytes,
            projectedCacheSizeBytes,
            normalizedMaximumCacheBytes,
            retentionCandidates.Length,
            cacheSizeReductionCount);
    }

    /// <summary>
    /// Uses binary units with at most one decimal in the current culture. 1,610,612,736 bytes gives
    /// "1.5 GB". Below 1 MiB the value shows as bytes, or, with minimumUnitIsKilobytes, any
    /// positive value shows as at least "1 KB" and 0 or less shows as "0 KB".
    /// </summary>
    public static string FormatByteSize(long bytes, bool minimumUnitIsKilobytes = false)
    {
        const double gib = 1024d * 1024d * 1024d;
        const double mib = 1024d * 1024d;
        const double kib = 1024d;

        if (bytes >= gib)
            return $"{bytes / gib:0.#} GB";

        if (bytes >= mib)
            return $"{bytes / mib:0.#} MB";

        if (minimumUnitIsKilobytes)
            return bytes <= 0
                ? "0 KB"
                : $"{Math.Max(1d, bytes / kib):0.#} KB";

        return $"{Math.Max(0L, bytes)} B";
    }

    private static bool IsDeletable(SessionViewModel session, ISet<string>? protectedSessionIds)
    {
        // Neither pass ever deletes a pinned or live session; a null protected set adds no further
        // protection.
        if (session.IsPinned || session.IsLive)
            return false;

        return protectedSessionIds is null || !protectedSessionIds.Contains(session.SessionId);
    }
}

internal sealed record SessionCleanupCandidate(SessionViewModel Session, long CacheSizeBytes);
