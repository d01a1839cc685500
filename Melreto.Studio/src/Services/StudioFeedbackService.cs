/*
 * Collects a user's feedback form, validates it, gathers optional Studio and MCP log excerpts
 * along with app, host, preference, session and machine details, and posts everything as one JSON
 * document to a Supabase edge function using the signed-in account's access token. SubmitAsync
 * drives the flow: it normalizes the submission, rejects an empty message or tag list, captures
 * the opted-in logs, builds the payload, uploads it, and records an analytics event only after a
 * successful upload. Log capture joins an in-memory buffer with the tails of the most recently
 * written log files, capping each by bytes and then by characters so the upload stays bounded.
 * Most capture helpers turn read errors into text or error fields instead of throwing, so one
 * unreadable file or a failing session lookup does not block the submission.
 */
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Melreto.Core;
using Melreto.Host;
using Melreto.Infrastructure;
using Melreto.Studio.Analytics;
using Melreto.Studio.Accounts;
using Melreto.Studio.Leads;
using Melreto.Studio.Logging;
using Melreto.Studio.Preferences;
using Melreto.Studio.Web;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;

namespace Melreto.Studio.Services;

/// <summary>
/// Holds only injected dependencies, so all per-submission data lives in locals and parameters.
/// </summary>
internal sealed class StudioFeedbackService : IStudioFeedbackService
{
    /// <summary>
    /// Read with Environment.GetEnvironmentVariable on every upload rather than once at
    /// construction, so a changed value is used on the next submission.
    /// </summary>
    private const string SupabaseUrlEnvironmentVariable = "MELRETO_SUPABASE_URL";
    /// <summary>
    /// For the key, this variable is tried first, then the anon-key variable, then the built-in
    /// default; the first non-blank value is used, trimmed.
    /// </summary>
    private const string SupabasePublishableKeyEnvironmentVariable = "MELRETO_SUPABASE_PUBLISHABLE_KEY";
    private const string SupabaseAnonKeyEnvironmentVariable = "MELRETO_SUPABASE_ANON_KEY";
    /// <summary>
    /// Used by NormalizeBaseUrl when the URL variable is unset or blank.
    /// </summary>
    private const string DefaultSupabaseUrl = "https://feedback-project.example";
    private const string DefaultSupabasePublishableKey = "<SUPABASE_PUBLISHABLE_KEY>";
    /// <summary>
    /// Cap on the server text quoted in a failure message; longer text is cut and gets "..."
    /// appended.
    /// </summary>
    private const int MaximumErrorBodyLength = 500;
    /// <summary>
    /// Cap for LimitText on the whole combined Studio log text; when it is exceeded, the end is
    /// kept and the oldest text is dropped.
    /// </summary>
    private const int MaximumStudioLogCharacters = 160000;
    /// <summary>
    /// Same end-keeping cap for the combined MCP log text, which includes the serialized audit
    /// entries and the audit file tails.
    /// </summary>
    private const int MaximumMcpLogCharacters = 220000;
    /// <summary>
    /// Bytes read from the end of each log file: 96 * 1024 = 98,304.
    /// </summary>
    private const int MaximumFileTailBytes = 96 * 1024;
    /// <summary>
    /// Number of newest files, by last write time, that are tailed from each log directory.
    /// </summary>
    private const int MaximumRecentLogFiles = 3;
    /// <summary>
    /// Only the newest audit entries up to this count are sent.
    /// </summary>
    private const int MaximumAuditEntries = 100;
    /// <summary>
    /// Each audit request and response body is cut to its last 4,000 characters.
    /// </summary>
    private const int MaximumAuditBodyCharacters = 4000;
    /// <summary>
    /// Bounds the session items list; the session counts still cover every session.
    /// </summary>
    private const int MaximumSessionSummaries = 50;
    /// <summary>
    /// Indented output for the audit entries embedded in the MCP log text.
    /// </summary>
    private static readonly JsonSerializerOptions PrettyJson = new() { WriteIndented = true };

    private readonly IApplicationPaths applicationPaths;
    private readonly HttpClient httpClient;
    private readonly HostRuntime hostRuntime;
    private readonly IUserPreferences userPreferences;
    private readonly IStudioLeadCaptureService leadCaptureService;
    private readonly IApplicationLoggerFactory loggerFactory;
    private readonly IStudioAnalyticsService analyticsService;

    /// <summary>
    /// Keeps the wrapper's HttpClient rather than the wrapper itself; a null dependency throws
    /// ArgumentNullException at construction.
    /// </summary>
    public StudioFeedbackService(
        IApplicationPaths applicationPaths,
        ISharedHttpClient sharedHttpClient,
        HostRuntime hostRuntime,
        IUserPreferences userPreferences,
        IStudioLeadCaptureService leadCaptureService,
        IApplicationLoggerFactory loggerFactory,
        IStudioAnalyticsService analyticsService)
    {
        this.applicationPaths = applicationPaths ?? throw new ArgumentNullException(nameof(applicationPaths));
        ArgumentNullException.ThrowIfNull(sharedHttpClient);
        this.hostRuntime = hostRuntime ?? throw new ArgumentNullException(nameof(hostRuntime));
        this.userPreferences = userPreferences ?? throw new ArgumentNullException(nameof(userPreferences));
        this.leadCaptureService = leadCaptureService ?? throw new ArgumentNullException(nameof(leadCaptureService));
        this.loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
        this.analyticsService = analyticsService ?? throw new ArgumentNullException(nameof(analyticsService));
        httpClient = sharedHttpClient.HttpClient;
    }

    /// <summary>
    /// Validation problems, a missing sign-in and upload errors come back as Failure results; only
    /// a null submission throws, and cancellation by the caller propagates as
    /// OperationCanceledException.
    /// </summary>
    public async Task<FeedbackSubmissionResult> SubmitAsync(StudioFeedbackSubmission submission, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(submission);

        var normalized = NormalizeSubmission(submission);
        // Checks run on normalized values, so a message of only spaces fails here; tags [" ui ",
        // "UI", ""] normalize to ["ui"], which passes the count check.
        if (string.IsNullOrWhiteSpace(normalized.Message))
        {
            return FeedbackSubmissionResult.Failure("Feedback details are required.");
        }

        if (normalized.FeatureTags.Count == 0)
        {
            return FeedbackSubmissionResult.Failure("Choose at least one impacted feature.");
        }

        // One timestamp is reused for the top-level field and the studio details so the two always
        // match.
        var submittedAtUtc = DateTimeOffset.UtcNow;
        // Logs are captured only when the user opted in; the empty bundle and empty string become
        // null log fields in the payload.
        var mcpLogs = normalized.IncludeMcpLogs ? CaptureMcpLogs() : McpLogBundle.Empty;
        var studioLogs = normalized.IncludeStudioLogs ? CaptureStudioLogs() : string.Empty;
        var payload = CreateSupabasePayload(normalized, submittedAtUtc, studioLogs, mcpLogs);
        var result = await SubmitToSupabaseAsync(payload, cancellationToken).ConfigureAwait(false);
        // A failed upload returns its result unchanged and records no analytics event.
        if (!result.IsSuccess)
        {
            return result;
        }

        // The event carries only the tags and the two opt-in flags, not the message, contact data
        // or logs.
        analyticsService.Capture(
            nameof(StudioFeedbackService),
            "studio_feedback_submitted",
            new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["featureTags"] = normalized.FeatureTags,
                ["includeStudioLogs"] = normalized.IncludeStudioLogs,
                ["includeMcpLogs"] = normalized.IncludeMcpLogs,
            });
        return FeedbackSubmissionResult.Success();
    }

    /// <summary>
    /// Checks sign-in, resolves the endpoint and key, and posts the wrapped payload; HTTP errors
    /// and exceptions become Failure results.
    /// </summary>
    private async Task<FeedbackSubmissionResult> SubmitToSupabaseAsync(Dictionary<string, object?> payload, CancellationToken cancellationToken)
    {
        // The sign-in check comes before configuration is resolved, so a signed-out user gets the
        // sign-in message whatever the configuration.
        var account = leadCaptureService.CurrentAccount;
        if (account is null || !account.HasSupabaseAccessToken)
        {
            return FeedbackSubmissionResult.Failure("Sign in before submitting feedback.");
        }

        // The URL comes from the environment or the default, trimmed of trailing slashes.
        var baseUrl = NormalizeBaseUrl(Environment.GetEnvironmentVariable(SupabaseUrlEnvironmentVariable));
        var publishableKey = FirstNonEmpty(
            Environment.GetEnvironmentVariable(SupabasePublishableKeyEnvironmentVariable),
            Environment.GetEnvironmentVariable(SupabaseAnonKeyEnvironmentVariable),
            DefaultSupabasePublishableKey);
        // Guards the case where every source for the URL or the key yields a blank value.
        if (string.IsNullOrWhiteSpace(baseUrl) || string.IsNullOrWhiteSpace(publishableKey))
        {
            return FeedbackSubmissionResult.Failure("Feedback upload is not configured.");
        }

        // Because the base URL had its trailing slashes trimmed, "host/" and "host" both produce a
        // single slash before the path.
        var requestUri = new Uri($"{baseUrl}/functions/v1/studio-feedback");
        using var request = new HttpRequestMessage(HttpMethod.Post, requestUri);
        // TryAddWithoutValidation adds the key header as given, without header-format parsing.
        request.Headers.TryAddWithoutValidation("apikey", publishableKey);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", account.AccessToken);
        // The body nests the payload under "feedback" beside a "notification" object carrying the
        // user agent string.
        request.Content = new StringContent(
            JsonSerializer.Serialize(new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["feedback"] = payload,
                ["notification"] = new Dictionary<string, object?>(StringComparer.Ordinal)
                {
                    ["userAgent"] = CreateFeedbackUserAgent(),
                },
            }),
            Encoding.UTF8,
            "application/json");

        try
        {
            // The request is disposed when the method returns, whichever path is taken.
            using var response = await httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
            if (response.IsSuccessStatusCode)
            {
                return FeedbackSubmissionResult.Success();
            }

            // On a non-success status the body is read so the server's explanation can be quoted
            // in the failure message.
            var responseBody = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            return FeedbackSubmissionResult.Failure(CreateSupabaseFailureMessage(response, responseBody));
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Only the caller's own cancellation is rethrown; the filter sends every other
            // cancellation to the general handler below.
            throw;
        }
        catch (Exception exception)
        {
            // The client's timeout also ends in a cancellation exception; with the caller's token
            // not cancelled it is a failed upload.
            return FeedbackSubmissionResult.Failure($"Unable to submit feedback: {exception.Message}");
        }
    }

    /// <summary>
    /// Contact fields fall back to the current lead when the form leaves them blank; blank title
    /// and contact values, and blank or absent logs, are sent as JSON null.
    /// </summary>
    private Dictionary<string, object?> CreateSupabasePayload(StudioFeedbackSubmission submission, DateTimeOffset submittedAtUtc, string studioLogs, McpLogBundle mcpLogs)
    {
        var lead = leadCaptureService.Current;
        // With a blank form email and a lead email, the lead's is used; if both are blank
        // FirstNonEmpty returns empty and the field becomes null.
        var contactEmail = FirstNonEmpty(submission.ContactEmail, lead?.Email);
        var contactName = FirstNonEmpty(submission.ContactName, lead?.FullName);
        // mcp_audit_entries is always an array: with MCP logs off, the empty bundle supplies an
        // empty one.
        return new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["title"] = string.IsNullOrWhiteSpace(submission.Title) ? null : submission.Title,
            ["message"] = submission.Message,
            ["feature_tags"] = submission.FeatureTags,
            ["contact_email"] = string.IsNullOrWhiteSpace(contactEmail) ? null : contactEmail,
            ["contact_name"] = string.IsNullOrWhiteSpace(contactName) ? null : contactName,
            ["source"] = "studio",
            ["studio_version"] = AppInfo.Current.VersionString,
            ["submitted_at_utc"] = submittedAtUtc.ToString("O"),
            ["studio_details"] = CreateStudioDetails(submittedAtUtc),
            ["environment_details"] = CreateEnvironmentDetails(),
            ["studio_logs"] = string.IsNullOrWhiteSpace(studioLogs) ? null : studioLogs,
            ["mcp_logs"] = string.IsNullOrWhiteSpace(mcpLogs.Text) ? null : mcpLogs.Text,
            ["mcp_audit_entries"] = mcpLogs.AuditEntries,
        };
    }

    /// <summary>
    /// Format is Name/Version (Platform DeviceVersion; OS description), built from MAUI AppInfo and
    /// DeviceInfo plus RuntimeInformation.
    /// </summary>
    private static string CreateFeedbackUserAgent()
    {
        return $"{AppInfo.Current.Name}/{AppInfo.Current.VersionString} ({DeviceInfo.Current.Platform} {DeviceInfo.Current.VersionString}; {RuntimeInformation.OSDescription})";
    }

    /// <summary>
    /// Snapshot of app identity, theme, paths, logging settings, MCP and host state, user
    /// preferences and sessions at submission time.
    /// </summary>
    private Dictionary<string, object?> CreateStudioDetails(DateTimeOffset submittedAtUtc)
    {
        // A failed session lookup yields an empty list and an error message, which is reported as
        // captureError with a count of 0.
        var sessions = CaptureSessionSummaries(out var sessionCaptureError);
        // count and liveCount are taken over the full list, while items holds at most 50
        // summaries; with 70 sessions, count is 70 and 50 items are sent.
        return new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["submittedAtUtc"] = submittedAtUtc.ToString("O"),
            ["app"] = new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["name"] = AppInfo.Current.Name,
                ["packageName"] = AppInfo.Current.PackageName,
                ["versionString"] = AppInfo.Current.VersionString,
                ["buildString"] = AppInfo.Current.BuildString,
                ["requestedTheme"] = Application.Current?.RequestedTheme.ToString(),
                ["userAppTheme"] = Application.Current?.UserAppTheme.ToString(),
            },
            ["paths"] = new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["applicationDataPath"] = applicationPaths.ApplicationDataPath,
                ["applicationLogsPath"] = applicationPaths.ApplicationLogsPath,
                ["applicationTempPath"] = applicationPaths.ApplicationTempPath,
                ["currentLogFilePath"] = loggerFactory.LogFilePath,
            },
            ["logging"] = new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["minimumLogLevel"] = loggerFactory.MinimumLogLevel.ToString(),
                ["bufferCapacity"] = MutableApplicationLogBuffer.Instance.Capacity,
                ["bufferLineCount"] = MutableApplicationLogBuffer.Instance.Logs.Count,
            },
            ["mcp"] = new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["endpoint"] = hostRuntime.McpEndpoint,
                ["statusText"] = hostRuntime.McpStatusText,
                ["connectedClientCount"] = hostRuntime.McpConnectedClientCount,
                ["lastRequestUtc"] = hostRuntime.McpLastRequestUtc?.ToString("O"),
            },
            ["hostRuntime"] = new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["isRunning"] = hostRuntime.IsRunning,
                ["baseFolderPath"] = hostRuntime.BaseFolderPath,
                ["startupWarnings"] = hostRuntime.StartupWarnings,
            },
            ["preferences"] = new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["preferredTheme"] = userPreferences.PreferredTheme,
                ["preferredLanguage"] = userPreferences.PreferredLanguage,
                ["useDeviceLanguage"] = userPreferences.UseDeviceLanguage,
                ["lastOpenedRoute"] = userPreferences.LastOpenedRoute,
                ["logCaptureLevel"] = userPreferences.LogCaptureLevel,
                ["updateReleaseChannel"] = userPreferences.UpdateReleaseChannel,
                ["captureMcpLogs"] = userPreferences.CaptureMcpLogs,
                ["captureFullMcpTrafficToDisk"] = userPreferences.CaptureFullMcpTrafficToDisk,
                ["sessionAutoCleanupEnabled"] = userPreferences.SessionAutoCleanupEnabled,
                ["sessionAutoCleanupRetentionDays"] = userPreferences.SessionAutoCleanupRetentionDays,
                ["sessionAutoCleanupMaximumCacheBytes"] = userPreferences.SessionAutoCleanupMaximumCacheBytes,
            },
            ["sessions"] = new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["count"] = sessions.Count,
                ["liveCount"] = sessions.Count(session => !session.IsHistorical),
                ["captureError"] = sessionCaptureError,
                ["items"] = sessions.Take(MaximumSessionSummaries).Select(CreateSessionSummary).ToArray(),
            },
        };
    }

    /// <summary>
    /// Machine, process, runtime, time zone and device facts; the device part comes from a helper
    /// that turns its own exceptions into an error field.
    /// </summary>
    private Dictionary<string, object?> CreateEnvironmentDetails()
    {
        return new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["machine"] = new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["machineName"] = Environment.MachineName,
                ["processorCount"] = Environment.ProcessorCount,
                ["is64BitOperatingSystem"] = Environment.Is64BitOperatingSystem,
                ["is64BitProcess"] = Environment.Is64BitProcess,
                ["systemPageSize"] = Environment.SystemPageSize,
            },
            ["process"] = new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["processId"] = Environment.ProcessId,
                ["processPath"] = Environment.ProcessPath,
                ["commandLine"] = Environment.CommandLine,
                ["currentDirectory"] = Environment.CurrentDirectory,
                ["appContextBaseDirectory"] = AppContext.BaseDirectory,
            },
            ["runtime"] = new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["frameworkDescription"] = RuntimeInformation.FrameworkDescription,
                ["osDescription"] = RuntimeInformation.OSDescription,
                ["osArchitecture"] = RuntimeInformation.OSArchitecture.ToString(),
                ["processArchitecture"] = RuntimeInformation.ProcessArchitecture.ToString(),
                ["runtimeIdentifier"] = RuntimeInformation.RuntimeIdentifier,
                ["osVersion"] = Environment.OSVersion.ToString(),
            },
            ["timeZone"] = new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["id"] = TimeZoneInfo.Local.Id,
                ["displayName"] = TimeZoneInfo.Local.DisplayName,
                ["baseUtcOffset"] = TimeZoneInfo.Local.BaseUtcOffset.ToString(),
            },
            ["device"] = CreateDeviceDetails(),
        };
    }

    /// <summary>
    /// In-memory lines come first, then file tails, each as a titled section separated by blank
    /// lines.
    /// </summary>
    private string CaptureStudioLogs()
    {
        var sections = new List<string>();
        // TakeLast with the buffer's capacity keeps at most that many of the newest lines.
        var inMemoryLines = MutableApplicationLogBuffer.Instance.Logs.TakeLast(MutableApplicationLogBuffer.Instance.Capacity).ToArray();
        if (inMemoryLines.Length > 0)
        {
            sections.Add("== In-memory Studio log buffer ==" + Environment.NewLine + string.Join(Environment.NewLine, inMemoryLines));
        }

        // The current log file is listed first so its tail comes right after the in-memory
        // section.
        var logFilePaths = new List<string>();
        if (!string.IsNullOrWhiteSpace(loggerFactory.LogFilePath))
        {
            logFilePaths.Add(loggerFactory.LogFilePath);
        }

        // A missing or unreadable logs directory adds nothing.
        logFilePaths.AddRange(EnumerateRecentFiles(applicationPaths.ApplicationLogsPath, "*.log", MaximumRecentLogFiles));

        // Distinct drops the current log file when it is also one of the recent files, so it is
        // not read twice; the ordinal comparison treats paths that differ only in case as
        // different.
        AddFileTailSections(sections, "Studio log file", logFilePaths.Distinct(StringComparer.Ordinal), MaximumFileTailBytes);
        // The 98,304-byte tails and the buffer can together exceed the cap, in which case
        // LimitText keeps the last 160,000 characters.
        return LimitText(string.Join(Environment.NewLine + Environment.NewLine, sections), MaximumStudioLogCharacters);
    }

    /// <summary>
    /// Audit entries appear twice: as a structured array for the payload and serialized inside the
    /// text section.
    /// </summary>
    private McpLogBundle CaptureMcpLogs()
    {
        // TakeLast(100) keeps the newest entries, assuming the host returns them oldest first.
        var auditEntries = hostRuntime.GetMcpAuditLogEntries()
            .TakeLast(MaximumAuditEntries)
            .Select(CreateMcpAuditEntryPayload)
            .ToArray();

        var sections = new List<string>();
        if (auditEntries.Length > 0)
        {
            sections.Add("== Recent MCP audit entries ==" + Environment.NewLine + JsonSerializer.Serialize(auditEntries, PrettyJson));
        }

        // Traffic audit files are expected as *.jsonl in an mcp-audit subfolder of the logs
        // directory.
        var auditDirectoryPath = Path.Combine(applicationPaths.ApplicationLogsPath, "mcp-audit");
        AddFileTailSections(sections, "MCP traffic audit file", EnumerateRecentFiles(auditDirectoryPath, "*.jsonl", MaximumRecentLogFiles), MaximumFileTailBytes);

        // The character cap applies only to the text; the structured entries are sent whole apart
        // from their own body limits.
        return new McpLogBundle(LimitText(string.Join(Environment.NewLine + Environment.NewLine, sections), MaximumMcpLogCharacters), auditEntries);
    }

    /// <summary>
    /// Any exception from the host is caught and its message returned through error, so session
    /// details never stop a submission.
    /// </summary>
    private IReadOnlyList<AppSessionSnapshot> CaptureSessionSummaries(out string? error)
    {
        try
        {
            error = null;
            return hostRuntime.GetSessionSummaries();
        }
        catch (Exception exception)
        {
            error = exception.Message;
            return Array.Empty<AppSessionSnapshot>();
        }
    }

    /// <summary>
    /// Sends counts of logs, metrics, images, analyses and annotations rather than their contents,
    /// keeping the summary small.
    /// </summary>
    private static Dictionary<string, object?> CreateSessionSummary(AppSessionSnapshot session)
    {
        return new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["sessionId"] = session.SessionId,
            ["appId"] = session.AppId,
            ["clientName"] = session.ClientName,
            ["status"] = session.Status,
            ["createdUtc"] = session.CreatedUtc.ToString("O"),
            ["lastUpdatedUtc"] = session.LastUpdatedUtc.ToString("O"),
            ["isHistorical"] = session.IsHistorical,
            ["isPinned"] = session.IsPinned,
            ["appState"] = session.AppState.ToString(),
            ["cacheSizeBytes"] = session.CacheSizeBytes,
            ["configId"] = session.ConfigId,
            ["processSessionId"] = session.ProcessSessionId,
            ["logCount"] = session.Logs.Count,
            ["metricChannelCount"] = session.MetricChannels.Count,
            ["metricSampleCount"] = session.Metrics.Count,
            ["imageCount"] = session.Images.Count,
            ["analysisCount"] = session.Analyses.Count,
            ["annotationCount"] = session.Annotations.Count,
            ["tags"] = session.Tags,
        };
    }

    /// <summary>
    /// Any exception while reading DeviceInfo turns into a dictionary with only captureError.
    /// </summary>
    private static Dictionary<string, object?> CreateDeviceDetails()
    {
        try
        {
            var device = DeviceInfo.Current;
            return new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["name"] = device.Name,
                ["manufacturer"] = device.Manufacturer,
                ["model"] = device.Model,
                ["platform"] = device.Platform.ToString(),
                ["idiom"] = device.Idiom.ToString(),
                ["deviceType"] = device.DeviceType.ToString(),
                ["versionString"] = device.VersionString,
            };
        }
        catch (Exception exception)
        {
            return new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["captureError"] = exception.Message,
            };
        }
    }

    /// <summary>
    /// Body lengths are recorded before truncation, so the receiver can tell how much of each
    /// 4,000-character body was dropped.
    /// </summary>
    private static Dictionary<string, object?> CreateMcpAuditEntryPayload(HostRuntimeMcpAuditEntry entry)
    {
        return new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["entryId"] = entry.EntryId,
            ["receivedUtc"] = entry.ReceivedUtc.ToString("O"),
            ["httpMethod"] = entry.HttpMethod,
            ["path"] = entry.Path,
            ["rpcMethod"] = entry.RpcMethod,
            ["clientName"] = entry.ClientName,
            ["sessionId"] = entry.SessionId,
            ["protocolVersion"] = entry.ProtocolVersion,
            ["isNotification"] = entry.IsNotification,
            ["isSuccess"] = entry.IsSuccess,
            ["httpStatusCode"] = entry.HttpStatusCode,
            ["durationMs"] = entry.DurationMs,
            ["outcome"] = entry.Outcome,
            ["requestBodyChars"] = entry.RequestBody.Length,
            ["responseBodyChars"] = entry.ResponseBody.Length,
            ["requestBody"] = LimitText(entry.RequestBody, MaximumAuditBodyCharacters),
            ["responseBody"] = LimitText(entry.ResponseBody, MaximumAuditBodyCharacters),
        };
    }

    /// <summary>
    /// Blank paths are skipped and the rest trimmed; files whose tail is blank add no section,
    /// while a read error message does form a section.
    /// </summary>
    private static void AddFileTailSections(
        ICollection<string> sections,
        string title,
        IEnumerable<string> filePaths,
        int maximumTailBytes)
    {
        foreach (var filePath in filePaths.Where(path => !string.IsNullOrWhiteSpace(path)).Select(path => path.Trim()))
        {
            var tail = ReadFileTail(filePath, maximumTailBytes);
            if (string.IsNullOrWhiteSpace(tail))
            {
                continue;
            }

            sections.Add($"== {title}: {filePath} =={Environment.NewLine}{tail}");
        }
    }

    /// <summary>
    /// Lists only the top level of the directory, newest last write first; a missing directory or
    /// any I/O error gives an empty list.
    /// </summary>
    private static IReadOnlyList<string> EnumerateRecentFiles(string? directoryPath, string searchPattern, int maximumCount)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(directoryPath) || !Directory.Exists(directoryPath))
            {
                return Array.Empty<string>();
            }

            return Directory.EnumerateFiles(directoryPath, searchPattern)
                .OrderByDescending(File.GetLastWriteTimeUtc)
                .Take(maximumCount)
                .ToArray();
        }
        catch
        {
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// Returns the last bytes of a file as UTF-8 text, with a marker when truncated, or an error
    /// text instead of throwing.
    /// </summary>
    private static string ReadFileTail(string filePath, int maximumBytes)
    {
        try
        {
            if (!File.Exists(filePath))
            {
                return string.Empty;
            }

            // The share flags let the file be opened while the logger still has it open for
            // writing or deletion.
            using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            // Math.Max(1, ...) makes a cap of zero or less read one byte; a 200,000-byte file with
            // the 98,304 cap seeks to offset 101,696.
            var bytesToRead = (int)Math.Min(stream.Length, Math.Max(1, maximumBytes));
            // Only an empty file reaches this, since the byte count is at least one otherwise.
            if (bytesToRead == 0)
            {
                return string.Empty;
            }

            if (stream.Length > bytesToRead)
            {
                stream.Seek(-bytesToRead, SeekOrigin.End);
            }

            var buffer = new byte[bytesToRead];
            var read = stream.Read(buffer, 0, bytesToRead);
            // Only the bytes actually read are decoded; a tail that starts mid-character may begin
            // with a replacement character.
            var content = Encoding.UTF8.GetString(buffer, 0, read);
            // The marker is added only when the file was longer than the bytes read.
            return stream.Length > bytesToRead
                ? $"[truncated to last {bytesToRead} bytes]{Environment.NewLine}{content}"
                : content;
        }
        catch (Exception exception)
        {
            // The error text names only the file, not its directory.
            return $"[unable to read {Path.GetFileName(filePath)}: {exception.Message}]";
        }
    }

    /// <summary>
    /// Tags are trimmed, blank ones removed and duplicates removed ignoring case, keeping the first
    /// spelling; the log opt-in flags are copied unchanged.
    /// </summary>
    private static StudioFeedbackSubmission NormalizeSubmission(StudioFeedbackSubmission submission)
    {
        return new StudioFeedbackSubmission(
            NormalizeOptionalValue(submission.Title),
            NormalizeRequiredValue(submission.Message),
            submission.FeatureTags
                .Where(tag => !string.IsNullOrWhiteSpace(tag))
                .Select(tag => tag.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray(),
            NormalizeOptionalValue(submission.ContactEmail),
            NormalizeOptionalValue(submission.ContactName),
            submission.IncludeStudioLogs,
            submission.IncludeMcpLogs);
    }

    /// <summary>
    /// A blank body falls back to the reason phrase; a 401 with an empty body gives "Supabase
    /// returned 401 Unauthorized: " followed by that phrase.
    /// </summary>
    private static string CreateSupabaseFailureMessage(HttpResponseMessage response, string? responseBody)
    {
        var detail = string.IsNullOrWhiteSpace(responseBody) ? response.ReasonPhrase : responseBody.Trim();
        if (detail?.Length > MaximumErrorBodyLength)
        {
            detail = detail[..MaximumErrorBodyLength] + "...";
        }

        return $"Unable to submit feedback. Supabase returned {(int)response.StatusCode} {response.StatusCode}: {detail}";
    }

    /// <summary>
    /// Trailing slashes are trimmed after the fallback, so the default URL is trimmed too.
    /// </summary>
    private static string NormalizeBaseUrl(string? value)
        => FirstNonEmpty(value, DefaultSupabaseUrl).TrimEnd('/');

    /// <summary>
    /// Blank or null becomes an empty string; anything else is trimmed.
    /// </summary>
    private static string NormalizeRequiredValue(string? value)
        => string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();

    /// <summary>
    /// Same result as NormalizeRequiredValue: empty string for blank or null input, otherwise
    /// trimmed.
    /// </summary>
    private static string NormalizeOptionalValue(string? value)
        => string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();

    /// <summary>
    /// Returns the first value that is not null or whitespace, trimmed; empty string when none
    /// qualifies.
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
    /// Keeps the end of over-long text: a 5,000-character body with a 4,000 cap becomes the marker
    /// plus its last 4,000 characters; null becomes empty.
    /// </summary>
    private static string LimitText(string? value, int maximumCharacters)
    {
        if (string.IsNullOrEmpty(value) || value.Length <= maximumCharacters)
        {
            return value ?? string.Empty;
        }

        return $"[truncated to last {maximumCharacters} characters]{Environment.NewLine}{value[^maximumCharacters..]}";
    }

    /// <summary>
    /// Pairs the capped MCP log text with the structured audit entries so both come from one
    /// capture.
    /// </summary>
    private sealed record McpLogBundle(
        string Text,
        IReadOnlyList<Dictionary<string, object?>> AuditEntries)
    {
        /// <summary>
        /// Used when MCP logs are not requested: empty text, which becomes null, and an empty entry
        /// array.
        /// </summary>
        public static McpLogBundle Empty { get; } = new(string.Empty, Array.Empty<Dictionary<string, object?>>());
    }
}
