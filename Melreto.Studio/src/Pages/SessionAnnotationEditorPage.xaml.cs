/*
 * Edits the label and notes of one session timeline annotation and saves them automatically.
 * Typing restarts a debounced save that runs after a short pause, while losing focus or closing
 * the page flushes a pending edit at once. Both paths end in one persist routine. It compares the
 * trimmed inputs with the last saved label and notes, requires a non-blank label, upserts the
 * rebuilt annotation through the session data source, and on success records the saved values and
 * id. One cancellation token source field holds the pending debounce, so each new edit, flush or
 * disappearance cancels the previous one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Melreto.Studio.Controls;
using Melreto.Studio.Navigation;
using Melreto.Studio.Routing;
using Melreto.Studio.Services;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;

namespace Melreto.Studio.Pages;

/// <summary>Editor for the label and notes of a session timeline annotation.</summary>
internal sealed partial class SessionAnnotationEditorPage : ContentPage
{
    /// <summary>
    /// Shown once an id has been saved. SetAutosaveStatus also falls back to this text when given a
    /// blank value.
    /// </summary>
    private const string DefaultExistingAnnotationAutosaveStatus = "Changes save automatically.";
    /// <summary>
    /// Shown while SavedAnnotationId is still blank, meaning nothing has been created yet.
    /// </summary>
    private const string DefaultNewAnnotationAutosaveStatus =
        "Add a label to create the annotation. Changes then save automatically.";

    /// <summary>
    /// Quiet period after the last text change before the debounced save runs. Each further change
    /// cancels it and starts it again.
    /// </summary>
    private static readonly TimeSpan AutosaveDelay = TimeSpan.FromMilliseconds(600);

    /// <summary>
    /// Together with the fields below, taken from the incoming annotation once and reused unchanged
    /// in every upsert, so only the label and notes can change here.
    /// </summary>
    private readonly bool focusAnnotationOnClose;
    private readonly DateTimeOffset startUtc;
    private readonly DateTimeOffset? endUtc;
    private readonly string annotationId;
    private readonly string source;
    private readonly IReadOnlyList<SessionAnnotationGeometry> geometry;
    private readonly SessionAnnotationTarget target;
    private readonly IRoutingService routingService;
    private readonly ISessionDataSource sessionDataSource;
    private readonly string sessionId;

    private static IStudioDialogsService DialogsService => Melreto.Infrastructure.IOC.Resolver.Resolve<IStudioDialogsService>();

    /// <summary>
    /// Baseline for HasPendingChanges. It and lastSavedNotes are replaced only after a successful
    /// upsert.
    /// </summary>
    private string lastSavedLabel = string.Empty;
    private string lastSavedNotes = string.Empty;
    /// <summary>
    /// Holds the pending debounce. CancelPendingAutosave swaps it out atomically.
    /// </summary>
    private CancellationTokenSource? autosaveCancellationTokenSource;

    public SessionAnnotationEditorPage(
        string sessionId,
        SessionAnnotation annotation,
        bool focusAnnotationOnClose,
        ISessionDataSource sessionDataSource,
        IRoutingService routingService)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sessionId);
        ArgumentNullException.ThrowIfNull(annotation);

        this.sessionId = sessionId.Trim();
        this.focusAnnotationOnClose = focusAnnotationOnClose;
        this.sessionDataSource = sessionDataSource ?? throw new ArgumentNullException(nameof(sessionDataSource));
        this.routingService = routingService ?? throw new ArgumentNullException(nameof(routingService));
        InitializeComponent();

        startUtc = annotation.StartUtc;
        // The end is kept only when it is strictly after the start. An equal or earlier end
        // becomes null and makes a point annotation.
        endUtc = annotation.EndUtc is { } annotationEndUtc && annotationEndUtc > annotation.StartUtc
            ? annotationEndUtc
            : null;
        // A blank id gets a new GUID in "N" format (hex without hyphens), so repeated saves from
        // this page upsert the same id.
        annotationId = string.IsNullOrWhiteSpace(annotation.AnnotationId)
            ? Guid.NewGuid().ToString("N")
            : annotation.AnnotationId.Trim();
        source = string.IsNullOrWhiteSpace(annotation.Source) ? "studio" : annotation.Source.Trim();
        // Copies the geometry, treating null as empty.
        geometry = (annotation.Geometry ?? Array.Empty<SessionAnnotationGeometry>()).ToArray();
        target = annotation.Target;
        lastSavedLabel = annotation.Label?.Trim() ?? string.Empty;
        lastSavedNotes = NormalizeNotes(annotation.Notes) ?? string.Empty;
        // An incoming annotation with a blank label and blank notes counts as new, even if it
        // carries an id.
        var isExistingAnnotation = !string.IsNullOrWhiteSpace(lastSavedLabel) || !string.IsNullOrWhiteSpace(lastSavedNotes);
        var pageTitle = isExistingAnnotation ? "Edit Annotation" : "Create Annotation";

        HeaderView.Title = pageTitle;
        HeaderView.Subtitle = isExistingAnnotation
            ? "Review the timeline target, then update the annotation label and notes."
            : "Review the timeline target, then add a label and optional notes.";
        TimeDisplayLabel.Text = BuildTimeDisplay(startUtc, endUtc);
        DurationDisplayLabel.Text = BuildDurationDisplay(startUtc, endUtc);
        AnnotationLabelEntry.Text = lastSavedLabel;
        AnnotationNotesEditor.Text = lastSavedNotes;
        // Stays null for a new draft, so closing skips the session detail navigation until a save
        // succeeds.
        SavedAnnotationId = isExistingAnnotation ? annotationId : null;

        // Handlers are attached after the Text assignments above, so loading the initial values
        // does not schedule a save.
        AnnotationLabelEntry.TextChanged += AnnotationInputOnTextChanged;
        AnnotationNotesEditor.TextChanged += AnnotationInputOnTextChanged;
        AnnotationLabelEntry.Unfocused += AnnotationInputOnUnfocused;
        AnnotationNotesEditor.Unfocused += AnnotationInputOnUnfocused;
        UpdateAutosaveStatus();
    }

    public string? SavedAnnotationId { get; private set; }

    private string AnnotationLabel => AnnotationLabelEntry.Text?.Trim() ?? string.Empty;

    private string CurrentNotesText => NormalizeNotes(AnnotationNotesEditor.Text) ?? string.Empty;

    private bool CanPersistCurrentAnnotation => !string.IsNullOrWhiteSpace(AnnotationLabel);

    /// <summary>
    /// Ordinal comparison of trimmed values. Adding trailing spaces to the label, or typing only
    /// whitespace into empty notes, is not a change.
    /// </summary>
    private bool HasPendingChanges =>
        !string.Equals(AnnotationLabel, lastSavedLabel, StringComparison.Ordinal)
        || !string.Equals(CurrentNotesText, lastSavedNotes, StringComparison.Ordinal);

    private bool IsBlankDraft => string.IsNullOrWhiteSpace(AnnotationLabel)
        && string.IsNullOrWhiteSpace(CurrentNotesText);

    protected override void OnDisappearing()
    {
        // Stops a debounce from firing after the page leaves. Unsaved edits are not flushed here.
        CancelPendingAutosave();
        base.OnDisappearing();
    }

    private void AnnotationInputOnTextChanged(object? sender, TextChangedEventArgs e) =>
        ScheduleAutosave();

    /// <summary>
    /// Flushes without an alert. A failure only shows in the status label.
    /// </summary>
    private async void AnnotationInputOnUnfocused(object? sender, FocusEventArgs e) =>
        await FlushAutosaveAsync(showFailureAlert: false);

    private async void DoneButtonOnClicked(object? sender, EventArgs e) =>
        await TryCloseAsync();

    private async void CloseButtonOnClicked(object? sender, EventArgs e) =>
        await TryCloseAsync();

    private void ScheduleAutosave()
    {
        // Any earlier debounce is dropped, so only the latest edit schedules a save.
        CancelPendingAutosave();
        UpdateAutosaveStatus();
        // No save is scheduled when nothing changed or the label is blank. The status set just
        // above explains which case applies.
        if (!HasPendingChanges || !CanPersistCurrentAnnotation)
        {
            return;
        }

        // The status reads "Saving" during the delay, before the save has started.
        SetAutosaveStatus("Saving annotation...");
        var cancellationTokenSource = new CancellationTokenSource();
        autosaveCancellationTokenSource = cancellationTokenSource;
        // The task is discarded; cancellation is absorbed inside it.
        _ = DebounceAutosaveAsync(cancellationTokenSource.Token);
    }

    private async Task DebounceAutosaveAsync(CancellationToken cancellationToken)
    {
        try
        {
            await Task.Delay(AutosaveDelay, cancellationToken);
            // Runs on the main thread because the save reads the entry and editor text and writes
            // the status label.
            await MainThread.InvokeOnMainThreadAsync(() => PersistCurrentAnnotationAsync(showFailureAlert: false));
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Closes only after a successful flush. If the flush fails, the page stays open with an alert.
    /// </summary>
    private async Task TryCloseAsync()
    {
        if (!await FlushAutosaveAsync(showFailureAlert: true))
        {
            return;
        }

        if (!string.IsNullOrWhiteSpace(SavedAnnotationId))
        {
            // Selects the saved annotation on the session detail page before popping this one.
            await routingService.Execute(
                AppLinkBuilder.Build(
                    NavigationRoute.SessionDetail,
                    SessionAnnotationRouteParameters.BuildSelectionArguments(sessionId, SavedAnnotationId, focusAnnotationOnClose),
                    "studio.example"),
                NavigationRequestSource.InApp);
        }

        // Always pops this page once the flush has succeeded.
        await routingService.Execute(
            AppLinkBuilder.Build(NavigationRoute.Pop, null, "studio.example"),
            NavigationRequestSource.InApp);
    }

    /// <summary>
    /// Returns true when nothing is pending or the draft is blank and was never saved. It returns
    /// false when the label is missing on a non-blank draft or on an already saved annotation. For
    /// example, clearing the label of a saved annotation and then closing shows the alert and keeps
    /// the page open.
    /// </summary>
    private async Task<bool> FlushAutosaveAsync(bool showFailureAlert)
    {
        CancelPendingAutosave();
        if (!HasPendingChanges)
        {
            UpdateAutosaveStatus();
            return true;
        }

        if (!CanPersistCurrentAnnotation)
        {
            // A blank new draft can be closed without creating anything.
            if (IsBlankDraft && string.IsNullOrWhiteSpace(SavedAnnotationId))
            {
                SetAutosaveStatus(DefaultNewAnnotationAutosaveStatus);
                return true;
            }

            SetAutosaveStatus("A label is required before this annotation can be saved.");
            if (showFailureAlert)
            {
                await DialogsService.AlertAsync(
                    "Annotation Label Required",
                    "Enter a short label before closing the annotation.",
                    "OK");
            }

            return false;
        }

        return await PersistCurrentAnnotationAsync(showFailureAlert);
    }

    /// <summary>
    /// Checks the same conditions again because the debounced path calls this directly after the
    /// delay. Other edits, a flush or a save may have happened in between.
    /// </summary>
    private async Task<bool> PersistCurrentAnnotationAsync(bool showFailureAlert)
    {
        if (!HasPendingChanges)
        {
            UpdateAutosaveStatus();
            return true;
        }

        if (!CanPersistCurrentAnnotation)
        {
            SetAutosaveStatus("A label is required before this annotation can be saved.");
            if (showFailureAlert)
            {
                await DialogsService.AlertAsync(
                    "Annotation Label Required",
                    "Enter a short label before closing the annotation.",
                    "OK");
            }

            return false;
        }

        // The upsert result is read right away; its IsSuccess and Message decide the outcome.
        var operation = sessionDataSource.UpsertSessionAnnotation(sessionId, BuildCurrentAnnotation());
        if (!operation.IsSuccess)
        {
            SetAutosaveStatus($"Annotation autosave failed: {operation.Message}");
            if (showFailureAlert)
            {
                await DialogsService.AlertAsync(
                    "Unable to Save Annotation",
                    operation.Message,
                    "OK");
            }

            // On failure the baselines stay unchanged, so the edit stays pending and the next
            // change or flush tries again.
            return false;
        }

        lastSavedLabel = AnnotationLabel;
        lastSavedNotes = CurrentNotesText;
        // Once an id is recorded, later status text and closing treat the annotation as existing.
        SavedAnnotationId = annotationId;
        SetAutosaveStatus("All annotation changes saved.");
        return true;
    }

    /// <summary>
    /// Notes are stored as null when blank rather than as an empty string. The geometry is copied
    /// anew for each save.
    /// </summary>
    private SessionAnnotation BuildCurrentAnnotation() => new()
    {
        AnnotationId = annotationId,
        StartUtc = startUtc,
        EndUtc = endUtc,
        Label = AnnotationLabel,
        Source = source,
        Notes = NormalizeNotes(AnnotationNotesEditor.Text),
        Geometry = geometry.ToArray(),
        Target = target
    };

    private void CancelPendingAutosave()
    {
        // Takes and clears the field in one step, so the same source is never cancelled or
        // disposed twice.
        var cancellationTokenSource = Interlocked.Exchange(ref autosaveCancellationTokenSource, null);
        if (cancellationTokenSource is null)
        {
            return;
        }

        cancellationTokenSource.Cancel();
        cancellationTokenSource.Dispose();
    }

    /// <summary>
    /// With pending changes, the status shows "saving" for a valid label, the new-draft hint for a
    /// blank never-saved draft, and otherwise the label-required warning. With nothing pending, the
    /// status depends on whether an id has been saved.
    /// </summary>
    private void UpdateAutosaveStatus()
    {
        if (HasPendingChanges)
        {
            if (!CanPersistCurrentAnnotation)
            {
                SetAutosaveStatus(
                    IsBlankDraft && string.IsNullOrWhiteSpace(SavedAnnotationId)
                        ? DefaultNewAnnotationAutosaveStatus
                        : "A label is required before this annotation can be saved.");
                return;
            }

            SetAutosaveStatus("Saving annotation...");
            return;
        }

        SetAutosaveStatus(string.IsNullOrWhiteSpace(SavedAnnotationId)
            ? DefaultNewAnnotationAutosaveStatus
            : DefaultExistingAnnotationAutosaveStatus);
    }

    private void SetAutosaveStatus(string? value) =>
        AutosaveStatusLabel.Text = string.IsNullOrWhiteSpace(value)
            ? DefaultExistingAnnotationAutosaveStatus
            : value;

    private static string BuildTimeDisplay(DateTimeOffset startUtc, DateTimeOffset? endUtc)
    {
        // Converts to local time with its offset, such as "2024-01-02 10:00:00 +01:00", or a
        // "start to end" pair for a span.
        var startLocal = startUtc.ToLocalTime();
        if (endUtc is null)
        {
            return startLocal.ToString("yyyy-MM-dd HH:mm:ss zzz");
        }

        var endLocal = endUtc.Value.ToLocalTime();
        return $"{startLocal:yyyy-MM-dd HH:mm:ss zzz} to {endLocal:yyyy-MM-dd HH:mm:ss zzz}";
    }

    /// <summary>
    /// Uses the largest whole unit plus the next one. For example, 1h 5m 30s gives "1h 5m span", 90
    /// s gives "1m 30s span", 1.6 s rounds to "2s span", and 0.4 ms rounds to 0 and is raised to
    /// "1ms span".
    /// </summary>
    private static string BuildDurationDisplay(DateTimeOffset startUtc, DateTimeOffset? endUtc)
    {
        if (endUtc is null || endUtc.Value <= startUtc)
        {
            return "Point annotation";
        }

        var duration = endUtc.Value - startUtc;
        if (duration.TotalHours >= 1)
        {
            return $"{(int)duration.TotalHours}h {duration.Minutes}m span";
        }

        if (duration.TotalMinutes >= 1)
        {
            return $"{(int)duration.TotalMinutes}m {duration.Seconds}s span";
        }

        if (duration.TotalSeconds >= 1)
        {
            return $"{Math.Max(1, (int)Math.Round(duration.TotalSeconds))}s span";
        }

        return $"{Math.Max(1, (int)Math.Round(duration.TotalMilliseconds))}ms span";
    }

    /// <summary>
    /// Blank or whitespace-only notes become null, and anything else is trimmed.
    /// </summary>
    private static string? NormalizeNotes(string? value) =>
        string.IsNullOrWhiteSpace(value)
            ? null
            : value.Trim();
}
