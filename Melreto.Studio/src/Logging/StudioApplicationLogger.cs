/*
 * Logger that forwards selected events to product analytics. Both OnEvent overloads send an event
 * to the analytics service only when its trimmed name is in a fixed allow-list of eighteen names.
 * All other events are not sent to analytics by these overrides. Everything else, including the
 * filter, buffer and optional file writer, is handed to the base ApplicationLogger.
 */
using System.Collections.Generic;
using System.Linq;
using Melreto.Studio.Analytics;

namespace Melreto.Studio.Logging;

internal sealed class StudioApplicationLogger : ApplicationLogger
{
    private readonly IStudioAnalyticsService analyticsService;

    /// <summary>
    /// Lookup is ordinal and case-sensitive, so "Studio_Started" is not forwarded, although
    /// surrounding spaces are trimmed before the check.
    /// </summary>
    private static readonly HashSet<string> ProductAnalyticsEvents = new(StringComparer.Ordinal)
    {
        "app_definition_removed",
        "app_definition_saved",
        "live_session_started",
        "live_session_stopped",
        "pairing_completed",
        "pairing_config_exported",
        "pairing_config_imported",
        "pairing_config_issued",
        "pairing_qr_created",
        "preferred_ai_agent_changed",
        "session_analysis_completed",
        "session_analysis_failed",
        "session_analysis_requested",
        "session_export_completed",
        "session_import_completed",
        "studio_started",
        "updater_check_for_updates_requested",
        "updater_release_channel_changed"
    };

    public StudioApplicationLogger(
        string tag,
        ILogFilter filter,
        int processId,
        IMutableApplicationLogBuffer applicationLogBuffer,
        IStudioAnalyticsService analyticsService,
        LogFileWriter? logFileWriter = null)
        : base(tag, filter, processId, applicationLogBuffer, logFileWriter, true)
    {
        // A missing analytics service fails at construction rather than on the first event.
        this.analyticsService = analyticsService ?? throw new ArgumentNullException(nameof(analyticsService));
    }

    protected override void OnEvent(string eventName, IReadOnlyDictionary<string, object>? properties = null)
    {
        if (!ShouldForwardToAnalytics(eventName))
            return;

        analyticsService.Capture(Tag, eventName, properties);
    }

    /// <summary>
    /// Tuple parameters are converted in order into AnalyticsProperty values before capture.
    /// </summary>
    protected override void OnEvent(string eventName, params (string Name, object? Value)[] parameters)
    {
        if (!ShouldForwardToAnalytics(eventName))
            return;

        analyticsService.Capture(
            Tag,
            eventName,
            parameters.Select(parameter => new AnalyticsProperty(parameter.Name, parameter.Value)).ToArray());
    }

    /// <summary>
    /// The whitespace test runs first, so a null name returns false before Trim is called.
    /// </summary>
    private static bool ShouldForwardToAnalytics(string eventName)
        => !string.IsNullOrWhiteSpace(eventName)
           && ProductAnalyticsEvents.Contains(eventName.Trim());
}
