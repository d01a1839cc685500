/*
 * Sends an analytics identify call for a signed-in account, built from the account and an optional
 * lead-capture profile. Null or unauthenticated accounts and blank user ids make no call. Every
 * string trait is trimmed and stored as an empty string rather than null. The company comes from
 * the account, falling back to the profile.
 */
using Melreto.Studio.Accounts;
using Melreto.Studio.Leads;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Melreto.Studio.Analytics;

internal static class StudioAnalyticsIdentity
{
    public static void IdentifyAccount(
        IStudioAnalyticsService analyticsService,
        AccountAuthenticationProfile? account,
        LeadCaptureProfile? profile,
        string source)
    {
        ArgumentNullException.ThrowIfNull(analyticsService);

        // Comparing with true treats a null account the same as an unauthenticated one.
        if (account?.IsAuthenticated != true)
        {
            return;
        }

        var userId = NormalizeValue(account.UserId);
        // A whitespace-only id is normalized to empty, so it also stops here.
        if (string.IsNullOrWhiteSpace(userId))
        {
            return;
        }

        var email = NormalizeEmail(account.Email);
        // With the ordinal comparer, "email" and "$email" are separate keys that hold the same
        // lowercased address.
        var traits = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["supabase_user_id"] = userId,
            ["email"] = email,
            ["$email"] = email,
            ["name"] = NormalizeValue(account.FullName),
            ["identity_source"] = NormalizeValue(source),
            ["authentication_method"] = NormalizeValue(account.AuthenticationMethod),
            ["lead_capture_source"] = "studio",
            ["lead_company"] = FirstNonEmpty(account.Company, profile?.Company),
            ["authenticated_at_utc"] = account.AuthenticatedAtUtc.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture),
            ["lead_captured"] = profile?.IsComplete ?? false,
        };

        if (profile?.IsComplete == true)
        {
            // The profile cannot be null here, because the check above passes only when it is
            // non-null.
            traits["lead_captured_at_utc"] = profile.CapturedAtUtc.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);
        }

        analyticsService.Identify(userId, traits);
    }

    private static string NormalizeEmail(string? value)
        => NormalizeValue(value).ToLowerInvariant();

    private static string NormalizeValue(string? value)
        => string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();

    /// <summary>
    /// Returns the first non-blank value, trimmed. For example, (null, " X ") gives "X", and
    /// all-blank input gives an empty string.
    /// </summary>
    private static string FirstNonEmpty(params string?[] values)
    {
        foreach (var value in values)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }
        }

        return string.Empty;
    }
}
