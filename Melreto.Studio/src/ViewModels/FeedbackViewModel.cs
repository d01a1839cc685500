using System.Collections.ObjectModel;
using Melreto.Studio.Services;

namespace Melreto.Studio.ViewModels;

/// <summary>
/// Represents the Studio feedback sheet state.
/// </summary>
internal sealed class FeedbackViewModel : Mvvm.BaseViewModel
{
    private readonly IStudioFeedbackService feedbackService;
    private readonly IStudioLeadCaptureService leadCaptureService;
    private bool isBusy;
    private bool isSheetVisible;
    private string title = string.Empty;
    private string message = string.Empty;
    private string contactEmail = string.Empty;
    private bool includeStudioLogs = true;
    private bool includeMcpLogs = true;
    private string errorMessage = string.Empty;
    private string successMessage = string.Empty;

    /// <summary>
    /// Initializes a new instance of the <see cref="FeedbackViewModel"/> class.
    /// </summary>
    /// <param name="feedbackService">The feedback submission service.</param>
    /// <param name="leadCaptureService">The lead capture service.</param>
    public FeedbackViewModel(IStudioFeedbackService feedbackService, IStudioLeadCaptureService leadCaptureService)
    {
        this.feedbackService = feedbackService ?? throw new ArgumentNullException(nameof(feedbackService));
        this.leadCaptureService = leadCaptureService ?? throw new ArgumentNullException(nameof(leadCaptureService));

        FeatureTags =
        [
            CreateFeatureTag("studio", "Studio", "\uE32E"),
            CreateFeatureTag("mcp", "MCP", "\uE9C2"),
            CreateFeatureTag("sdks", "SDKs", "\uE390"),
            CreateFeatureTag("pairing", "Pairing", "\uE3E6"),
            CreateFeatureTag("sessions", "Sessions", "\uE6D6"),
            CreateFeatureTag("tools", "Tools", "\uE5D4"),
            CreateFeatureTag("analysis", "Analysis", "\uE156"),
            CreateFeatureTag("docs", "Docs", "\uE0A8"),
            CreateFeatureTag("website", "Website", "\uE288"),
            CreateFeatureTag("billing", "Billing", "\uE1D2")
        ];
    }

    /// <summary>
    /// Gets the selectable feedback feature tags.
    /// </summary>
    public ObservableCollection<ChipOptionViewModel> FeatureTags { get; }

    /// <summary>
    /// Gets or sets the optional title.
    /// </summary>
    public string Title
    {
        get => title;
        set
        {
            if (string.Equals(title, value, StringComparison.Ordinal))
            {
                return;
            }

            title = value;
            // Title has no effect on CanSubmit, but notifying it is harmless and keeps the setters
            // uniform.
            OnPropertyChanged(nameof(CanSubmit));
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Gets or sets the required message.
    /// </summary>
    public string Message
    {
        get => message;
        set
        {
            if (string.Equals(message, value, StringComparison.Ordinal))
            {
                return;
            }

            message = value;
            // CanSubmit depends on Message being non-blank, so bindings to the submit button must
            // refresh whenever it changes.
            OnPropertyChanged(nameof(CanSubmit));
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Gets or sets the optional contact email.
    /// </summary>
    public string ContactEmail
    {
        get => contactEmail;
        set
        {
            if (string.Equals(contactEmail, value, StringComparison.Ordinal))
            {
                return;
            }

            contactEmail = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Gets or sets whether Studio diagnostics should be attached.
    /// </summary>
    public bool IncludeStudioLogs
    {
        get => includeStudioLogs;
        set
        {
            if (includeStudioLogs == value)
            {
                return;
            }

            includeStudioLogs = value;
            // AttachmentSummary is computed on read, so each log toggle has to raise its change
            // explicitly.
            OnPropertyChanged(nameof(AttachmentSummary));
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Gets or sets whether MCP diagnostics should be attached.
    /// </summary>
    public bool IncludeMcpLogs
    {
        get => includeMcpLogs;
        set
        {
            if (includeMcpLogs == value)
            {
                return;
            }

            includeMcpLogs = value;
            OnPropertyChanged(nameof(AttachmentSummary));
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Gets a value indicating whether the feedback submission is running.
    /// </summary>
    public bool IsBusy
    {
        get => isBusy;
        private set
        {
            if (isBusy == value)
            {
                return;
            }

            isBusy = value;
            // Busy state gates CanSubmit and switches the button label, so both must refresh
            // together.
            OnPropertyChanged(nameof(CanSubmit));
            OnPropertyChanged(nameof(SubmitButtonText));
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Gets the last validation or submission error.
    /// </summary>
    public string ErrorMessage
    {
        get => errorMessage;
        private set
        {
            if (string.Equals(errorMessage, value, StringComparison.Ordinal))
            {
                return;
            }

            errorMessage = value;
            // HasSuccess is false while an error exists, so a change to the error text also
            // changes whether success shows.
            OnPropertyChanged(nameof(HasError));
            OnPropertyChanged(nameof(HasSuccess));
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Gets the last successful submission message.
    /// </summary>
    public string SuccessMessage
    {
        get => successMessage;
        private set
        {
            if (string.Equals(successMessage, value, StringComparison.Ordinal))
            {
                return;
            }

            successMessage = value;
            // Raising HasError as well keeps the pair of banners consistent when both messages
            // change in sequence.
            OnPropertyChanged(nameof(HasSuccess));
            OnPropertyChanged(nameof(HasError));
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Gets a value indicating whether the feedback sheet is visible.
    /// </summary>
    public bool IsSheetVisible
    {
        get => isSheetVisible;
        private set
        {
            if (isSheetVisible == value)
            {
                return;
            }

            isSheetVisible = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Gets a value indicating whether an error message should be shown.
    /// </summary>
    public bool HasError => !string.IsNullOrWhiteSpace(ErrorMessage);

    /// <summary>
    /// Gets a value indicating whether a success message should be shown.
    /// </summary>
    public bool HasSuccess => !string.IsNullOrWhiteSpace(SuccessMessage) && !HasError;

    /// <summary>
    /// Gets a value indicating whether at least one feature tag is selected.
    /// </summary>
    public bool HasSelectedFeatureTags => FeatureTags.Any(tag => tag.IsSelected);

    /// <summary>
    /// Gets a value indicating whether the feedback can be submitted.
    /// </summary>
    public bool CanSubmit => !IsBusy
        && !string.IsNullOrWhiteSpace(Message)
        && HasSelectedFeatureTags;

    /// <summary>
    /// Gets a summary of the selected feature tags.
    /// </summary>
    public string SelectedFeatureTagSummary => HasSelectedFeatureTags
        ? string.Join(", ", FeatureTags.Where(tag => tag.IsSelected).Select(tag => tag.Label))
        : "Choose at least one impacted feature.";

    /// <summary>
    /// Gets a summary of included diagnostics attachments.
    /// </summary>
    public string AttachmentSummary => CreateAttachmentSummary();

    /// <summary>
    /// Gets the current submit button text.
    /// </summary>
    public string SubmitButtonText => IsBusy
        ? "Submitting..."
        : "Send feedback";

    /// <summary>
    /// Shows the feedback sheet.
    /// </summary>
    public void ShowSheet()
    {
        // Both banners are cleared on open so a result from an earlier attempt is not shown on a
        // fresh sheet.
        ErrorMessage = string.Empty;
        SuccessMessage = string.Empty;
        // Prefill runs before the sheet becomes visible, so the contact field is already filled
        // when it appears.
        PrefillContactDetails();
        IsSheetVisible = true;
    }

    /// <summary>
    /// Hides the feedback sheet.
    /// </summary>
    public void HideSheet()
    {
        // The sheet cannot be dismissed mid-submission; it stays open until the attempt finishes.
        if (IsBusy)
        {
            return;
        }

        IsSheetVisible = false;
    }

    /// <summary>
    /// Submits Studio feedback.
    /// </summary>
    /// <returns>A task that completes when the submission attempt finishes.</returns>
    public async Task SubmitAsync()
    {
        // A rejected submit reports one combined message covering a blank message and no selected
        // tag; a busy state also lands here.
        if (!CanSubmit)
        {
            ErrorMessage = "Add feedback details and choose at least one impacted feature.";
            SuccessMessage = string.Empty;
            return;
        }

        // Busy is set before the await so CanSubmit turns false and a second submit is refused
        // while this one runs.
        IsBusy = true;
        ErrorMessage = string.Empty;
        SuccessMessage = string.Empty;

        try
        {
            // Only tag values, not labels, are sent; the contact name is taken from the current
            // lead if one exists, otherwise null.
            var result = await feedbackService.SubmitAsync(
                new StudioFeedbackSubmission(
                    Title,
                    Message,
                    FeatureTags.Where(tag => tag.IsSelected).Select(tag => tag.Value).ToArray(),
                    ContactEmail,
                    leadCaptureService.Current?.FullName,
                    IncludeStudioLogs,
                    IncludeMcpLogs),
                CancellationToken.None);

            // On failure the form is left untouched so the user can retry without retyping.
            if (!result.IsSuccess)
            {
                ErrorMessage = result.Message;
                return;
            }

            // The contact email and log choices are kept after success; only title, message and
            // tags reset.
            Title = string.Empty;
            Message = string.Empty;
            foreach (var tag in FeatureTags)
            {
                tag.IsSelected = false;
            }
            IsSheetVisible = false;
            // Tags were changed directly rather than through ToggleFeatureTag, so the derived
            // selection properties must be raised here.
            NotifySelectionChanged();
        }
        catch (OperationCanceledException)
        {
            // Other exceptions are not caught here and propagate to the caller after the finally
            // block clears busy.
            ErrorMessage = "Feedback submission was cancelled.";
        }
        finally
        {
            // Runs on every path, including the early return on a failed result, so the form never
            // stays locked.
            IsBusy = false;
        }
    }

    /// <summary>
    /// Every tag starts unselected and routes taps to ToggleFeatureTag, which owns the change
    /// notifications.
    /// </summary>
    private ChipOptionViewModel CreateFeatureTag(string value, string label, string iconGlyph)
    {
        return new ChipOptionViewModel(
            value,
            label,
            iconGlyph,
            false,
            null,
            true,
            null,
            ToggleFeatureTag);
    }

    private void ToggleFeatureTag(ChipOptionViewModel featureTag)
    {
        featureTag.IsSelected = !featureTag.IsSelected;
        // Changing the selection clears old banners, since they describe a previous state of the
        // form.
        SuccessMessage = string.Empty;
        ErrorMessage = string.Empty;
        NotifySelectionChanged();
    }

    private void NotifySelectionChanged()
    {
        OnPropertyChanged(nameof(HasSelectedFeatureTags));
        OnPropertyChanged(nameof(CanSubmit));
        OnPropertyChanged(nameof(SelectedFeatureTagSummary));
    }

    private void PrefillContactDetails()
    {
        // An address the user already typed is never overwritten; only a blank field is filled
        // from the current lead.
        if (string.IsNullOrWhiteSpace(ContactEmail)
            && leadCaptureService.Current is not null)
        {
            ContactEmail = leadCaptureService.Current.Email;
        }
    }

    private string CreateAttachmentSummary()
    {
        // The two log flags give four cases; Studio and environment details are always part of the
        // submission.
        if (IncludeStudioLogs && IncludeMcpLogs)
        {
            return "Studio details, environment details, recent Studio logs, and recent MCP logs will be submitted.";
        }

        if (IncludeStudioLogs)
        {
            return "Studio details, environment details, and recent Studio logs will be submitted.";
        }

        if (IncludeMcpLogs)
        {
            return "Studio details, environment details, and recent MCP logs will be submitted.";
        }

        return "Studio and environment details will be submitted.";
    }
}
