/*
 * Exposes account sign-up, sign-in, verification email resend and sign-out, the current account
 * and lead profile, and an AuthenticationChanged event for subscribers.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Melreto.Studio.Services;

internal interface IStudioLeadCaptureService
{
    event EventHandler AuthenticationChanged;

    bool HasAuthenticatedAccount { get; }
    Melreto.Studio.Accounts.AccountAuthenticationProfile CurrentAccount { get; }
    Leads.LeadCaptureProfile Current { get; }
    Task<LeadCaptureSubmissionResult> SignUpAsync(
        string fullName,
        string company,
        string email,
        string password,
        CancellationToken cancellationToken = default);
    Task<LeadCaptureSubmissionResult> SignInAsync(
        string email,
        string password,
        CancellationToken cancellationToken = default);
    Task<LeadCaptureSubmissionResult> ResendVerificationEmailAsync(
        string email,
        CancellationToken cancellationToken = default);
    /// <summary>
    /// Unlike the other three operations, sign-out returns a plain Task with no result object, so
    /// it reports no outcome value.
    /// </summary>
    Task SignOutAsync(CancellationToken cancellationToken = default);
}
