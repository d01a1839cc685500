namespace Melreto.Studio.Logs;

/// <summary>
/// Closed log-list index range. FocusIndex stays within the range and points at
/// the log-scoped focused/selected entry.
/// </summary>
internal sealed record LogProbeRange
{
    /// <summary>
    /// Both ends are inclusive, so a single-entry range has StartIndex equal to EndIndex, e.g. (4,
    /// 4, 4).
    /// </summary>
    public LogProbeRange(int startIndex, int endIndex, int focusIndex)
    {
        if (startIndex < 0)
            throw new ArgumentOutOfRangeException(nameof(startIndex));
        if (endIndex < startIndex)
            throw new ArgumentOutOfRangeException(nameof(endIndex));
        // The focus must lie inside the range; this keeps Contains(FocusIndex) always true for a
        // constructed instance.
        if (focusIndex < startIndex || focusIndex > endIndex)
            throw new ArgumentOutOfRangeException(nameof(focusIndex));

        StartIndex = startIndex;
        EndIndex = endIndex;
        FocusIndex = focusIndex;
    }

    public int StartIndex
    {
        get;
    }

    public int EndIndex
    {
        get;
    }

    public int FocusIndex
    {
        get;
    }

    /// <summary>
    /// Inclusive on both ends: for (2, 5, 3), indexes 2 through 5 match and 6 does not.
    /// </summary>
    public bool Contains(int index)
        => index >= StartIndex && index <= EndIndex;
}
