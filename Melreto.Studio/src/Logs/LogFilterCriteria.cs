namespace Melreto.Studio.Logs;

/// <summary>
/// Filters of a log feed: keyword, comma-separated tag terms, minimum priority and a time window
/// measured from the start of the session. Null or blank values filter nothing.
/// </summary>
internal sealed record LogFilterCriteria
{
    public static LogFilterCriteria None { get; } = new();

    public string? Keyword { get; init; }

    public string TagsQuery { get; init; } = string.Empty;

    public LogPriority? MinimumPriority { get; init; }

    public TimeSpan? StartOffset { get; init; }

    public TimeSpan? EndOffset { get; init; }

    public bool HasAnyFilter =>
        !string.IsNullOrWhiteSpace(Keyword)
        || !string.IsNullOrWhiteSpace(TagsQuery)
        || MinimumPriority.HasValue
        || StartOffset.HasValue
        || EndOffset.HasValue;
}
