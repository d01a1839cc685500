/*
 * Submits a StudioFeedbackSubmission asynchronously and returns a FeedbackSubmissionResult.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Melreto.Studio.Services;

internal interface IStudioFeedbackService
{
    Task<FeedbackSubmissionResult> SubmitAsync(StudioFeedbackSubmission submission, CancellationToken cancellationToken = default);
}
