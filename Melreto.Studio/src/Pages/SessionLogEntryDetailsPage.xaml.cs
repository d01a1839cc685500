/*
 * Shows one log entry as a modal sheet. The page builds a view model from the session, the entry,
 * an optional log source and a time format, binds to it, and forwards copy and view actions to it.
 * The view model turns entry fields into display strings. It puts a fixed placeholder in place of
 * blank text or a missing id, and measures relative times from one start instant fixed in its
 * constructor. Closing fades the sheet out before popping the modal, and a flag keeps repeated
 * close requests from running twice.
 */
using System;
using System.Threading.Tasks;
using Melreto.Studio.Features.StructuredText;
using Melreto.Studio.Logs;
using Melreto.Studio.ViewModels;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;

namespace Melreto.Studio.Pages;

internal sealed class SessionLogEntryDetailsSheetViewModel
{
    private const string EmptyValueText = "Not captured";

    private readonly LogDisplayEntry logEntry;
    private readonly DateTimeOffset startUtc;
    private readonly LogTimeFormat timeFormat;

    public SessionLogEntryDetailsSheetViewModel(
        SessionViewModel session,
        LogDisplayEntry logEntry,
        ILogSource? logSource,
        LogTimeFormat timeFormat)
    {
        ArgumentNullException.ThrowIfNull(logEntry);

        Session = session;
        this.logEntry = logEntry;
        this.timeFormat = timeFormat;
        // The start instant falls back from the log source's start, to the session's creation
        // time, to the entry's own timestamp. With neither of the first two available, elapsed
        // time is zero.
        startUtc = logSource?.StartUtc ?? session?.CreatedUtc ?? logEntry.TimestampUtc;
    }

    public SessionViewModel? Session { get; }

    public string Subtitle => Session is null
        ? "Entry " + SourceIndexText
        : Session.TabTitle + " - entry " + SourceIndexText;

    /// <summary>
    /// Indexes are zero-based and shown one-based with group separators; in an en-US culture, an
    /// index of 1233 shows as "1,234".
    /// </summary>
    public string IndexText => (logEntry.Index + 1).ToString("N0");

    public string SourceIndexText => (logEntry.SourceIndex + 1).ToString("N0");

    public string FormattedTimestamp => logEntry.GetTimestampText(timeFormat, startUtc);

    public string LocalTimestampText => logEntry.TimestampUtc.ToLocalTime()
        .ToString("yyyy-MM-dd HH:mm:ss.fff zzz");

    public string UtcTimestampText => logEntry.TimestampUtc.ToUniversalTime()
        .ToString("yyyy-MM-dd HH:mm:ss.fff 'UTC'");

    public string ElapsedTimestampText => FormatElapsed(logEntry.TimestampUtc - startUtc);

    public string PriorityText => logEntry.Priority.ToString();

    public string LevelText => logEntry.LevelText;

    public string Source => FormatValue(logEntry.Source);

    public string Tag => FormatValue(logEntry.Tag);

    public string Message => FormatValue(logEntry.Message);

    /// <summary>
    /// The Raw properties read the wrapped entry's own fields rather than the display entry's
    /// values.
    /// </summary>
    public string RawSource => FormatValue(logEntry.Entry.Source);

    public string RawTag => FormatValue(logEntry.Entry.Tag);

    public string RawMessage => FormatValue(logEntry.Entry.Message);

    public string EventIdText => FormatValue(logEntry.Entry.EventId);

    /// <summary>
    /// A null id shows the placeholder, while an id of zero still shows "0".
    /// </summary>
    public string ProcessIdText => logEntry.Entry.ProcessId?.ToString() ?? EmptyValueText;

    public string ThreadIdText => logEntry.Entry.ThreadId?.ToString() ?? EmptyValueText;

    public string BuildClipboardText() => logEntry.BuildClipboardText(timeFormat, startUtc);

    public string BuildClipboardJson() => logEntry.BuildClipboardJson(timeFormat, startUtc);

    public StructuredTextViewerRequest BuildRawMessageViewerRequest()
    {
        return new StructuredTextViewerRequest
        {
            Title = "Raw Log Message",
            Subtitle = Subtitle,
            Text = logEntry.Entry.Message ?? string.Empty,
            Kind = StructuredTextKind.Auto,
            FileName = "log-message.txt",
            MimeType = "text/plain"
        };
    }

    public StructuredTextViewerRequest BuildJsonViewerRequest()
    {
        return new StructuredTextViewerRequest
        {
            Title = "Log Entry JSON",
            Subtitle = Subtitle,
            Text = BuildClipboardJson(),
            Kind = StructuredTextKind.Json,
            FileName = "log-entry.json",
            MimeType = "application/json"
        };
    }

    /// <summary>
    /// Null or whitespace-only values give the placeholder; anything else is trimmed, so "  boot  "
    /// becomes "boot".
    /// </summary>
    private static string FormatValue(string? value)
    {
        return string.IsNullOrWhiteSpace(value)
            ? EmptyValueText
            : value.Trim();
    }

    private static string FormatElapsed(TimeSpan elapsed)
    {
        // Entries stamped before the start instant show 00:00:00.000 rather than a negative span.
        if (elapsed < TimeSpan.Zero)
        {
            elapsed = TimeSpan.Zero;
        }

        // The hh specifier is the hours component only, so whole days are dropped: 1 day 2 hours
        // shows as 02:00:00.000.
        return elapsed.ToString(@"hh\:mm\:ss\.fff");
    }
}

internal sealed partial class SessionLogEntryDetailsPage : ContentPage
{
    /// <summary>
    /// Fade-in length in milliseconds; closing uses its own 120 ms fade.
    /// </summary>
    private const uint SheetAnimationDuration = 160;

    private bool isClosing;

    public SessionLogEntryDetailsPage(
        SessionViewModel session,
        LogDisplayEntry logEntry,
        ILogSource? logSource,
        LogTimeFormat timeFormat)
    {
        ArgumentNullException.ThrowIfNull(logEntry);

        InitializeComponent();
        BindingContext = new SessionLogEntryDetailsSheetViewModel(session, logEntry, logSource, timeFormat);
        Title = "Log Details";
    }

    /// <summary>
    /// Throws if the binding context has been replaced by anything other than this view model.
    /// </summary>
    private SessionLogEntryDetailsSheetViewModel ViewModel =>
        BindingContext as SessionLogEntryDetailsSheetViewModel
        ?? throw new InvalidOperationException("SessionLogEntryDetailsPage binding context was not SessionLogEntryDetailsSheetViewModel.");

    protected override async void OnAppearing()
    {
        base.OnAppearing();

        // Yielding runs the opacity reset and fade in a later continuation, after OnAppearing has
        // returned to its caller.
        await Task.Yield();
        sheetBorder.Opacity = 0;
        await sheetBorder.FadeToAsync(1, SheetAnimationDuration, Easing.CubicOut);
    }

    protected override bool OnBackButtonPressed()
    {
        // Returning true consumes the back press, so the page is dismissed only through CloseAsync
        // after its fade-out.
        _ = CloseAsync();
        return true;
    }

    private async void CloseButtonOnClicked(object? sender, EventArgs e)
    {
        await CloseAsync();
    }

    private async void CopyTextButtonOnClicked(object? sender, EventArgs e)
    {
        await CopyToClipboardAsync(ViewModel.BuildClipboardText(), "Unable to Copy Log Text");
    }

    private async void CopyJsonButtonOnClicked(object? sender, EventArgs e)
    {
        await CopyToClipboardAsync(ViewModel.BuildClipboardJson(), "Unable to Copy Log JSON");
    }

    private async void ViewMessageButtonOnClicked(object? sender, EventArgs e)
    {
        // Passing false pushes the viewer without an animated transition.
        await Navigation.PushModalAsync(new StructuredTextViewerPage(ViewModel.BuildRawMessageViewerRequest()), false);
    }

    private async void ViewJsonButtonOnClicked(object? sender, EventArgs e)
    {
        await Navigation.PushModalAsync(new StructuredTextViewerPage(ViewModel.BuildJsonViewerRequest()), false);
    }

    private async Task CopyToClipboardAsync(string text, string failureTitle)
    {
        try
        {
            await Clipboard.Default.SetTextAsync(text);
        }
        catch
        {
            // Any exception from the clipboard is caught and shown as an alert titled by the
            // caller.
            await DisplayAlertAsync(failureTitle, "Could not copy the selected log entry.", "OK");
        }
    }

    private async Task CloseAsync()
    {
        // isClosing is never reset, so the fade-out and pop run at most once per page, even if
        // close is requested again mid-animation.
        if (isClosing)
        {
            return;
        }

        isClosing = true;
        await sheetBorder.FadeToAsync(0, 120, Easing.CubicIn);
        await Navigation.PopModalAsync(false);
    }
}
