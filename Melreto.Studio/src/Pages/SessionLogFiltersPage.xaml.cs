using System;
using System.Threading.Tasks;
using Melreto.Studio.Logs;
using Melreto.Studio.ViewModels;
using Melreto.Studio.Services;
using Microsoft.Maui.Controls;

namespace Melreto.Studio.Pages;

internal sealed partial class SessionLogFiltersPage : ContentPage
{
    private const uint SheetAnimationDuration = 160;

    private readonly Action<LogFilterCriteria> applyCriteria;

    private bool isClosing;

    private static IStudioDialogsService DialogsService
        => Infrastructure.IOC.Resolver.Resolve<IStudioDialogsService>();

    /// <summary>
    /// Initializes a modal page for editing log filter drafts.
    /// </summary>
    /// <param name="session">The active session that owns the log feed.</param>
    /// <param name="criteria">The filters currently applied to the log feed.</param>
    /// <param name="applyCriteria">The callback that receives the new committed criteria.</param>
    public SessionLogFiltersPage(SessionViewModel session, LogFilterCriteria criteria, Action<LogFilterCriteria> applyCriteria)
        : this(session, null, criteria, applyCriteria)
    {
    }

    /// <summary>
    /// Initializes a modal page for editing filter drafts against an explicit log source.
    /// </summary>
    /// <param name="session">The session the filters belong to, if any.</param>
    /// <param name="logSource">The log source whose filter options should be derived, or null to fall back to the session's live source.</param>
    /// <param name="criteria">The filters currently applied to the log feed.</param>
    /// <param name="applyCriteria">The callback that receives the new committed criteria.</param>
    public SessionLogFiltersPage(SessionViewModel? session, ILogSource? logSource, LogFilterCriteria criteria, Action<LogFilterCriteria> applyCriteria)
    {
        // The null checks run before InitializeComponent so a bad call fails before any UI is
        // built.
        ArgumentNullException.ThrowIfNull(criteria);

        this.applyCriteria = applyCriteria ?? throw new ArgumentNullException(nameof(applyCriteria));

        InitializeComponent();

        // An explicit log source wins over the session's live source; with neither, the draft gets
        // null.
        BindingContext = new SessionLogFilterDraftViewModel(session, logSource ?? session?.LogSource, criteria);
        Title = "Log Filters";
    }

    private SessionLogFilterDraftViewModel ViewModel
        => BindingContext as SessionLogFilterDraftViewModel
           ?? throw new InvalidOperationException("SessionLogFiltersPage binding context was not SessionLogFilterDraftViewModel.");

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Yield before animating so the fade starts after the page has appeared; the XAML already
        // starts the sheet at opacity 0, and this resets it on every appearance.
        await Task.Yield();

        sheetBorder.Opacity = 0;
        await sheetBorder.FadeToAsync(1, SheetAnimationDuration, Easing.CubicOut);
    }

    protected override bool OnBackButtonPressed()
    {
        // Returning true stops the platform from popping the page at once, so the fade still runs.
        _ = CloseAsync();
        return true;
    }

    private async void ApplyButtonOnClicked(object? sender, EventArgs e)
    {
        // On invalid input the sheet stays open and nothing is applied, so the user can correct
        // the values.
        if (!ViewModel.TryBuildCriteria(out LogFilterCriteria? criteria, out string? validationMessage))
        {
            await DialogsService.AlertAsync(
                "Invalid Log Filters",
                validationMessage ?? "Review the filter values and try again.",
                "OK");
            return;
        }

        applyCriteria(criteria);
        await CloseAsync();
    }

    private async void ClearButtonOnClicked(object? sender, EventArgs e)
    {
        ViewModel.Reset();
        // Clearing commits empty criteria to the caller, not the reset draft, so the feed is
        // unfiltered even if the draft defaults differ.
        applyCriteria(LogFilterCriteria.None);
        await CloseAsync();
    }

    private async void CancelButtonOnClicked(object? sender, EventArgs e)
    {
        await CloseAsync();
    }

    private async void CloseButtonOnClicked(object? sender, EventArgs e)
    {
        await CloseAsync();
    }

    private async Task CloseAsync()
    {
        // Guards against a second close from a double click or back press while the fade runs,
        // which would pop the modal twice. The flag is never reset, so the page closes at most
        // once.
        if (isClosing)
            return;

        isClosing = true;
        await sheetBorder.FadeToAsync(0, 120, Easing.CubicIn);
        // Animation is off here because the sheet has already faded out.
        await Navigation.PopModalAsync(false);
    }
}
