/*
 * Carries one feedback entry's text, tags and contact details, plus flags choosing which logs to
 * attach.
 */
namespace Melreto.Studio.Services;

internal sealed record StudioFeedbackSubmission(
    string Title,
    string Message,
    IReadOnlyList<string> FeatureTags,
    string ContactEmail,
    string ContactName,
    bool IncludeStudioLogs,
    bool IncludeMcpLogs);
