namespace Melreto.Studio.Services;

/// <summary>
/// The outcome of a sign-up, sign-in or verification e-mail request. A sign-up that waits for e-mail
/// confirmation succeeds with the address to confirm; a refused resend carries the seconds to wait.
/// </summary>
internal readonly record struct LeadCaptureSubmissionResult(
    bool IsSuccess,
    string Message,
    bool RequiresEmailConfirmation,
    string EmailConfirmationAddress,
    int RetryAfterSeconds)
{
    public static LeadCaptureSubmissionResult Success(bool requiresEmailConfirmation = false, string? emailConfirmationAddress = null)
        => new(true, string.Empty, requiresEmailConfirmation, emailConfirmationAddress ?? string.Empty, 0);

    public static LeadCaptureSubmissionResult Failure(string message, int retryAfterSeconds = 0)
        => new(false, string.IsNullOrWhiteSpace(message) ? "Unable to complete the request." : message.Trim(), false, string.Empty, Math.Max(0, retryAfterSeconds));
}
