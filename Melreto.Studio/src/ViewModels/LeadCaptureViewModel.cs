/*
 * Runs an account sign-up and sign-in sheet. It holds the form fields and the current mode, and
 * derives button text, enablement and profile strings from them and from the lead capture
 * service's current account and stored lead. It calls the service to sign up, sign in, resend the
 * verification email and sign out. RefreshAuthenticationState sets IsCaptureRequired from the
 * service's account state. It runs at construction, after submit and sign-out, and on the
 * service's AuthenticationChanged event through the UI dispatcher. WaitForCaptureAsync hands out a
 * task that SubmitAsync completes once an account is authenticated, while a cancellable background
 * countdown throttles resends.
 */
using Melreto.Host;
using Melreto.Studio.Leads;
using Melreto.Studio.Mvvm;
using Melreto.Studio.Services;
using Melreto.Studio.Utilities;

namespace Melreto.Studio.ViewModels;

internal sealed class LeadCaptureViewModel : BaseViewModel
{
    /// <summary>
    /// Used as the cooldown after a submit that needs email confirmation and after a successful
    /// resend. FormatRetryDelay also uses it as the number of seconds per minute.
    /// </summary>
    private const int DefaultVerificationEmailCooldownSeconds = 60;

    private readonly IStudioLeadCaptureService leadCaptureService;
    /// <summary>
    /// Shared by every WaitForCaptureAsync caller while capture is required. It is created lazily
    /// and then completed and cleared by SubmitAsync once an account is authenticated.
    /// </summary>
    private TaskCompletionSource? captureCompletionSource;
    /// <summary>
    /// Belongs to the countdown currently running. Each new cooldown cancels and replaces it, so
    /// only the latest countdown keeps updating VerificationEmailCooldownSeconds.
    /// </summary>
    private CancellationTokenSource? verificationEmailCooldownCancellation;
    private string fullName = string.Empty;
    private string company = string.Empty;
    private string email = string.Empty;
    private string password = string.Empty;
    private string confirmPassword = string.Empty;
    /// <summary>
    /// The sheet opens in sign-up mode. SubmitAsync (when confirmation is required) and
    /// SignOutAsync switch it to sign-in.
    /// </summary>
    private bool isSignUpMode = true;
    private bool isBusy;
    private bool isSigningOut;
    private bool isResendingVerificationEmail;
    /// <summary>
    /// Seconds left before a resend is allowed; zero means no cooldown is active.
    /// </summary>
    private int verificationEmailCooldownSeconds;
    private bool isCaptureRequired;
    private string errorMessage = string.Empty;

    public LeadCaptureViewModel(IStudioLeadCaptureService leadCaptureService)
    {
        this.leadCaptureService = leadCaptureService ?? throw new ArgumentNullException(nameof(leadCaptureService));
        // The service may raise this event from any thread, so the handler marshals the refresh
        // through UiDispatcher.
        this.leadCaptureService.AuthenticationChanged += this.LeadCaptureServiceOnAuthenticationChanged;
        // Prefills name, company and email from the stored lead, if there is one, before the first
        // authentication refresh.
        this.ApplyStoredLeadDefaults();
        this.RefreshAuthenticationState();
    }

    public event EventHandler<LeadCaptureEmailConfirmationRequestedEventArgs>? EmailConfirmationRequested;

    public string FullName
    {
        get => this.fullName;
        set
        {
            // Each setter in this class returns early on an equal value, so it raises no
            // notifications. Otherwise it notifies every derived property that reads the field,
            // then the property itself, so bindings stay current without extra bookkeeping.
            if (string.Equals(this.fullName, value, StringComparison.Ordinal))
            {
                return;
            }

            this.fullName = value;
            this.OnPropertyChanged(nameof(this.CanSubmit));
            this.OnPropertyChanged(nameof(this.ModeFooterText));
            this.OnPropertyChanged(nameof(this.ProfileDisplayName));
            this.OnPropertyChanged(nameof(this.ProfileInitials));
            this.OnPropertyChanged(nameof(this.FullName));
        }
    }

    public string Company
    {
        get => this.company;
        set
        {
            if (string.Equals(this.company, value, StringComparison.Ordinal))
            {
                return;
            }

            this.company = value;
            this.OnPropertyChanged(nameof(this.CanSubmit));
            this.OnPropertyChanged(nameof(this.ModeFooterText));
            this.OnPropertyChanged(nameof(this.ProfileCompany));
            this.OnPropertyChanged(nameof(this.Company));
        }
    }

    public string Email
    {
        get => this.email;
        set
        {
            if (string.Equals(this.email, value, StringComparison.Ordinal))
            {
                return;
            }

            this.email = value;
            this.OnPropertyChanged(nameof(this.CanSubmit));
            this.OnPropertyChanged(nameof(this.CanResendVerificationEmail));
            this.OnPropertyChanged(nameof(this.ProfileEmail));
            this.OnPropertyChanged(nameof(this.ProfileInitials));
            this.OnPropertyChanged(nameof(this.Email));
        }
    }

    public string Password
    {
        get => this.password;
        set
        {
            if (string.Equals(this.password, value, StringComparison.Ordinal))
            {
                return;
            }

            this.password = value;
            this.OnPropertyChanged(nameof(this.CanSubmit));
            this.OnPropertyChanged(nameof(this.Password));
        }
    }

    public string ConfirmPassword
    {
        get => this.confirmPassword;
        set
        {
            if (string.Equals(this.confirmPassword, value, StringComparison.Ordinal))
            {
                return;
            }

            this.confirmPassword = value;
            this.OnPropertyChanged(nameof(this.CanSubmit));
            this.OnPropertyChanged(nameof(this.ConfirmPassword));
        }
    }

    public bool IsSignUpMode
    {
        get => this.isSignUpMode;
        private set
        {
            if (this.isSignUpMode == value)
            {
                return;
            }

            this.isSignUpMode = value;
            this.OnPropertyChanged(nameof(this.CanSubmit));
            this.OnPropertyChanged(nameof(this.CanResendVerificationEmail));
            this.OnPropertyChanged(nameof(this.SubmitButtonText));
            this.OnPropertyChanged(nameof(this.SheetTitle));
            this.OnPropertyChanged(nameof(this.SheetSubtitle));
            this.OnPropertyChanged(nameof(this.SheetIconGlyph));
            this.OnPropertyChanged(nameof(this.ModeFooterText));
            this.OnPropertyChanged(nameof(this.IsSignInMode));
            this.OnPropertyChanged(nameof(this.IsSignUpMode));
        }
    }

    public bool IsBusy
    {
        get => this.isBusy;
        // Set around SubmitAsync and SignOutAsync. While it is true, submit, resend, sign-out,
        // portal access and mode switching are all refused.
        private set
        {
            if (this.isBusy == value)
            {
                return;
            }

            this.isBusy = value;
            this.OnPropertyChanged(nameof(this.CanSubmit));
            this.OnPropertyChanged(nameof(this.CanResendVerificationEmail));
            this.OnPropertyChanged(nameof(this.SubmitButtonText));
            this.OnPropertyChanged(nameof(this.CanSignOut));
            this.OnPropertyChanged(nameof(this.CanOpenAccountPortal));
            this.OnPropertyChanged(nameof(this.IsBusy));
        }
    }

    public bool IsSigningOut
    {
        get => this.isSigningOut;
        private set
        {
            if (this.isSigningOut == value)
            {
                return;
            }

            this.isSigningOut = value;
            this.OnPropertyChanged(nameof(this.CanSignOut));
            this.OnPropertyChanged(nameof(this.IsSigningOut));
        }
    }

    public bool IsResendingVerificationEmail
    {
        get => this.isResendingVerificationEmail;
        private set
        {
            if (this.isResendingVerificationEmail == value)
            {
                return;
            }

            this.isResendingVerificationEmail = value;
            this.OnPropertyChanged(nameof(this.CanSubmit));
            this.OnPropertyChanged(nameof(this.CanResendVerificationEmail));
            this.OnPropertyChanged(nameof(this.ResendVerificationButtonText));
            this.OnPropertyChanged(nameof(this.IsResendingVerificationEmail));
        }
    }

    public int VerificationEmailCooldownSeconds
    {
        get => this.verificationEmailCooldownSeconds;
        private set
        {
            if (this.verificationEmailCooldownSeconds == value)
            {
                return;
            }

            this.verificationEmailCooldownSeconds = value;
            this.OnPropertyChanged(nameof(this.CanResendVerificationEmail));
            this.OnPropertyChanged(nameof(this.ResendVerificationButtonText));
            this.OnPropertyChanged(nameof(this.VerificationEmailCooldownSeconds));
        }
    }

    public string ErrorMessage
    {
        get => this.errorMessage;
        private set
        {
            if (string.Equals(this.errorMessage, value, StringComparison.Ordinal))
            {
                return;
            }

            this.errorMessage = value;
            this.OnPropertyChanged(nameof(this.HasError));
            this.OnPropertyChanged(nameof(this.ErrorMessage));
        }
    }

    public bool IsCaptureRequired
    {
        get => this.isCaptureRequired;
        // Changes here come only from RefreshAuthenticationState. A change notifies every
        // account-dependent profile property, because those read live service state rather than
        // cached fields.
        private set
        {
            if (this.isCaptureRequired == value)
            {
                return;
            }

            this.isCaptureRequired = value;
            this.OnPropertyChanged(nameof(this.HasAuthenticatedAccount));
            this.OnPropertyChanged(nameof(this.CanSignOut));
            this.OnPropertyChanged(nameof(this.CanOpenAccountPortal));
            this.OnPropertyChanged(nameof(this.AuthenticatedAccountDisplay));
            this.OnPropertyChanged(nameof(this.ProfileStatusDisplay));
            this.OnPropertyChanged(nameof(this.ProfileDisplayName));
            this.OnPropertyChanged(nameof(this.ProfileInitials));
            this.OnPropertyChanged(nameof(this.AuthenticatedEmail));
            this.OnPropertyChanged(nameof(this.ProfileCompany));
            this.OnPropertyChanged(nameof(this.ProfileEmail));
            this.OnPropertyChanged(nameof(this.ProfileAccountId));
            this.OnPropertyChanged(nameof(this.ProfileAuthenticationMethod));
            this.OnPropertyChanged(nameof(this.ProfileAuthenticatedAtDisplay));
            this.OnPropertyChanged(nameof(this.ProfileLeadCapturedAtDisplay));
            this.OnPropertyChanged(nameof(this.IsCaptureRequired));
        }
    }

    public bool HasError => !string.IsNullOrWhiteSpace(this.ErrorMessage);
    public bool IsSignInMode => !this.IsSignUpMode;
    /// <summary>
    /// Reads the service each time instead of a cached field, so its notifications come from
    /// RefreshAuthenticationState and the IsCaptureRequired setter.
    /// </summary>
    public bool HasAuthenticatedAccount => this.leadCaptureService.HasAuthenticatedAccount;
    public string AuthenticatedEmail => this.leadCaptureService.CurrentAccount?.Email ?? string.Empty;
    public bool CanSignOut => this.HasAuthenticatedAccount && !this.IsBusy;
    public bool CanOpenAccountPortal => this.HasAuthenticatedAccount && !this.IsBusy;
    /// <summary>
    /// A resend needs sign-in mode, no submit or resend in flight, an elapsed cooldown and a
    /// non-blank email address.
    /// </summary>
    public bool CanResendVerificationEmail =>
        this.IsSignInMode &&
        !this.IsBusy &&
        !this.IsResendingVerificationEmail &&
        this.VerificationEmailCooldownSeconds <= 0 &&
        !string.IsNullOrWhiteSpace(this.Email);

    public string AuthenticatedAccountDisplay
    {
        get
        {
            if (!this.HasAuthenticatedAccount)
            {
                return "Not signed in";
            }

            return string.IsNullOrWhiteSpace(this.AuthenticatedEmail)
                ? "Signed in"
                : $"Signed in as {this.AuthenticatedEmail}";
        }
    }

    public string ProfileStatusDisplay => this.HasAuthenticatedAccount ? "Signed in" : "Signed out";
    /// <summary>
    /// Each profile value prefers the authenticated account, then the stored lead, then the typed
    /// field, then a placeholder. FirstNonEmpty skips blank entries and trims the one it picks, so
    /// an account name of "  " and a lead name of " Dev Team " yield "Dev Team".
    /// </summary>
    public string ProfileDisplayName => FirstNonEmpty(
        this.leadCaptureService.CurrentAccount?.FullName,
        this.leadCaptureService.Current?.FullName,
        this.FullName,
        this.HasAuthenticatedAccount ? "Melreto user" : "Not signed in");
    /// <summary>
    /// Initials come from the chosen display name and fall back to the profile email only when the
    /// name has no words.
    /// </summary>
    public string ProfileInitials => BuildInitials(this.ProfileDisplayName, this.ProfileEmail);
    public string ProfileCompany => FirstNonEmpty(
        this.leadCaptureService.CurrentAccount?.Company,
        this.leadCaptureService.Current?.Company,
        this.Company,
        "No company recorded");
    public string ProfileEmail => FirstNonEmpty(
        this.leadCaptureService.CurrentAccount?.Email,
        this.leadCaptureService.Current?.Email,
        this.Email,
        "No email recorded");
    /// <summary>
    /// Only the authenticated account supplies an ID; there is no lead or form fallback.
    /// </summary>
    public string ProfileAccountId => FirstNonEmpty(
        this.leadCaptureService.CurrentAccount?.UserId,
        "No account ID available");
    public string ProfileAuthenticationMethod => FormatAuthenticationMethod(this.leadCaptureService.CurrentAccount?.AuthenticationMethod);
    public string ProfileAuthenticatedAtDisplay =>
        FormatTimestamp(this.leadCaptureService.CurrentAccount?.AuthenticatedAtUtc, "No sign-in timestamp available");
    public string ProfileLeadCapturedAtDisplay =>
        FormatTimestamp(this.leadCaptureService.Current?.CapturedAtUtc, "No registration timestamp available");

    /// <summary>
    /// Sign-in needs only email and password, while sign-up also needs name, company and
    /// confirmation. Whether the passwords match is checked in SubmitAsync, not here.
    /// </summary>
    public bool CanSubmit =>
        !this.IsBusy &&
        !this.IsResendingVerificationEmail &&
        !string.IsNullOrWhiteSpace(this.Email) &&
        !string.IsNullOrWhiteSpace(this.Password) &&
        (!this.IsSignUpMode || (!string.IsNullOrWhiteSpace(this.FullName) &&
                                         !string.IsNullOrWhiteSpace(this.Company) &&
                                         !string.IsNullOrWhiteSpace(this.ConfirmPassword)));

    public string SheetTitle => this.IsSignUpMode
        ? "Create your Melreto account"
        : "Sign in to Melreto";

    public string SheetSubtitle => this.IsSignUpMode
        ? "Create an account to unlock Studio, MCP tools, and your saved profile on this machine."
        : "Sign in to unlock Studio, restore your profile, and keep MCP tools tied to your account.";

    public string SheetIconGlyph => this.IsSignUpMode ? "\uE4D0" : "\uE428";

    public string ModeFooterText => this.IsSignUpMode
        ? "Your account keeps Studio access and profile details connected across installs."
        : "Sign in verifies your account and unlocks Studio on this machine.";

    public string SubmitButtonText => this.IsBusy
        ? (this.IsSignUpMode ? "Creating..." : "Signing in...")
        : (this.IsSignUpMode ? "Create account" : "Sign in");

    /// <summary>
    /// While a cooldown is running the countdown is shown, so 75 seconds reads "Resend in 1m 15s".
    /// </summary>
    public string ResendVerificationButtonText => this.IsResendingVerificationEmail
        ? "Sending..."
        : this.VerificationEmailCooldownSeconds <= 0
            ? "Resend verification email"
            : $"Resend in {FormatRetryDelay(this.VerificationEmailCooldownSeconds)}";

    /// <summary>
    /// Mode switches are ignored while busy so the form cannot change under a running request. A
    /// switch also clears any stale error.
    /// </summary>
    public void ShowSignUpMode()
    {
        if (this.IsBusy)
        {
            return;
        }

        this.ErrorMessage = string.Empty;
        this.IsSignUpMode = true;
    }

    public void ShowSignInMode()
    {
        if (this.IsBusy)
        {
            return;
        }

        this.ErrorMessage = string.Empty;
        this.IsSignUpMode = false;
    }

    /// <summary>
    /// Returns an already-completed task when an account is authenticated. Otherwise every caller
    /// shares one task, and RunContinuationsAsynchronously keeps their continuations from running
    /// inline inside SubmitAsync's TrySetResult call.
    /// </summary>
    public Task WaitForCaptureAsync()
    {
        if (!this.IsCaptureRequired)
        {
            return Task.CompletedTask;
        }

        this.captureCompletionSource ??= new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        return this.captureCompletionSource.Task;
    }

    public async Task SubmitAsync()
    {
        if (!this.CanSubmit)
        {
            // The message lists the fields the current mode requires.
            this.ErrorMessage = this.IsSignUpMode
                ? "Full name, company, email, password, and password confirmation are required."
                : "Email address and password are required.";
            return;
        }

        // Runs after CanSubmit, so blank fields report the missing-fields message before any
        // mismatch message.
        if (this.IsSignUpMode &&
            !string.Equals(this.Password, this.ConfirmPassword, StringComparison.Ordinal))
        {
            this.ErrorMessage = "Passwords must match.";
            return;
        }

        // Set before the first await so that a second SubmitAsync call, or a mode switch, is
        // refused until the finally block clears it.
        this.IsBusy = true;
        this.ErrorMessage = string.Empty;

        try
        {
            var result = this.IsSignUpMode
                ? await this.leadCaptureService.SignUpAsync(this.FullName, this.Company, this.Email, this.Password)
                : await this.leadCaptureService.SignInAsync(this.Email, this.Password);
            if (!result.IsSuccess)
            {
                this.ErrorMessage = result.Message;
                return;
            }

            // Switching to sign-in mode is what makes the resend button usable, since
            // CanResendVerificationEmail requires it. The cooldown keeps the email that was just
            // sent from being requested again at once.
            if (result.RequiresEmailConfirmation)
            {
                this.IsSignUpMode = false;
                this.StartVerificationEmailCooldown(DefaultVerificationEmailCooldownSeconds);
            }

            // Reloads account state first, so the HasAuthenticatedAccount check below sees the
            // result of this call.
            this.RefreshAuthenticationState();
            if (this.HasAuthenticatedAccount)
            {
                // TrySetResult tolerates a source that was already completed. The source is then
                // cleared, so a later WaitForCaptureAsync while capture is required again gets a
                // new task.
                this.captureCompletionSource?.TrySetResult();
                this.captureCompletionSource = null;
            }

            if (result.RequiresEmailConfirmation)
            {
                // Uses the address returned by the service when it is non-blank and otherwise the
                // typed email.
                this.EmailConfirmationRequested?.Invoke(
                    this,
                    new LeadCaptureEmailConfirmationRequestedEventArgs(
                        FirstNonEmpty(result.EmailConfirmationAddress, this.Email)));
            }

            // Passwords are cleared only on this success path. A failure result returns early and
            // keeps them, and exceptions other than cancellation leave this method after finally
            // resets IsBusy.
            this.Password = string.Empty;
            this.ConfirmPassword = string.Empty;
        }
        catch (OperationCanceledException)
        {
            this.ErrorMessage = "Account authentication was cancelled.";
        }
        finally
        {
            this.IsBusy = false;
        }
    }

    public async Task ResendVerificationEmailAsync()
    {
        if (!this.CanResendVerificationEmail)
        {
            // With a cooldown running, the remaining time is reported; otherwise the message asks
            // for an email address.
            this.ErrorMessage = this.VerificationEmailCooldownSeconds > 0
                ? $"You can request another verification email in {FormatRetryDelay(this.VerificationEmailCooldownSeconds)}."
                : "Enter your email address before resending verification.";
            return;
        }

        this.IsResendingVerificationEmail = true;
        this.ErrorMessage = string.Empty;

        try
        {
            var result = await this.leadCaptureService.ResendVerificationEmailAsync(this.Email);
            if (!result.IsSuccess)
            {
                // A positive RetryAfterSeconds from the service starts a cooldown of that length,
                // and the failure message is still shown.
                if (result.RetryAfterSeconds > 0)
                {
                    this.StartVerificationEmailCooldown(result.RetryAfterSeconds);
                }

                this.ErrorMessage = result.Message;
                return;
            }

            // After a successful resend, the default cooldown starts and listeners get the typed
            // address.
            this.StartVerificationEmailCooldown(DefaultVerificationEmailCooldownSeconds);
            this.EmailConfirmationRequested?.Invoke(this, new LeadCaptureEmailConfirmationRequestedEventArgs(this.Email));
        }
        catch (OperationCanceledException)
        {
            this.ErrorMessage = "Verification email request was cancelled.";
        }
        catch (Exception exception)
        {
            this.ErrorMessage = $"Unable to resend verification email: {exception.Message}";
        }
        finally
        {
            this.IsResendingVerificationEmail = false;
        }
    }

    public async Task SignOutAsync()
    {
        if (this.IsBusy)
        {
            return;
        }

        // IsBusy blocks submit, resend and mode switches during sign-out, while IsSigningOut marks
        // this particular operation for the UI.
        this.IsBusy = true;
        this.IsSigningOut = true;
        this.ErrorMessage = string.Empty;
        // Captured before the service call because AuthenticatedEmail reads the service's current
        // account. It is written back to Email afterwards so the sign-in form stays prefilled.
        var email = FirstNonEmpty(
            this.AuthenticatedEmail,
            this.Email,
            this.leadCaptureService.Current?.Email);

        try
        {
            await this.leadCaptureService.SignOutAsync();
            this.Password = string.Empty;
            this.ConfirmPassword = string.Empty;
            if (!string.IsNullOrWhiteSpace(email))
            {
                this.Email = email;
            }

            // Sign-out always leaves the sheet in sign-in mode with both password fields empty.
            this.IsSignUpMode = false;
            this.RefreshAuthenticationState();
        }
        catch (OperationCanceledException)
        {
            this.ErrorMessage = "Account sign out was cancelled.";
        }
        catch (Exception exception)
        {
            this.ErrorMessage = $"Unable to sign out: {exception.Message}";
        }
        finally
        {
            this.IsSigningOut = false;
            this.IsBusy = false;
        }
    }

    /// <summary>
    /// Reports its outcome as an OperationResult instead of ErrorMessage. Any exception from the
    /// launcher becomes a failure result carrying the exception message.
    /// </summary>
    public async Task<OperationResult> OpenAccountPortalAsync()
    {
        if (!this.HasAuthenticatedAccount)
        {
            return OperationResult.Failure("Sign in to an Melreto account before opening the account portal.");
        }

        try
        {
            var opened = await Microsoft.Maui.ApplicationModel.Launcher.Default.OpenAsync(AccountPortalUri);
            return opened
                ? OperationResult.Success("Opened Melreto account portal.")
                : OperationResult.Failure("Unable to open the Melreto account portal.");
        }
        catch (Exception exception)
        {
            return OperationResult.Failure($"Unable to open the Melreto account portal: {exception.Message}");
        }
    }

    private void LeadCaptureServiceOnAuthenticationChanged(object? sender, EventArgs e) =>
        UiDispatcher.Run(this.RefreshAuthenticationState);

    /// <summary>
    /// No-op when the service has no stored lead. Otherwise it assigns through the setters, so
    /// their change notifications fire.
    /// </summary>
    private void ApplyStoredLeadDefaults()
    {
        var profile = this.leadCaptureService.Current;
        if (profile is null)
        {
            return;
        }

        this.FullName = profile.FullName;
        this.Company = profile.Company;
        this.Email = profile.Email;
    }

    private void RefreshAuthenticationState()
    {
        // The setter notifies only when the flag flips. The explicit notifications below also
        // cover account changes that leave the flag unchanged, such as different profile details
        // while still signed in.
        this.IsCaptureRequired = !this.leadCaptureService.HasAuthenticatedAccount;
        this.OnPropertyChanged(nameof(this.IsCaptureRequired));
        this.OnPropertyChanged(nameof(this.HasAuthenticatedAccount));
        this.OnPropertyChanged(nameof(this.AuthenticatedEmail));
        this.OnPropertyChanged(nameof(this.AuthenticatedAccountDisplay));
        this.OnPropertyChanged(nameof(this.CanSignOut));
        this.OnPropertyChanged(nameof(this.ProfileStatusDisplay));
        this.OnPropertyChanged(nameof(this.ProfileDisplayName));
        this.OnPropertyChanged(nameof(this.ProfileInitials));
        this.OnPropertyChanged(nameof(this.ProfileCompany));
        this.OnPropertyChanged(nameof(this.ProfileEmail));
        this.OnPropertyChanged(nameof(this.ProfileAccountId));
        this.OnPropertyChanged(nameof(this.ProfileAuthenticationMethod));
        this.OnPropertyChanged(nameof(this.ProfileAuthenticatedAtDisplay));
        this.OnPropertyChanged(nameof(this.ProfileLeadCapturedAtDisplay));
        this.OnPropertyChanged(nameof(this.CanOpenAccountPortal));
    }

    protected override void Unload()
    {
        // Stops any running cooldown countdown so it no longer dispatches updates.
        this.verificationEmailCooldownCancellation?.Cancel();
        base.Unload();
    }

    private void StartVerificationEmailCooldown(int seconds)
    {
        // Cancels the previous countdown before replacing its source, so two loops never decrement
        // at once. Math.Max turns a 0 or negative request into a 1-second cooldown. The task is
        // discarded because the loop handles its own cancellation.
        this.verificationEmailCooldownCancellation?.Cancel();
        this.verificationEmailCooldownCancellation = new CancellationTokenSource();
        _ = this.RunVerificationEmailCooldownAsync(
            Math.Max(1, seconds),
            this.verificationEmailCooldownCancellation.Token);
    }

    /// <summary>
    /// Publishes the starting value, then counts down once per second on the UI dispatcher, so a
    /// value of 3 shows 3, 2, 1, 0. When cancelled, the count stays where it stopped until a new
    /// cooldown overwrites it.
    /// </summary>
    private async Task RunVerificationEmailCooldownAsync(int seconds, CancellationToken cancellationToken)
    {
        var remainingSeconds = seconds;
        await UiDispatcher.RunAsync(() => this.VerificationEmailCooldownSeconds = remainingSeconds);

        try
        {
            while (remainingSeconds > 0)
            {
                await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken);
                remainingSeconds--;
                await UiDispatcher.RunAsync(() => this.VerificationEmailCooldownSeconds = Math.Max(0, remainingSeconds));
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Returns the first non-blank value trimmed, or an empty string when every value is null or
    /// blank or none are given.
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

    /// <summary>
    /// Both null and the default DateTimeOffset map to the placeholder. Any other value is
    /// converted to local time and formatted with its offset using the current culture.
    /// </summary>
    private static string FormatTimestamp(DateTimeOffset? timestampUtc, string emptyValue) =>
        timestampUtc is { } value && value != default
            ? value.ToLocalTime().ToString("yyyy-MM-dd HH:mm zzz", System.Globalization.CultureInfo.CurrentCulture)
            : emptyValue;

    /// <summary>
    /// Values under 60 show as seconds, and larger ones as minutes plus any leftover seconds, so 45
    /// gives "45s", 120 gives "2m" and 75 gives "1m 15s". Zero or negative input is treated as 1,
    /// giving "1s".
    /// </summary>
    private static string FormatRetryDelay(int seconds)
    {
        var boundedSeconds = Math.Max(1, seconds);
        if (boundedSeconds < DefaultVerificationEmailCooldownSeconds)
        {
            return $"{boundedSeconds}s";
        }

        var minutes = boundedSeconds / DefaultVerificationEmailCooldownSeconds;
        var remainingSeconds = boundedSeconds % DefaultVerificationEmailCooldownSeconds;
        return remainingSeconds == 0 ? $"{minutes}m" : $"{minutes}m {remainingSeconds}s";
    }

    /// <summary>
    /// A blank method gives the placeholder text. One method value, compared case-insensitively, is
    /// shown as "Email and password", and any other value is shown trimmed as is.
    /// </summary>
    private static string FormatAuthenticationMethod(string? value)
    {
        var method = FirstNonEmpty(value);
        if (string.IsNullOrWhiteSpace(method))
        {
            return "No authentication method available";
        }

        return method.Equals("supabase", StringComparison.OrdinalIgnoreCase)
            ? "Email and password"
            : method;
    }

    /// <summary>
    /// Two or more words give the first letters of the first and last words, so "dev ops team"
    /// gives "DT". A single word gives up to its first two letters, so "alex" gives "AL". With no
    /// words, the first two characters of the email are used, and a fixed pair is used when the
    /// email is blank too.
    /// </summary>
    private static string BuildInitials(string displayName, string email)
    {
        var source = FirstNonEmpty(displayName);
        var parts = source.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length >= 2)
        {
            return $"{parts[0][0]}{parts[^1][0]}".ToUpperInvariant();
        }

        if (parts.Length == 1)
        {
            return parts[0][..Math.Min(parts[0].Length, 2)].ToUpperInvariant();
        }

        var emailValue = FirstNonEmpty(email);
        return string.IsNullOrWhiteSpace(emailValue)
            ? "AS"
            : emailValue[..Math.Min(emailValue.Length, 2)].ToUpperInvariant();
    }

    private static readonly Uri AccountPortalUri = new("https://app.portal.example/#account");
}

/// <summary>
/// Carries the address that the confirmation email was sent to, for listeners of
/// EmailConfirmationRequested. The constructor trims it, and null becomes an empty string.
/// </summary>
internal sealed class LeadCaptureEmailConfirmationRequestedEventArgs : EventArgs
{
    public LeadCaptureEmailConfirmationRequestedEventArgs(string email)
    {
        this.Email = email?.Trim() ?? string.Empty;
    }

    public string Email { get; }
}
