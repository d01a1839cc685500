/*
 * Sends Studio analytics events to a PostHog ingestion endpoint on a background loop. The capture,
 * page-view and identify calls build a property dictionary, drop values whose keys look sensitive,
 * hash identifier-like values and shorten long strings. Each result is wrapped with the current
 * distinct id and a UTC timestamp and placed on an unbounded channel, which one background loop
 * drains by posting each event as JSON. A pending counter, raised on enqueue and lowered after
 * each send attempt, caps the backlog and lets FlushAsync wait for it to drain. The distinct id
 * starts as an anonymous id stored in the application data folder, changes on Identify and returns
 * on Reset. Internal events go to a local log file, and errors while writing it are swallowed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Melreto.Infrastructure;
using Melreto.Studio.Web;
using Microsoft.Maui.ApplicationModel;

namespace Melreto.Studio.Analytics;

internal sealed class PostHogAnalyticsService : IStudioAnalyticsService
{
    /// <summary>
    /// Both variables are read only once, in the constructor, so changing them later has no effect
    /// on a running instance.
    /// </summary>
    private const string ApiHostEnvironmentVariable = "MELRETO_POSTHOG_API_HOST";
    private const string ApiKeyEnvironmentVariable = "MELRETO_POSTHOG_TOKEN";
    private const string DefaultApiHost = "https://us.i.posthog.com";
    private const string DefaultApiKey = "<POSTHOG_PROJECT_API_KEY>";
    private const string StudioPageViewHost = "pages.example";
    private const string StudioPageViewBaseUrl = "https://pages.example";
    private const string AnonymousDistinctIdFileName = "posthog.distinct-id";
    private const string AnonymousDistinctIdPrefix = "anon_";
    private const string DiagnosticsFileName = "posthog-analytics.log";
    /// <summary>
    /// Each value written to the diagnostics log is cut to this many characters before it is
    /// quoted.
    /// </summary>
    private const int MaximumDiagnosticsValueLength = 500;
    /// <summary>
    /// When this many events are queued or still being sent, new events are discarded instead of
    /// queued.
    /// </summary>
    private const int MaximumPendingEventCount = 250;
    /// <summary>
    /// Applies to sanitized string properties, page names and page paths; hashed identifiers are 16
    /// characters and never reach this limit.
    /// </summary>
    private const int MaximumStringLength = 120;
    private readonly HttpClient httpClient;
    private readonly System.Threading.Channels.Channel<PostHogEnvelope> queue;
    private readonly string ingestUrl;
    private readonly string apiKey;
    private readonly string anonymousDistinctId;
    private readonly string appVersion;
    private readonly string diagnosticsLogPath;
    private readonly string osPlatform;
    /// <summary>
    /// A property key that contains any of these fragments, ignoring case, has its value removed.
    /// Matching is by substring, so keys like "filepath" or "user_message_count" are dropped as
    /// well.
    /// </summary>
    private readonly static string[] SensitivePropertyFragments =
    [
        "exception",
        "fingerprint",
        "json",
        "key_id",
        "keyid",
        "message",
        "path",
        "payload",
        "pem",
        "private",
        "public",
        "secret",
        "stack",
        "token",
        "uri",
        "url"
    ];
    /// <summary>
    /// Read and written only inside a lock on gate, so capture calls on other threads see either
    /// the old or the new id as a whole.
    /// </summary>
    private string currentDistinctId;
    /// <summary>
    /// Number of envelopes accepted by Enqueue that the loop has not yet finished sending; changed
    /// only through Interlocked and read with Volatile.
    /// </summary>
    private int pendingEventCount;
    private readonly object gate = new();
    /// <summary>
    /// Limits drop logging to the first three drops: Interlocked.Decrement goes below zero after
    /// that and the log line is skipped.
    /// </summary>
    private int remainingDropDiagnostics = 3;
    /// <summary>
    /// Only the first three accepted sends are logged; only the background loop touches this field.
    /// </summary>
    private int remainingSuccessDiagnostics = 3;

    public PostHogAnalyticsService(IApplicationPaths applicationPaths, ISharedHttpClient sharedHttpClient)
    {
        ArgumentNullException.ThrowIfNull(applicationPaths);
        ArgumentNullException.ThrowIfNull(sharedHttpClient);
        httpClient = sharedHttpClient.HttpClient;
        apiKey = ReadApiKey(out var apiKeySource);
        ingestUrl = NormalizeApiHost(
            Environment.GetEnvironmentVariable(ApiHostEnvironmentVariable),
            out var apiHostSource) + "/i/v0/e/";
        anonymousDistinctId = LoadOrCreateAnonymousDistinctId(applicationPaths.ApplicationDataPath);
        currentDistinctId = anonymousDistinctId;
        appVersion = ResolveAppVersion();
        diagnosticsLogPath = Path.Combine(applicationPaths.ApplicationLogsPath, DiagnosticsFileName);
        osPlatform = RuntimeInformation.OSDescription;
        // SingleReader matches the one ProcessQueueAsync loop, while capture calls from any thread
        // may write.
        queue = System.Threading.Channels.Channel.CreateUnbounded<PostHogEnvelope>(
            new System.Threading.Channels.UnboundedChannelOptions
            {
                SingleReader = true,
                SingleWriter = false
            });
        // The host is recovered by slicing the appended path back off, and only the source of the
        // key is logged, never the key itself.
        WriteDiagnostic(
            "initialized",
            new AnalyticsProperty("isEnabled", IsEnabled),
            new AnalyticsProperty("apiHost", ingestUrl[..^"/i/v0/e/".Length]),
            new AnalyticsProperty("apiHostSource", apiHostSource),
            new AnalyticsProperty("apiKeySource", apiKeySource),
            new AnalyticsProperty("distinctIdPrefix", anonymousDistinctId.StartsWith(AnonymousDistinctIdPrefix, StringComparison.Ordinal) ? AnonymousDistinctIdPrefix : "custom"),
            new AnalyticsProperty("appVersion", appVersion));
        // When the service is disabled no loop starts, and nothing is queued because every public
        // capture method returns early.
        if (IsEnabled)
        {
            _ = Task.Run(ProcessQueueAsync);
        }
    }

    public bool IsEnabled => !string.IsNullOrWhiteSpace(apiKey);

    public void Capture(string sourceTag, string eventName, IReadOnlyDictionary<string, object?>? properties = null)
    {
        if (!IsEnabled || string.IsNullOrWhiteSpace(eventName))
        {
            return;
        }

        Enqueue(new PostHogEnvelope(
            eventName.Trim(),
            GetCurrentDistinctId(),
            BuildEventProperties(sourceTag, properties),
            DateTimeOffset.UtcNow));
    }

    /// <summary>
    /// Names are trimmed and blank names skipped; if two entries trim to the same name, the later
    /// value wins. Values are sanitized later by the dictionary overload.
    /// </summary>
    public void Capture(string sourceTag, string eventName, IReadOnlyList<AnalyticsProperty>? properties)
    {
        if (!IsEnabled || string.IsNullOrWhiteSpace(eventName))
        {
            return;
        }

        var itemProperties = new Dictionary<string, object?>(StringComparer.Ordinal);
        if (properties is not null)
        {
            foreach (var property in properties)
            {
                if (!string.IsNullOrWhiteSpace(property.Name))
                {
                    itemProperties[property.Name.Trim()] = property.Value;
                }
            }
        }

        Capture(sourceTag, eventName, itemProperties);
    }

    public void CapturePageView(
        string sourceTag,
        string pageName,
        string path,
        IReadOnlyDictionary<string, object?>? properties = null)
    {
        if (!IsEnabled || string.IsNullOrWhiteSpace(pageName))
        {
            return;
        }

        // The $-prefixed keys describe the page as a synthetic web page: for the path
        // "settings?tab=2", $pathname is "/settings" and $current_url is the base URL followed by
        // "/settings".
        var normalizedPageName = NormalizePageName(pageName);
        var normalizedPath = NormalizePagePath(path);
        var eventProperties = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["surface"] = "studio",
            ["source_tag"] = sourceTag.Trim(),
            ["app_version"] = appVersion,
            ["os_platform"] = osPlatform,
            ["page_name"] = normalizedPageName,
            ["$title"] = normalizedPageName,
            ["$current_url"] = StudioPageViewBaseUrl + normalizedPath,
            ["$host"] = StudioPageViewHost,
            ["$pathname"] = normalizedPath
        };

        // Caller properties are added after the built-in keys, so a caller key such as "surface"
        // replaces the built-in value.
        if (properties is not null)
        {
            foreach (var property in properties)
            {
                if (string.IsNullOrWhiteSpace(property.Key))
                {
                    continue;
                }

                var sanitizedValue = SanitizeValue(property.Key, property.Value, redactIdentifiers: true);
                if (sanitizedValue is not null)
                {
                    eventProperties[property.Key.Trim()] = sanitizedValue;
                }
            }
        }

        Enqueue(new PostHogEnvelope(
            "$pageview",
            GetCurrentDistinctId(),
            eventProperties,
            DateTimeOffset.UtcNow));
    }

    public void Identify(string distinctId, IReadOnlyDictionary<string, object?>? properties = null)
    {
        if (!IsEnabled || string.IsNullOrWhiteSpace(distinctId))
        {
            return;
        }

        var normalizedDistinctId = distinctId.Trim();
        // The id is switched before the identify event is queued, so events captured after this
        // call carry the new id.
        lock (gate)
        {
            currentDistinctId = normalizedDistinctId;
        }

        var eventProperties = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["surface"] = "studio",
            ["app_version"] = appVersion,
            ["os_platform"] = osPlatform
        };

        if (properties is not null)
        {
            foreach (var property in properties)
            {
                if (string.IsNullOrWhiteSpace(property.Key))
                {
                    continue;
                }

                // Identifier-like values are kept as plain text here, not hashed, because they
                // become person properties; sensitive keys are still dropped.
                var sanitizedValue = SanitizeValue(property.Key, property.Value, redactIdentifiers: false);
                if (sanitizedValue is not null)
                {
                    eventProperties[property.Key.Trim()] = sanitizedValue;
                }
            }
        }

        // The person properties are nested under "$set" so they are applied to the identified
        // person, not stored as event properties.
        Enqueue(new PostHogEnvelope(
            "$identify",
            normalizedDistinctId,
            new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["$set"] = eventProperties
            },
            DateTimeOffset.UtcNow));
    }

    /// <summary>
    /// Only restores the anonymous id from construction; no event is queued.
    /// </summary>
    public void Reset()
    {
        lock (gate)
        {
            currentDistinctId = anonymousDistinctId;
        }
    }

    private string GetCurrentDistinctId()
    {
        lock (gate)
        {
            return currentDistinctId;
        }
    }

    /// <summary>
    /// Polls every 50 ms until the backlog is empty or five seconds pass. New events can still be
    /// queued while it waits.
    /// </summary>
    public async Task FlushAsync()
    {
        if (!IsEnabled)
        {
            return;
        }

        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            while (Volatile.Read(ref pendingEventCount) > 0 && !timeout.IsCancellationRequested)
            {
                // If the timeout fires during this delay, the delay throws, and the
                // OperationCanceledException handler logs the timeout.
                await Task.Delay(50, timeout.Token).ConfigureAwait(false);
            }

            var remainingEvents = Volatile.Read(ref pendingEventCount);
            WriteDiagnostic(
                remainingEvents == 0 ? "flush_completed" : "flush_timed_out",
                new AnalyticsProperty("pendingEventCount", remainingEvents));
        }
        catch (OperationCanceledException)
        {
            WriteDiagnostic(
                "flush_timed_out",
                new AnalyticsProperty("pendingEventCount", Volatile.Read(ref pendingEventCount)));
        }
        catch (Exception exception)
        {
            WriteDiagnostic(
                "flush_exception",
                new AnalyticsProperty("exceptionType", exception.GetType().FullName),
                new AnalyticsProperty("exceptionMessage", exception.Message));
        }
    }

    private void Enqueue(PostHogEnvelope envelope)
    {
        // At the cap the event is lost; only the first three drops are logged.
        if (Volatile.Read(ref pendingEventCount) >= MaximumPendingEventCount)
        {
            if (Interlocked.Decrement(ref remainingDropDiagnostics) >= 0)
            {
                WriteDiagnostic(
                    "enqueue_dropped",
                    new AnalyticsProperty("eventName", envelope.EventName),
                    new AnalyticsProperty("pendingEventCount", Volatile.Read(ref pendingEventCount)));
            }

            return;
        }

        // The counter is raised before the write so the loop can never lower it for an envelope
        // that was not yet counted. Otherwise FlushAsync could briefly see zero while an event is
        // still waiting.
        Interlocked.Increment(ref pendingEventCount);
        if (!queue.Writer.TryWrite(envelope))
        {
            Interlocked.Decrement(ref pendingEventCount);
            WriteDiagnostic("enqueue_failed", new AnalyticsProperty("eventName", envelope.EventName));
        }
    }

    /// <summary>
    /// Drains every item already available, then waits for more; the loop ends only when the
    /// channel reports no further items.
    /// </summary>
    private async Task ProcessQueueAsync()
    {
        try
        {
            while (true)
            {
                while (queue.Reader.TryRead(out var envelope))
                {
                    try
                    {
                        await SendAsync(envelope).ConfigureAwait(false);
                    }
                    finally
                    {
                        // Lowering the counter in finally keeps it matched to the queue even if a
                        // send throws, so FlushAsync is not left waiting for a slot that never
                        // frees.
                        Interlocked.Decrement(ref pendingEventCount);
                    }
                }

                if (!await queue.Reader.WaitToReadAsync().ConfigureAwait(false))
                {
                    return;
                }
            }
        }
        catch (Exception exception)
        {
            WriteDiagnostic(
                "queue_stopped",
                new AnalyticsProperty("exceptionType", exception.GetType().FullName),
                new AnalyticsProperty("exceptionMessage", exception.Message));
        }
    }

    /// <summary>
    /// One POST per event; failures are logged and the event is not retried.
    /// </summary>
    private async Task SendAsync(PostHogEnvelope envelope)
    {
        try
        {
            // The timestamp uses the round-trip "O" format of the UTC time taken when the event
            // was captured, not when it was sent.
            var payload = new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["api_key"] = apiKey,
                ["event"] = envelope.EventName,
                ["distinct_id"] = envelope.DistinctId,
                ["properties"] = envelope.Properties,
                ["timestamp"] = envelope.TimestampUtc.ToString("O", CultureInfo.InvariantCulture)
            };

            using var content = new StringContent(
                JsonSerializer.Serialize(payload),
                Encoding.UTF8,
                "application/json");
            using var response = await httpClient.PostAsync(ingestUrl, content).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                // The response body goes into the diagnostic line, where the formatter cuts it to
                // 500 characters.
                var responseBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                WriteDiagnostic(
                    "send_failed",
                    new AnalyticsProperty("eventName", envelope.EventName),
                    new AnalyticsProperty("statusCode", (int)response.StatusCode),
                    new AnalyticsProperty("reasonPhrase", response.ReasonPhrase),
                    new AnalyticsProperty("responseBody", responseBody));
            }
            else if (remainingSuccessDiagnostics > 0)
            {
                remainingSuccessDiagnostics--;
                WriteDiagnostic(
                    "send_accepted",
                    new AnalyticsProperty("eventName", envelope.EventName),
                    new AnalyticsProperty("statusCode", (int)response.StatusCode));
            }
        }
        catch (Exception exception)
        {
            WriteDiagnostic(
                "send_exception",
                new AnalyticsProperty("eventName", envelope.EventName),
                new AnalyticsProperty("exceptionType", exception.GetType().FullName),
                new AnalyticsProperty("exceptionMessage", exception.Message));
        }
    }

    /// <summary>
    /// Base keys come first, and caller keys that pass sanitizing may replace them.
    /// </summary>
    private Dictionary<string, object?> BuildEventProperties(
        string sourceTag,
        IReadOnlyDictionary<string, object?>? properties)
    {
        var eventProperties = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["surface"] = "studio",
            ["source_tag"] = sourceTag.Trim(),
            ["app_version"] = appVersion,
            ["os_platform"] = osPlatform
        };

        if (properties is null)
        {
            return eventProperties;
        }

        foreach (var property in properties)
        {
            if (string.IsNullOrWhiteSpace(property.Key))
            {
                continue;
            }

            var sanitizedValue = SanitizeValue(property.Key, property.Value, redactIdentifiers: true);
            if (sanitizedValue is not null)
            {
                eventProperties[property.Key.Trim()] = sanitizedValue;
            }
        }

        return eventProperties;
    }

    /// <summary>
    /// Returns null for a null value or a sensitive key, and callers then omit the key. Numbers and
    /// booleans pass unchanged, dates become UTC round-trip strings, enums become their names, and
    /// everything else is turned into a string and sanitized as text.
    /// </summary>
    private static object? SanitizeValue(string key, object? value, bool redactIdentifiers)
    {
        if (value is null)
        {
            return null;
        }

        var normalizedKey = key.Trim();
        if (ContainsSensitiveFragment(normalizedKey))
        {
            return null;
        }

        return value switch
        {
            string text => SanitizeString(normalizedKey, text, redactIdentifiers),
            bool or byte or sbyte or short or ushort or int or uint or long or ulong or float or double or decimal => value,
            DateTime dateTime => dateTime.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture),
            DateTimeOffset dateTimeOffset => dateTimeOffset.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture),
            Enum enumValue => enumValue.ToString(),
            _ => SanitizeString(normalizedKey, value.ToString() ?? string.Empty, redactIdentifiers)
        };
    }

    /// <summary>
    /// Blank text gives null. For identifier keys, the trimmed value is hashed when redaction is
    /// on; otherwise the text is cut to 120 characters. For example, key "projectId" with value "
    /// abc " is hashed from "abc".
    /// </summary>
    private static object? SanitizeString(string key, string value, bool redactIdentifiers)
    {
        var normalizedValue = value.Trim();
        if (string.IsNullOrWhiteSpace(normalizedValue))
        {
            return null;
        }

        if (redactIdentifiers && ShouldHashIdentifier(key))
        {
            return HashIdentifier(normalizedValue);
        }

        return normalizedValue.Length <= MaximumStringLength
            ? normalizedValue
            : normalizedValue[..MaximumStringLength];
    }

    private static string NormalizePageName(string pageName)
    {
        var normalized = pageName.Trim();
        return normalized.Length <= MaximumStringLength
            ? normalized
            : normalized[..MaximumStringLength];
    }

    /// <summary>
    /// An absolute URI is reduced to its path, and any query or fragment is cut off. A missing
    /// leading slash is added, and the result is truncated. For example, "settings#top" becomes
    /// "/settings", and empty input or a bare "?x" becomes "/".
    /// </summary>
    private static string NormalizePagePath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return "/";
        }

        var normalized = path.Trim();
        if (Uri.TryCreate(normalized, UriKind.Absolute, out var uri))
        {
            normalized = uri.AbsolutePath;
        }

        var queryIndex = normalized.IndexOfAny(['?', '#']);
        if (queryIndex >= 0)
        {
            normalized = normalized[..queryIndex];
        }

        if (string.IsNullOrWhiteSpace(normalized))
        {
            return "/";
        }

        var withLeadingSlash = normalized.StartsWith("/", StringComparison.Ordinal)
            ? normalized
            : "/" + normalized;
        return withLeadingSlash.Length <= MaximumStringLength
            ? withLeadingSlash
            : withLeadingSlash[..MaximumStringLength];
    }

    /// <summary>
    /// Case-insensitive substring test against every fragment in the list.
    /// </summary>
    private static bool ContainsSensitiveFragment(string key)
    {
        foreach (var fragment in SensitivePropertyFragments)
        {
            if (key.Contains(fragment, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Since EndsWith ignores case, any key ending in "id" matches, such as "userId", "session_id"
    /// or "grid"; the "_id" check is covered by the "Id" check.
    /// </summary>
    private static bool ShouldHashIdentifier(string key)
    {
        return key.Equals("id", StringComparison.OrdinalIgnoreCase) ||
               key.EndsWith("Id", StringComparison.OrdinalIgnoreCase) ||
               key.EndsWith("_id", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Keeps the first 8 bytes of the SHA-256 digest as 16 lowercase hex characters. The same input
    /// always gives the same output, so events can still be grouped by identifier without sending
    /// its raw value.
    /// </summary>
    private static string HashIdentifier(string value)
    {
        var hashBytes = SHA256.HashData(Encoding.UTF8.GetBytes(value));
        return Convert.ToHexString(hashBytes[..8]).ToLowerInvariant();
    }

    /// <summary>
    /// Falls back to "1.0" when the platform reports no version string.
    /// </summary>
    private static string ResolveAppVersion()
    {
        var currentVersion = AppInfo.Current.VersionString?.Trim();
        return string.IsNullOrWhiteSpace(currentVersion)
            ? "1.0"
            : currentVersion;
    }

    /// <summary>
    /// Writes one line per call: local time, a fixed tag, the event name and name=value pairs. The
    /// directory is created on demand, and every exception is swallowed so logging never interrupts
    /// analytics.
    /// </summary>
    private void WriteDiagnostic(string eventName, params AnalyticsProperty[] properties)
    {
        try
        {
            var builder = new StringBuilder();
            builder
                .Append(DateTimeOffset.Now.ToString("MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture))
                .Append(" I PostHogAnalytics: ")
                .Append(eventName);
            foreach (var property in properties)
            {
                if (string.IsNullOrWhiteSpace(property.Name))
                {
                    continue;
                }

                builder
                    .Append(' ')
                    .Append(property.Name.Trim())
                    .Append('=')
                    .Append(FormatDiagnosticValue(property.Value));
            }

            builder.AppendLine();
            var directory = Path.GetDirectoryName(diagnosticsLogPath);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }

            File.AppendAllText(diagnosticsLogPath, builder.ToString(), Encoding.UTF8);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Numbers are written in the invariant culture. Any other value is cut to 500 characters and
    /// JSON-serialized as a quoted, escaped string, so spaces or quotes inside it cannot break the
    /// name=value layout.
    /// </summary>
    private static string FormatDiagnosticValue(object? value)
    {
        return value switch
        {
            null => "null",
            bool booleanValue => booleanValue ? "true" : "false",
            byte or sbyte or short or ushort or int or uint or long or ulong or float or double or decimal =>
                Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty,
            _ => JsonSerializer.Serialize(TruncateDiagnosticValue(value.ToString() ?? string.Empty))
        };
    }

    private static string TruncateDiagnosticValue(string value)
    {
        return value.Length <= MaximumDiagnosticsValueLength
            ? value
            : value[..MaximumDiagnosticsValueLength];
    }

    /// <summary>
    /// The trimmed environment value wins when it is not blank; source records "environment" or
    /// "default" for the startup diagnostic.
    /// </summary>
    private static string ReadApiKey(out string source)
    {
        var value = Environment.GetEnvironmentVariable(ApiKeyEnvironmentVariable)?.Trim();
        if (string.IsNullOrWhiteSpace(value))
        {
            source = "default";
            return DefaultApiKey;
        }

        source = "environment";
        return value;
    }

    private static string NormalizeApiHost(string? configuredValue, out string source)
    {
        var host = string.IsNullOrWhiteSpace(configuredValue)
            ? DefaultApiHost
            : configuredValue.Trim();
        source = string.IsNullOrWhiteSpace(configuredValue)
            ? "default"
            : "environment";
        return host.TrimEnd('/');
    }

    /// <summary>
    /// Reuses the id stored in the data folder when the file holds non-blank text. Otherwise it
    /// creates "anon_" plus 32 hex digits and saves it. If any file operation throws, a fresh id is
    /// returned without being saved, so the id will differ on the next launch.
    /// </summary>
    private static string LoadOrCreateAnonymousDistinctId(string applicationDataPath)
    {
        var distinctIdPath = Path.Combine(applicationDataPath, AnonymousDistinctIdFileName);
        try
        {
            if (File.Exists(distinctIdPath))
            {
                var existingValue = File.ReadAllText(distinctIdPath).Trim();
                if (!string.IsNullOrWhiteSpace(existingValue))
                {
                    return existingValue;
                }
            }

            Directory.CreateDirectory(applicationDataPath);
            var createdValue = $"{AnonymousDistinctIdPrefix}{Guid.NewGuid():N}";
            File.WriteAllText(distinctIdPath, createdValue);
            return createdValue;
        }
        catch
        {
            return $"{AnonymousDistinctIdPrefix}{Guid.NewGuid():N}";
        }
    }

    /// <summary>
    /// An immutable snapshot of one event; the timestamp is set at capture time and serialized by
    /// SendAsync.
    /// </summary>
    private sealed record PostHogEnvelope(
        string EventName,
        string DistinctId,
        IReadOnlyDictionary<string, object?> Properties,
        DateTimeOffset TimestampUtc);
}
