/*
 * Opens modal pages for the dashboard's selected session: a text viewer for a saved artifact file,
 * an archive breakdown, export options, session properties and telemetry analysis. Each method
 * looks up a navigation object from this view's window, or from the application's first window,
 * and shows an alert instead when neither has one. The artifact preview also checks that the
 * selected local file exists and asks StructuredTextFilePreviewLoader for a viewer request before
 * opening anything.
 */
using Melreto.Studio.Features.StructuredText;
using Melreto.Host;
using Melreto.Studio.ViewModels;
using Microsoft.Maui;
using Microsoft.Maui.Controls;

namespace Melreto.Studio.Pages.WorkspacePanels;

internal sealed partial class DashboardPanelView : PanelViewBase
{
    /// <summary>
    /// Declared async void, so callers cannot await it or catch its exceptions; every failure it
    /// checks for is reported to the user through an alert instead.
    /// </summary>
    private async void PreviewSelectedSessionArtifactAsync()
    {
        var selectedArtifactEntry = ViewModel.Dashboard.SelectedSession?.SelectedArtifactEntry;
        var selectedPath = ViewModel.Dashboard.SelectedSession?.SelectedArtifactEntryLocalPath;
        // A blank path, or a path whose file no longer exists on disk, stops here before the
        // loader reads anything.
        if (string.IsNullOrWhiteSpace(selectedPath) || !File.Exists(selectedPath))
        {
            await DisplayAlertAsync("Unable to Preview Artifact", "Select a saved artifact file first.", "OK");
            return;
        }

        var previewResult = StructuredTextFilePreviewLoader.TryLoad(
            selectedPath,
            selectedArtifactEntry?.Name,
            selectedArtifactEntry?.Entry.MimeType);
        // The viewer page is built from Request, so a null Request is treated as a failure even
        // when IsSuccess is true.
        if (!previewResult.IsSuccess || previewResult.Request == null)
        {
            await DisplayAlertAsync(
                "Preview Unavailable",
                string.IsNullOrWhiteSpace(previewResult.Message)
                    ? $"Studio cannot preview '{selectedArtifactEntry?.Name ?? Path.GetFileName(selectedPath)}'."
                    : previewResult.Message,
                "OK");
            return;
        }

        // The fallback window may not be the one hosting this panel.
        var navigation = Window?.Page?.Navigation ?? Microsoft.Maui.Controls.Application.Current?.Windows.FirstOrDefault()?.Page?.Navigation;
        if (navigation is null)
        {
            await DisplayAlertAsync("Unable to Preview Artifact", "The current window could not present the text preview.", "OK");
            return;
        }

        // Passing false presents the modal page without animation.
        await navigation.PushModalAsync(new StructuredTextViewerPage(previewResult.Request), false);
    }

    private async Task PreviewArchiveBreakdownAsync(SessionViewModel session)
    {
        var navigation = Window?.Page?.Navigation ?? Microsoft.Maui.Controls.Application.Current?.Windows.FirstOrDefault()?.Page?.Navigation;
        if (navigation is null)
        {
            await DisplayAlertAsync("Unable to Open Archive Breakdown", "The current window could not present the breakdown.", "OK");
            return;
        }

        await navigation.PushModalAsync(new SessionArchiveBreakdownPage(session), false);
    }

    private async Task PreviewExportSessionAsync(SessionViewModel session)
    {
        var navigation = Window?.Page?.Navigation ?? Microsoft.Maui.Controls.Application.Current?.Windows.FirstOrDefault()?.Page?.Navigation;
        if (navigation is null)
        {
            await DisplayAlertAsync("Unable to Open Export", "The current window could not present export options.", "OK");
            return;
        }

        // The toast callback lets the export page report its outcome through this panel.
        await navigation.PushModalAsync(new SessionExportPage(
            ViewModel.Dashboard,
            session,
            ShowContextActionToastAsync), false);
    }

    private async Task PreviewSessionPropertiesAsync(SessionViewModel session)
    {
        var navigation = Window?.Page?.Navigation ?? Microsoft.Maui.Controls.Application.Current?.Windows.FirstOrDefault()?.Page?.Navigation;
        if (navigation is null)
        {
            await DisplayAlertAsync("Unable to Open Session Properties", "The current window could not present session properties.", "OK");
            return;
        }

        await navigation.PushModalAsync(new SessionPropertiesPage(
            ViewModel.Dashboard,
            session,
            ShowContextActionToastAsync), false);
    }

    private async Task PreviewTelemetryAnalysisEventAsync(
        SessionViewModel session,
        TelemetryAnalysisEventViewModel analysisEvent)
    {
        var navigation = Window?.Page?.Navigation ?? Microsoft.Maui.Controls.Application.Current?.Windows.FirstOrDefault()?.Page?.Navigation;
        if (navigation is null)
        {
            await DisplayAlertAsync("Unable to Open Telemetry Analysis", "The current window could not present the analysis.", "OK");
            return;
        }

        // The page supplies only the annotation; the lambda adds the session and event it was
        // opened with.
        await navigation.PushModalAsync(new TelemetryAnalysisEventPage(
            session,
            analysisEvent,
            annotation => CreateTelemetryAnalysisAnnotation(session, analysisEvent, annotation),
            ShowContextActionToastAsync), false);
    }
}
