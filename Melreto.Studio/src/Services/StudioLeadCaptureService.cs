/*
 * Registers, signs in and signs out studio users against a Supabase backend, and records each of
 * them as a sales lead. The public methods normalize and validate input, call the Supabase auth
 * endpoints, post the lead row, and only then save profiles to the local account and lead stores
 * and send analytics events. Every HTTP call rebuilds its settings from environment variables with
 * built-in defaults, shares one injected HttpClient, and turns failures into result objects.
 * Cancellation is the one exception that reaches callers. Changes raised by the account store are
 * forwarded through this service's own AuthenticationChanged event.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using Melreto.Studio.Analytics;
using Melreto.Studio.Accounts;
using Melreto.Studio.Leads;
using Melreto.Studio.Web;

namespace Melreto.Studio.Services;

/// <summary>
/// The account store and the lead store are kept separate, so a sign-up that still needs email
/// confirmation can save a lead without saving an authenticated account.
/// </summary>
internal sealed class StudioLeadCaptureService : IStudioLeadCaptureService
{
	private readonly IAccountAuthenticationStore accountAuthenticationStore;
	private readonly ILeadCaptureStore leadCaptureStore;
	private const string SupabaseUrlEnvironmentVariable = "MELRETO_SUPABASE_URL";
	private const string SupabasePublishableKeyEnvironmentVariable = "MELRETO_SUPABASE_PUBLISHABLE_KEY";
	private const string SupabaseAnonKeyEnvironmentVariable = "MELRETO_SUPABASE_ANON_KEY";
	private const string SupabaseLeadTableEnvironmentVariable = "MELRETO_SUPABASE_LEAD_TABLE";
	private const string SupabaseAuthRedirectUrlEnvironmentVariable = "MELRETO_SUPABASE_AUTH_REDIRECT_URL";
	private const string DefaultSupabaseUrl = "https://leads-project.example";
	private const string DefaultSupabasePublishableKey = "YOUR_SUPABASE_PUBLISHABLE_KEY";
	private const string DefaultSupabaseLeadTable = "studio_leads";
	private const string DefaultSupabaseAuthRedirectUrl = "https://app.vendor.example";
	private const string CustomerAccountsTable = "customer_accounts";
	/// <summary>
	/// Longest part of a Supabase response body that is copied into a failure message; any longer
	/// body is cut off and ends with "...".
	/// </summary>
	private const int MaximumErrorBodyLength = 500;
	/// <summary>
	/// Only the length is checked: a password of six spaces passes, because passwords are never
	/// trimmed.
	/// </summary>
	private const int MinimumPasswordLength = 6;
	/// <summary>
	/// Used as the wait after a 429 when the provider gives no delay, and also as the
	/// seconds-per-minute divisor in FormatRetryDelay.
	/// </summary>
	private const int DefaultVerificationEmailCooldownSeconds = 60;
	/// <summary>
	/// Taken from the injected shared client and used for every request; this class never disposes
	/// it.
	/// </summary>
	private readonly HttpClient httpClient;
	private readonly IStudioAnalyticsService analyticsService;

	public StudioLeadCaptureService(
		IAccountAuthenticationStore accountAuthenticationStore,
		ILeadCaptureStore leadCaptureStore,
		ISharedHttpClient sharedHttpClient,
		IStudioAnalyticsService analyticsService)
	{
		this.accountAuthenticationStore = accountAuthenticationStore ?? throw new ArgumentNullException(nameof(accountAuthenticationStore));
		this.leadCaptureStore = leadCaptureStore ?? throw new ArgumentNullException(nameof(leadCaptureStore));
		ArgumentNullException.ThrowIfNull(sharedHttpClient);
		this.analyticsService = analyticsService ?? throw new ArgumentNullException(nameof(analyticsService));
		httpClient = sharedHttpClient.HttpClient;
		// Every change in the account store is re-raised as AuthenticationChanged with this
		// service as the sender.
		this.accountAuthenticationStore.Changed += AccountAuthenticationStoreOnChanged;
	}

	public event EventHandler? AuthenticationChanged;

	/// <summary>
	/// These members pass straight through to the two stores, so they show whatever was last saved
	/// or cleared there.
	/// </summary>
	public bool HasAuthenticatedAccount => accountAuthenticationStore.HasAuthenticatedAccount;
	public AccountAuthenticationProfile? CurrentAccount => accountAuthenticationStore.Current;
	public LeadCaptureProfile? Current => leadCaptureStore.Current;

	/// <summary>
	/// Order matters: local validation, then the auth sign-up, then the lead insert, and only then
	/// any store writes. A failure at any step returns before anything is saved locally. Example: a
	/// valid form with a 5-character password stops at ValidatePassword and makes no HTTP call.
	/// </summary>
	public async Task<LeadCaptureSubmissionResult> SignUpAsync(
		string? fullName,
		string? company,
		string? email,
		string? password,
		CancellationToken cancellationToken = default)
	{
		var normalizedFullName = NormalizeRequiredValue(fullName);
		var normalizedCompany = NormalizeRequiredValue(company);
		var normalizedEmail = NormalizeEmail(email);
		var normalizedPassword = NormalizePassword(password);
		var validationResult = LeadCaptureValidator.Validate(
			normalizedFullName,
			normalizedCompany,
			normalizedEmail);
		if (!validationResult.IsValid)
		{
			return LeadCaptureSubmissionResult.Failure(validationResult.Message);
		}

		var passwordValidationResult = ValidatePassword(normalizedPassword);
		if (!passwordValidationResult.IsSuccess)
		{
			return passwordValidationResult;
		}

		var profile = new LeadCaptureProfile(
			normalizedFullName,
			normalizedCompany,
			normalizedEmail,
			DateTimeOffset.UtcNow);
		var signUpResult = await SignUpWithSupabaseAsync(profile, normalizedPassword, cancellationToken).ConfigureAwait(false);
		if (!signUpResult.IsSuccess)
		{
			return LeadCaptureSubmissionResult.Failure(signUpResult.Message);
		}

		// The lead is posted before the session is checked, so a sign-up that needs email
		// confirmation is still recorded as a lead.
		var submissionResult = await SubmitLeadToSupabaseAsync(profile, cancellationToken).ConfigureAwait(false);
		if (!submissionResult.IsSuccess)
		{
			return submissionResult;
		}

		// No access token means Supabase created the user without signing them in. Only the lead
		// profile is saved, and the result asks the UI to show the confirmation address.
		if (!signUpResult.Session.HasAuthenticatedSession)
		{
			leadCaptureStore.Save(profile);
			analyticsService.Capture(
				"studio.account_auth",
				"studio_account_registration_confirmation_required");
			analyticsService.Capture("studio.lead_capture", "studio_lead_capture_completed");
			return LeadCaptureSubmissionResult.Success(
				requiresEmailConfirmation: true,
				emailConfirmationAddress: profile.Email);
		}

		var accountProfile = CreateAccountAuthenticationProfile(signUpResult.Session, profile, authenticationMethod: "sign-up");
		accountAuthenticationStore.Save(accountProfile);
		leadCaptureStore.Save(profile);
		StudioAnalyticsIdentity.IdentifyAccount(analyticsService, accountProfile, profile, "studio");
		analyticsService.Capture("studio.account_auth", "studio_account_registration_completed");
		analyticsService.Capture("studio.lead_capture", "studio_lead_capture_completed");
		return LeadCaptureSubmissionResult.Success();
	}

	/// <summary>
	/// The form data is not validated here beyond being non-blank. The lead profile is rebuilt from
	/// the server-side account row, the session metadata or the email address before it is posted
	/// and saved.
	/// </summary>
	public async Task<LeadCaptureSubmissionResult> SignInAsync(
		string? email,
		string? password,
		CancellationToken cancellationToken = default)
	{
		var normalizedEmail = NormalizeEmail(email);
		var normalizedPassword = NormalizePassword(password);
		if (string.IsNullOrWhiteSpace(normalizedEmail) || string.IsNullOrWhiteSpace(normalizedPassword))
		{
			return LeadCaptureSubmissionResult.Failure("Email address and password are required.");
		}

		var authResult = await SignInWithSupabaseAsync(normalizedEmail, normalizedPassword, cancellationToken).ConfigureAwait(false);
		if (!authResult.IsSuccess)
		{
			return LeadCaptureSubmissionResult.Failure(authResult.Message);
		}

		// This never fails. Missing account data falls back to values taken from the email, so a
		// sign-in still succeeds when the customer_accounts calls fail.
		var profile = await CreateProfileForSignedInAccountAsync(authResult.Session, normalizedEmail, cancellationToken).ConfigureAwait(false);
		var submissionResult = await SubmitLeadToSupabaseAsync(profile, cancellationToken).ConfigureAwait(false);
		if (!submissionResult.IsSuccess)
		{
			return submissionResult;
		}

		var accountProfile = CreateAccountAuthenticationProfile(authResult.Session, profile, authenticationMethod: "sign-in");
		accountAuthenticationStore.Save(accountProfile);
		leadCaptureStore.Save(profile);
		StudioAnalyticsIdentity.IdentifyAccount(analyticsService, accountProfile, profile, "studio_sign_in");
		analyticsService.Capture("studio.account_auth", "studio_account_sign_in_completed");
		analyticsService.Capture("studio.lead_capture", "studio_lead_capture_completed");
		return LeadCaptureSubmissionResult.Success();
	}

	/// <summary>
	/// Not async: an invalid address returns a completed task holding the validation failure and
	/// makes no request.
	/// </summary>
	public Task<LeadCaptureSubmissionResult> ResendVerificationEmailAsync(
		string? email,
		CancellationToken cancellationToken = default)
	{
		var normalizedEmail = NormalizeEmail(email);
		var validationResult = ValidateEmail(normalizedEmail);
		return validationResult.IsSuccess
			? ResendVerificationEmailWithSupabaseAsync(normalizedEmail, cancellationToken)
			: Task.FromResult(validationResult);
	}

	/// <summary>
	/// Runs on the thread pool and checks cancellation before clearing, so a cancelled token leaves
	/// the account intact. Only the account store is cleared, and the saved lead profile stays.
	/// Analytics Reset runs after the sign-out event is captured, so that event still belongs to
	/// the departing identity.
	/// </summary>
	public Task SignOutAsync(CancellationToken cancellationToken = default)
	{
		return Task.Run(() =>
		{
			cancellationToken.ThrowIfCancellationRequested();
			accountAuthenticationStore.Clear();
			analyticsService.Capture("studio.account_auth", "studio_account_signed_out");
			analyticsService.Reset();
		}, cancellationToken);
	}

	private void AccountAuthenticationStoreOnChanged(object? sender, EventArgs e)
	{
		AuthenticationChanged?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>
	/// Posts to /auth/v1/signup with the redirect URL escaped into the query. A 2xx reply only
	/// needs a user id and email, because TryCreateAuthIdentity accepts a reply with no access
	/// token.
	/// </summary>
	private async Task<SupabaseAuthResult> SignUpWithSupabaseAsync(
		LeadCaptureProfile profile,
		string password,
		CancellationToken cancellationToken)
	{
		var configuration = CreateSupabaseConfiguration();
		if (!configuration.IsConfigured)
		{
			return SupabaseAuthResult.Failure("Account registration is not configured.");
		}

		var requestUri = new Uri(configuration.BaseUrl + "/auth/v1/signup?redirect_to=" + Uri.EscapeDataString(configuration.AuthRedirectUrl));
		using var request = new HttpRequestMessage(HttpMethod.Post, requestUri);
		AddSupabaseHeaders(request, configuration.PublishableKey);
		request.Content = new StringContent(
			JsonSerializer.Serialize(CreateSignUpPayload(profile, password)),
			Encoding.UTF8,
			"application/json");

		try
		{
			using var response = await httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
			var responseBody = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
			if (!response.IsSuccessStatusCode)
			{
				var failureMessage = CreateSupabaseFailureMessage("Unable to create your account.", response, responseBody);
				return SupabaseAuthResult.Failure(failureMessage);
			}
			return TryCreateAuthIdentity(responseBody, profile.Email, out var session, out var errorMessage)
				? SupabaseAuthResult.Success(session)
				: SupabaseAuthResult.Failure(errorMessage);
		}
		catch (OperationCanceledException)
		{
			// Cancellation is rethrown so callers see it; every other exception becomes a failure
			// result that carries its message.
			throw;
		}
		catch (Exception exception)
		{
			return SupabaseAuthResult.Failure("Unable to create your account: " + exception.Message);
		}
	}

	/// <summary>
	/// Uses the password grant on /auth/v1/token. TryCreateAuthSession also requires an access
	/// token, because a sign-in without a session is useless to callers.
	/// </summary>
	private async Task<SupabaseAuthResult> SignInWithSupabaseAsync(
		string email,
		string password,
		CancellationToken cancellationToken)
	{
		var configuration = CreateSupabaseConfiguration();
		if (!configuration.IsConfigured)
		{
			return SupabaseAuthResult.Failure("Account sign in is not configured.");
		}

		var requestUri = new Uri(configuration.BaseUrl + "/auth/v1/token?grant_type=password");
		using var request = new HttpRequestMessage(HttpMethod.Post, requestUri);
		AddSupabaseHeaders(request, configuration.PublishableKey);
		request.Content = new StringContent(
			JsonSerializer.Serialize(new Dictionary<string, object?>(StringComparer.Ordinal)
			{
				["email"] = email,
				["password"] = password
			}),
			Encoding.UTF8,
			"application/json");

		try
		{
			using var response = await httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
			var responseBody = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
			if (!response.IsSuccessStatusCode)
			{
				var failureMessage = CreateSupabaseFailureMessage("Unable to sign in.", response, responseBody);
				return SupabaseAuthResult.Failure(failureMessage);
			}
			return TryCreateAuthSession(responseBody, email, out var session, out var errorMessage)
				? SupabaseAuthResult.Success(session)
				: SupabaseAuthResult.Failure(errorMessage);
		}
		catch (OperationCanceledException)
		{
			throw;
		}
		catch (Exception exception)
		{
			return SupabaseAuthResult.Failure("Unable to sign in: " + exception.Message);
		}
	}

	/// <summary>
	/// A 2xx reply counts as success and its body is ignored. Non-success replies go to
	/// CreateVerificationEmailFailureResult, which handles rate limits separately.
	/// </summary>
	private async Task<LeadCaptureSubmissionResult> ResendVerificationEmailWithSupabaseAsync(
		string email,
		CancellationToken cancellationToken)
	{
		var configuration = CreateSupabaseConfiguration();
		if (!configuration.IsConfigured)
		{
			return LeadCaptureSubmissionResult.Failure("Account verification is not configured.");
		}

		var requestUri = new Uri(configuration.BaseUrl + "/auth/v1/resend?redirect_to=" + Uri.EscapeDataString(configuration.AuthRedirectUrl));
		using var request = new HttpRequestMessage(HttpMethod.Post, requestUri);
		AddSupabaseHeaders(request, configuration.PublishableKey);
		request.Content = new StringContent(
			JsonSerializer.Serialize(new Dictionary<string, object?>(StringComparer.Ordinal)
			{
				["email"] = email,
				["type"] = "signup"
			}),
			Encoding.UTF8,
			"application/json");

		try
		{
			using var response = await httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
			var responseBody = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
			return response.IsSuccessStatusCode
				? LeadCaptureSubmissionResult.Success()
				: CreateVerificationEmailFailureResult(response, responseBody);
		}
		catch (OperationCanceledException)
		{
			throw;
		}
		catch (Exception exception)
		{
			return LeadCaptureSubmissionResult.Failure("Unable to resend verification email: " + exception.Message);
		}
	}

	private async Task<LeadCaptureProfile> CreateProfileForSignedInAccountAsync(
		SupabaseAuthSession session,
		string fallbackEmail,
		CancellationToken cancellationToken)
	{
		var accountSummary = await ReadOrCreateCustomerAccountAsync(session, fallbackEmail, cancellationToken).ConfigureAwait(false);
		var email = FirstNonEmpty(session.Email, fallbackEmail);
		var fullName = FirstNonEmpty(accountSummary?.DisplayName, session.DisplayName, CreateDisplayNameFromEmail(email));
		var company = FirstNonEmpty(accountSummary?.CompanyName, session.CompanyName, CreateCompanyFromEmail(email), "Signed-in account");
		return new LeadCaptureProfile(
			fullName,
			company,
			email,
			DateTimeOffset.UtcNow);
	}

	/// <summary>
	/// Both the token and the user id are needed for the user-scoped REST calls, so either one
	/// missing returns null and makes no request. If the insert fails or returns nothing parsable,
	/// one more read is tried before giving up.
	/// </summary>
	private async Task<CustomerAccountSummary?> ReadOrCreateCustomerAccountAsync(
		SupabaseAuthSession session,
		string fallbackEmail,
		CancellationToken cancellationToken)
	{
		if (string.IsNullOrWhiteSpace(session.AccessToken) || string.IsNullOrWhiteSpace(session.UserId))
		{
			return null;
		}

		var accountSummary = await ReadCustomerAccountAsync(session, cancellationToken).ConfigureAwait(false);
		if (accountSummary != null)
		{
			return accountSummary;
		}

		accountSummary = await CreateCustomerAccountAsync(session, fallbackEmail, cancellationToken).ConfigureAwait(false);
		return accountSummary ?? await ReadCustomerAccountAsync(session, cancellationToken).ConfigureAwait(false);
	}

	/// <summary>
	/// Filters customer_accounts by owner_user_id with the user's bearer token. Any non-2xx reply,
	/// network error or bad JSON gives null rather than a failure.
	/// </summary>
	private async Task<CustomerAccountSummary?> ReadCustomerAccountAsync(
		SupabaseAuthSession session,
		CancellationToken cancellationToken)
	{
		var configuration = CreateSupabaseConfiguration();
		if (!configuration.IsConfigured)
		{
			return null;
		}

		var requestUri = new Uri($"{configuration.BaseUrl}/rest/v1/{CustomerAccountsTable}?owner_user_id=eq.{Uri.EscapeDataString(session.UserId)}&select=display_name,company_name");
		using var request = new HttpRequestMessage(HttpMethod.Get, requestUri);
		AddSupabaseHeaders(request, configuration.PublishableKey, session.AccessToken);

		try
		{
			using var response = await httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
			if (!response.IsSuccessStatusCode)
			{
				return null;
			}

			var responseBody = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
			return ParseCustomerAccountArray(responseBody);
		}
		catch (OperationCanceledException)
		{
			throw;
		}
		catch
		{
			return null;
		}
	}

	/// <summary>
	/// Builds the row from session data and email fallbacks, the same way the profile is built.
	/// time_zone is the local machine's zone id.
	/// </summary>
	private async Task<CustomerAccountSummary?> CreateCustomerAccountAsync(
		SupabaseAuthSession session,
		string fallbackEmail,
		CancellationToken cancellationToken)
	{
		var configuration = CreateSupabaseConfiguration();
		if (!configuration.IsConfigured)
		{
			return null;
		}

		var email = FirstNonEmpty(session.Email, fallbackEmail);
		var fullName = FirstNonEmpty(session.DisplayName, CreateDisplayNameFromEmail(email));
		var company = FirstNonEmpty(session.CompanyName, CreateCompanyFromEmail(email), "Signed-in account");
		var requestUri = new Uri(configuration.BaseUrl + "/rest/v1/customer_accounts?select=display_name,company_name");
		using var request = new HttpRequestMessage(HttpMethod.Post, requestUri);
		AddSupabaseHeaders(request, configuration.PublishableKey, session.AccessToken);
		// return=representation asks for the inserted row in the reply, so the insert result can
		// be parsed like a read result.
		request.Headers.TryAddWithoutValidation("Prefer", "return=representation");
		request.Content = new StringContent(
			JsonSerializer.Serialize(new Dictionary<string, object?>(StringComparer.Ordinal)
			{
				["owner_user_id"] = session.UserId,
				["display_name"] = fullName,
				["company_name"] = company,
				["time_zone"] = TimeZoneInfo.Local.Id
			}),
			Encoding.UTF8,
			"application/json");

		try
		{
			using var response = await httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
			if (!response.IsSuccessStatusCode)
			{
				return null;
			}

			var responseBody = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
			return ParseCustomerAccountArray(responseBody);
		}
		catch (OperationCanceledException)
		{
			throw;
		}
		catch
		{
			return null;
		}
	}

	/// <summary>
	/// Posts with the publishable key only and no user token. return=minimal means a 2xx reply has
	/// no body, so success returns before the body is read.
	/// </summary>
	private async Task<LeadCaptureSubmissionResult> SubmitLeadToSupabaseAsync(
		LeadCaptureProfile profile,
		CancellationToken cancellationToken)
	{
		var configuration = CreateSupabaseConfiguration();
		if (!configuration.IsConfigured)
		{
			return LeadCaptureSubmissionResult.Failure("Lead capture is not configured.");
		}

		var requestUri = new Uri(configuration.BaseUrl + "/rest/v1/" + Uri.EscapeDataString(configuration.LeadTableName));
		using var request = new HttpRequestMessage(HttpMethod.Post, requestUri);
		AddSupabaseHeaders(request, configuration.PublishableKey);
		request.Headers.TryAddWithoutValidation("Prefer", "return=minimal");
		request.Content = new StringContent(
			JsonSerializer.Serialize(CreateSupabasePayload(profile)),
			Encoding.UTF8,
			"application/json");

		try
		{
			using var response = await httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
			if (response.IsSuccessStatusCode)
			{
				return LeadCaptureSubmissionResult.Success();
			}

			var responseBody = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
			// A 409 Conflict whose body contains this code also counts as success, so the caller
			// goes on saving and capturing analytics as if the insert had just happened.
			if (response.StatusCode == System.Net.HttpStatusCode.Conflict &&
				responseBody.Contains("23505", StringComparison.Ordinal))
			{
				return LeadCaptureSubmissionResult.Success();
			}

			var failureMessage = CreateSupabaseFailureMessage("Unable to submit lead details.", response, responseBody);
			return LeadCaptureSubmissionResult.Failure(failureMessage);
		}
		catch (OperationCanceledException)
		{
			throw;
		}
		catch (Exception exception)
		{
			return LeadCaptureSubmissionResult.Failure("Unable to submit lead details: " + exception.Message);
		}
	}

	private static LeadCaptureSubmissionResult ValidatePassword(string password)
	{
		return password.Length < MinimumPasswordLength
			? LeadCaptureSubmissionResult.Failure(
				$"Password must be at least {MinimumPasswordLength} characters.")
			: LeadCaptureSubmissionResult.Success();
	}

	private static LeadCaptureSubmissionResult ValidateEmail(string email)
	{
		if (string.IsNullOrWhiteSpace(email))
		{
			return LeadCaptureSubmissionResult.Failure("Email address is required.");
		}

		try
		{
			var address = new System.Net.Mail.MailAddress(email.Trim());
			return string.Equals(address.Address, email.Trim(), StringComparison.OrdinalIgnoreCase)
				? LeadCaptureSubmissionResult.Success()
				: LeadCaptureSubmissionResult.Failure("Enter a valid email address.");
		}
		catch (FormatException)
		{
			return LeadCaptureSubmissionResult.Failure("Enter a valid email address.");
		}
	}

	/// <summary>
	/// The data object travels as user metadata. TryCreateAuthIdentity later reads display_name and
	/// company_name back from user_metadata.
	/// </summary>
	private static Dictionary<string, object?> CreateSignUpPayload(LeadCaptureProfile profile, string password)
	{
		return new Dictionary<string, object?>(StringComparer.Ordinal)
		{
			["email"] = profile.Email,
			["password"] = password,
			["data"] = new Dictionary<string, object?>(StringComparer.Ordinal)
			{
				["display_name"] = profile.FullName,
				["company_name"] = profile.Company,
				["source"] = "studio",
				["studio_version"] = Microsoft.Maui.ApplicationModel.AppInfo.Current.VersionString
			}
		};
	}

	/// <summary>
	/// The profile's email, name and company are used, not the session's own values. The token
	/// expiry may be default when the reply gave none.
	/// </summary>
	private static AccountAuthenticationProfile CreateAccountAuthenticationProfile(
		SupabaseAuthSession session,
		LeadCaptureProfile profile,
		string authenticationMethod)
	{
		return new AccountAuthenticationProfile(
			session.UserId,
			profile.Email,
			profile.FullName,
			profile.Company,
			DateTimeOffset.UtcNow,
			authenticationMethod,
			session.AccessToken,
			session.RefreshToken,
			session.AccessTokenExpiresAtUtc);
	}

	private static Dictionary<string, object?> CreateSupabasePayload(LeadCaptureProfile profile)
	{
		return new Dictionary<string, object?>(StringComparer.Ordinal)
		{
			["full_name"] = profile.FullName,
			["company"] = profile.Company,
			["email"] = profile.Email,
			["source"] = "studio",
			["studio_version"] = Microsoft.Maui.ApplicationModel.AppInfo.Current.VersionString,
			["captured_at_utc"] = profile.CapturedAtUtc.ToString("O", CultureInfo.InvariantCulture)
		};
	}

	/// <summary>
	/// Uses the trimmed body, or the reason phrase when the body is blank. Example: a 700-character
	/// body on a 400 reply gives "prefix Supabase returned 400 BadRequest: " followed by 500
	/// characters and "...".
	/// </summary>
	private static string CreateSupabaseFailureMessage(
		string prefix,
		HttpResponseMessage response,
		string responseBody)
	{
		var detail = string.IsNullOrWhiteSpace(responseBody)
			? response.ReasonPhrase
			: responseBody.Trim();
		if (detail?.Length > MaximumErrorBodyLength)
		{
			detail = detail[..MaximumErrorBodyLength] + "...";
		}

		return $"{prefix} Supabase returned {(int)response.StatusCode} {response.StatusCode}: {detail}";
	}

	/// <summary>
	/// The retry delay is taken from the parsed provider message first, then from the raw body.
	/// Only a 429 uses it, with 60 seconds when neither gives a positive number. The cooldown is
	/// also passed in the result so the UI can wait that long.
	/// </summary>
	private static LeadCaptureSubmissionResult CreateVerificationEmailFailureResult(
		HttpResponseMessage response,
		string responseBody)
	{
		var providerMessage = ReadSupabaseErrorMessage(responseBody);
		var retryAfterSeconds = ReadRetryAfterSeconds(providerMessage) ?? ReadRetryAfterSeconds(responseBody) ?? 0;
		if ((int)response.StatusCode == 429)
		{
			var cooldownSeconds = retryAfterSeconds > 0
				? retryAfterSeconds
				: DefaultVerificationEmailCooldownSeconds;
			var delayText = FormatRetryDelay(cooldownSeconds);
			return LeadCaptureSubmissionResult.Failure(
				"Verification email was requested recently. Try again in " + delayText + ".",
				cooldownSeconds);
		}

		if (!string.IsNullOrWhiteSpace(providerMessage))
		{
			return LeadCaptureSubmissionResult.Failure("Unable to resend verification email. " + providerMessage);
		}

		return LeadCaptureSubmissionResult.Failure(CreateSupabaseFailureMessage(
			"Unable to resend verification email.",
			response,
			responseBody));
	}

	/// <summary>
	/// Tries message, msg, error_description and error in that order and returns the first
	/// non-blank one. A body that is not JSON comes back as trimmed text. JSON without these keys,
	/// or JSON that is not an object, gives null.
	/// </summary>
	private static string? ReadSupabaseErrorMessage(string responseBody)
	{
		if (string.IsNullOrWhiteSpace(responseBody))
		{
			return null;
		}

		try
		{
			using var document = JsonDocument.Parse(responseBody);
			var root = document.RootElement;
			foreach (var propertyName in new[] { "message", "msg", "error_description", "error" })
			{
				var value = ReadString(root, propertyName);
				if (!string.IsNullOrWhiteSpace(value))
				{
					return value.Trim();
				}
			}
		}
		catch (JsonException)
		{
			var trimmedBody = responseBody.Trim();
			return trimmedBody.Length == 0 ? null : trimmedBody;
		}

		return null;
	}

	/// <summary>
	/// Matches "after N seconds" or "in N second(s)" in any case. Example: "only request this after
	/// 37 seconds" gives 37. Zero, no match or an int overflow gives null.
	/// </summary>
	private static int? ReadRetryAfterSeconds(string? message)
	{
		if (string.IsNullOrWhiteSpace(message))
		{
			return null;
		}

		var match = System.Text.RegularExpressions.Regex.Match(
			message,
			@"(?:after|in)\s+(?<seconds>\d+)\s+seconds?",
			System.Text.RegularExpressions.RegexOptions.IgnoreCase);
		return match.Success && int.TryParse(match.Groups["seconds"].Value, out var seconds) && seconds > 0
			? seconds
			: null;
	}

	/// <summary>
	/// Values below 1 are raised to 1. Examples: 0 gives "1 second", 45 gives "45 seconds", 120
	/// gives "2 minutes", 90 gives "1m 30s".
	/// </summary>
	private static string FormatRetryDelay(int seconds)
	{
		var safeSeconds = Math.Max(1, seconds);
		if (safeSeconds < DefaultVerificationEmailCooldownSeconds)
		{
			return $"{safeSeconds} {(safeSeconds == 1 ? "second" : "seconds")}";
		}

		var minutes = safeSeconds / DefaultVerificationEmailCooldownSeconds;
		var remainingSeconds = safeSeconds % DefaultVerificationEmailCooldownSeconds;
		if (remainingSeconds == 0)
		{
			return $"{minutes} {(minutes == 1 ? "minute" : "minutes")}";
		}

		return $"{minutes}m {remainingSeconds}s";
	}

	/// <summary>
	/// Adds a single rule to TryCreateAuthIdentity: the access token must not be blank. Otherwise
	/// the session stays Empty and a sign-in specific error is returned.
	/// </summary>
	private static bool TryCreateAuthSession(
		string responseBody,
		string fallbackEmail,
		out SupabaseAuthSession session,
		out string errorMessage)
	{
		session = SupabaseAuthSession.Empty;
		errorMessage = string.Empty;
		if (!TryCreateAuthIdentity(responseBody, fallbackEmail, out var parsedSession, out errorMessage))
		{
			return false;
		}

		if (!string.IsNullOrWhiteSpace(parsedSession.AccessToken))
		{
			session = parsedSession;
			return true;
		}

		errorMessage = "Supabase sign in did not return an authenticated session.";
		return false;
	}

	/// <summary>
	/// A reply that holds a "user" object is read from that object; otherwise the root itself is
	/// taken as the user. Tokens and expiry are always read from the root. Success needs only a
	/// user id and an email, and the email falls back to the address that was submitted.
	/// </summary>
	private static bool TryCreateAuthIdentity(
		string responseBody,
		string fallbackEmail,
		out SupabaseAuthSession session,
		out string errorMessage)
	{
		session = SupabaseAuthSession.Empty;
		errorMessage = string.Empty;

		try
		{
			using var document = JsonDocument.Parse(responseBody);
			var root = document.RootElement;
			var userElement = root.TryGetProperty("user", out var userProperty) && userProperty.ValueKind == JsonValueKind.Object
				? userProperty
				: root;
			var accessToken = ReadString(root, "access_token");
			var refreshToken = ReadString(root, "refresh_token");
			var accessTokenExpiresAtUtc = ReadAccessTokenExpiresAtUtc(root);
			var userId = ReadString(userElement, "id");
			var email = FirstNonEmpty(ReadString(userElement, "email"), fallbackEmail);
			var metadata = userElement.TryGetProperty("user_metadata", out var metadataElement) && metadataElement.ValueKind == JsonValueKind.Object
				? metadataElement
				: default;
			session = new SupabaseAuthSession(
				accessToken,
				userId,
				email,
				ReadString(metadata, "display_name"),
				ReadString(metadata, "company_name"),
				refreshToken,
				accessTokenExpiresAtUtc);
			if (!string.IsNullOrWhiteSpace(userId) && !string.IsNullOrWhiteSpace(email))
			{
				return true;
			}

			errorMessage = "Supabase did not return account identity details.";
			return false;
		}
		catch (JsonException exception)
		{
			errorMessage = "Unable to read Supabase account response: " + exception.Message;
			return false;
		}
	}

	/// <summary>
	/// Uses the first element of a non-empty array, or the root when it is not an array. An empty
	/// array stays an array, fails the object check and gives null.
	/// </summary>
	private static CustomerAccountSummary? ParseCustomerAccountArray(string responseBody)
	{
		if (string.IsNullOrWhiteSpace(responseBody))
		{
			return null;
		}

		try
		{
			using var document = JsonDocument.Parse(responseBody);
			var root = document.RootElement;
			var element = root.ValueKind == JsonValueKind.Array && root.GetArrayLength() > 0
				? root[0]
				: root;
			if (element.ValueKind != JsonValueKind.Object)
			{
				return null;
			}

			return new CustomerAccountSummary(
				ReadString(element, "display_name"),
				ReadString(element, "company_name"));
		}
		catch (JsonException)
		{
			return null;
		}
	}

	/// <summary>
	/// The apikey header always carries the publishable key. The bearer token is the user's access
	/// token when one is given, and the publishable key otherwise.
	/// </summary>
	private static void AddSupabaseHeaders(
		HttpRequestMessage request,
		string publishableKey,
		string? accessToken = null)
	{
		request.Headers.TryAddWithoutValidation("apikey", publishableKey);
		request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(
			"Bearer",
			FirstNonEmpty(accessToken, publishableKey));
	}

	/// <summary>
	/// Environment variables are read on every call, so changes take effect on the next request.
	/// The key comes from the publishable variable, then the anon variable, then the default. Blank
	/// values count as missing.
	/// </summary>
	private static SupabaseConfiguration CreateSupabaseConfiguration()
	{
		var baseUrl = NormalizeBaseUrl(Environment.GetEnvironmentVariable(SupabaseUrlEnvironmentVariable));
		var publishableKey = FirstNonEmpty(
			Environment.GetEnvironmentVariable(SupabasePublishableKeyEnvironmentVariable),
			Environment.GetEnvironmentVariable(SupabaseAnonKeyEnvironmentVariable),
			DefaultSupabasePublishableKey);
		var leadTable = FirstNonEmpty(
			Environment.GetEnvironmentVariable(SupabaseLeadTableEnvironmentVariable),
			DefaultSupabaseLeadTable);
		var authRedirectUrl = FirstNonEmpty(
			Environment.GetEnvironmentVariable(SupabaseAuthRedirectUrlEnvironmentVariable),
			DefaultSupabaseAuthRedirectUrl);

		return new SupabaseConfiguration(baseUrl, publishableKey, leadTable, authRedirectUrl);
	}

	private static string NormalizeBaseUrl(string? value)
	{
		return FirstNonEmpty(value, DefaultSupabaseUrl)?.TrimEnd('/') ?? string.Empty;
	}

	private static string NormalizeRequiredValue(string? value)
	{
		return string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();
	}

	/// <summary>
	/// Trims and lower-cases the address with the invariant culture, so addresses that differ only
	/// in case are sent and stored the same way.
	/// </summary>
	private static string NormalizeEmail(string? value)
	{
		return NormalizeRequiredValue(value).ToLowerInvariant();
	}

	private static string NormalizePassword(string? value)
	{
		return value ?? string.Empty;
	}

	/// <summary>
	/// Returns a trimmed string, or empty when the element is not an object, the property is
	/// missing, or its value is not a JSON string such as a number or null.
	/// </summary>
	private static string ReadString(JsonElement element, string propertyName)
	{
		return element.ValueKind == JsonValueKind.Object &&
			element.TryGetProperty(propertyName, out var property) &&
			property.ValueKind == JsonValueKind.String
			? NormalizeRequiredValue(property.GetString())
			: string.Empty;
	}

	/// <summary>
	/// An absolute expires_at in Unix seconds is preferred. Otherwise a relative expires_in is
	/// added to the current time, so expires_in 3600 gives now plus one hour. With neither,
	/// default(DateTimeOffset) is returned.
	/// </summary>
	private static DateTimeOffset ReadAccessTokenExpiresAtUtc(JsonElement element)
	{
		if (element.ValueKind != JsonValueKind.Object)
		{
			return default;
		}

		if (element.TryGetProperty("expires_at", out var expiresAtProperty) &&
			expiresAtProperty.ValueKind == JsonValueKind.Number &&
			expiresAtProperty.TryGetInt64(out var expiresAtEpochSeconds) &&
			expiresAtEpochSeconds > 0)
		{
			return DateTimeOffset.FromUnixTimeSeconds(expiresAtEpochSeconds);
		}

		if (element.TryGetProperty("expires_in", out var expiresInProperty) &&
			expiresInProperty.ValueKind == JsonValueKind.Number &&
			expiresInProperty.TryGetInt64(out var expiresInSeconds) &&
			expiresInSeconds > 0)
		{
			return DateTimeOffset.UtcNow.AddSeconds(expiresInSeconds);
		}

		return default;
	}

	private static string CreateDisplayNameFromEmail(string email)
	{
		var localPart = email.Split('@', 2)[0];
		return string.IsNullOrWhiteSpace(localPart) ? "Melreto user" : localPart.Trim();
	}

	private static string CreateCompanyFromEmail(string email)
	{
		var parts = email.Split('@', 2);
		if (parts.Length != 2 || string.IsNullOrWhiteSpace(parts[1]))
		{
			return string.Empty;
		}

		var domain = parts[1].Split('.', 2)[0];
		return string.IsNullOrWhiteSpace(domain) ? string.Empty : domain.Trim();
	}

	/// <summary>
	/// Returns the first value that is not null or whitespace, trimmed, or an empty string when
	/// there is none. Callers depend on it never returning null.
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
