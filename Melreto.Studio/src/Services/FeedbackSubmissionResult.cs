/*
 * Carries a feedback submission outcome: Failure trims its message or uses a fixed default when
 * blank, and Success has an empty message.
 */
namespace Melreto.Studio.Services;

internal readonly record struct FeedbackSubmissionResult(bool IsSuccess, string Message)
{
    public static FeedbackSubmissionResult Success() => new(true, string.Empty);

    public static FeedbackSubmissionResult Failure(string message)
        => new(false, string.IsNullOrWhiteSpace(message) ? "Unable to submit feedback." : message.Trim());
}
