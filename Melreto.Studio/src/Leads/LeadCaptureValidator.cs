using System.Net.Mail;

namespace Melreto.Studio.Leads;

public readonly record struct LeadCaptureValidationResult(bool IsValid, string Message)
{
    public static LeadCaptureValidationResult Valid { get; } = new(true, string.Empty);
}

/// <summary>
/// Checks the sign-up form: a name, a company and a well-formed e-mail address are all required.
/// </summary>
public static class LeadCaptureValidator
{
    public static LeadCaptureValidationResult Validate(string? fullName, string? company, string? email)
    {
        if (string.IsNullOrWhiteSpace(fullName))
        {
            return new(false, "Enter your full name.");
        }

        if (string.IsNullOrWhiteSpace(company))
        {
            return new(false, "Enter your company.");
        }

        if (string.IsNullOrWhiteSpace(email))
        {
            return new(false, "Email address is required.");
        }

        return IsEmailAddress(email.Trim()) ? LeadCaptureValidationResult.Valid : new(false, "Enter a valid email address.");
    }

    /// <summary>
    /// The whole text must be the address, so "Name &lt;a@b.example&gt;" and "a@b c" are refused.
    /// </summary>
    private static bool IsEmailAddress(string email)
        => MailAddress.TryCreate(email, out var address) && string.Equals(address.Address, email, StringComparison.OrdinalIgnoreCase);
}
