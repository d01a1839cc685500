/*
 * Holds one audit record of an MCP request and response for display. Every descriptive field is
 * fixed through init accessors, and IsSelected is the only value that can change afterwards. The
 * raw request and response bodies are kept as given. RequestJson and ResponseJson pretty-print
 * them lazily through FormatJson and cache the result in a nullable backing field on first read.
 * String properties that are never set read as empty, because their backing fields start as
 * string.Empty.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Melreto.Studio.Mvvm;

namespace Melreto.Studio.Models;

/// <summary>
/// Represents one session-only MCP audit log entry.
/// </summary>
internal sealed class McpAuditLogEntryViewModel : BaseViewModel
{
    /// <summary>
    /// One options instance is shared by every FormatJson call. System.Text.Json caches type
    /// metadata per options object, so reusing it avoids rebuilding that cache on each call.
    /// </summary>
    private static readonly JsonSerializerOptions PrettyJsonOptions = new()
    {
        WriteIndented = true
    };

    /// <summary>
    /// Lazy caches for RequestJson and ResponseJson, where null means not yet formatted. The bodies
    /// are init-only, so a cached value cannot go stale after construction.
    /// </summary>
    private string? requestJson;
    private string? responseJson;
    private readonly bool isSuccess;
    private bool isSelected;

    public string EntryId
    {
        get => entryId;
        init
        {
            // Every property here uses the same guard-then-notify pattern. An ordinal comparison
            // skips the notification when the incoming value equals the current one. For example,
            // setting EntryId to an empty string leaves the empty default unchanged and raises
            // nothing.
            if (string.Equals(entryId, value, StringComparison.Ordinal))
            {
                return;
            }

            entryId = value;
            OnPropertyChanged();
        }
    }

    public string TimestampText
    {
        get => timestampText;
        init
        {
            if (string.Equals(timestampText, value, StringComparison.Ordinal))
            {
                return;
            }

            timestampText = value;
            OnPropertyChanged();
        }
    }

    public string RequestTitle
    {
        get => requestTitle;
        init
        {
            if (string.Equals(requestTitle, value, StringComparison.Ordinal))
            {
                return;
            }

            requestTitle = value;
            OnPropertyChanged();
        }
    }

    public string Outcome
    {
        get => outcome;
        init
        {
            if (string.Equals(outcome, value, StringComparison.Ordinal))
            {
                return;
            }

            outcome = value;
            OnPropertyChanged();
        }
    }

    public string ClientSummary
    {
        get => clientSummary;
        init
        {
            if (string.Equals(clientSummary, value, StringComparison.Ordinal))
            {
                return;
            }

            clientSummary = value;
            OnPropertyChanged();
        }
    }

    public string SessionSummary
    {
        get => sessionSummary;
        init
        {
            if (string.Equals(sessionSummary, value, StringComparison.Ordinal))
            {
                return;
            }

            sessionSummary = value;
            OnPropertyChanged();
        }
    }

    public string ProtocolVersionText
    {
        get => protocolVersionText;
        init
        {
            if (string.Equals(protocolVersionText, value, StringComparison.Ordinal))
            {
                return;
            }

            protocolVersionText = value;
            OnPropertyChanged();
        }
    }

    public string HttpStatusText
    {
        get => httpStatusText;
        init
        {
            if (string.Equals(httpStatusText, value, StringComparison.Ordinal))
            {
                return;
            }

            httpStatusText = value;
            OnPropertyChanged();
        }
    }

    public string DurationText
    {
        get => durationText;
        init
        {
            if (string.Equals(durationText, value, StringComparison.Ordinal))
            {
                return;
            }

            durationText = value;
            OnPropertyChanged();
        }
    }

    public string RequestBody
    {
        get => requestBody;
        init
        {
            if (string.Equals(requestBody, value, StringComparison.Ordinal))
            {
                return;
            }

            requestBody = value;
            // The formatted view is derived from this body, so its change is announced too.
            OnPropertyChanged(nameof(RequestJson));
            OnPropertyChanged();
        }
    }

    public string ResponseBody
    {
        get => responseBody;
        init
        {
            if (string.Equals(responseBody, value, StringComparison.Ordinal))
            {
                return;
            }

            responseBody = value;
            OnPropertyChanged(nameof(ResponseJson));
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// The first read formats and stores the body, and later reads return the stored text. An unset
    /// body formats to "{}".
    /// </summary>
    public string RequestJson => requestJson ??= FormatJson(RequestBody);

    public string ResponseJson => responseJson ??= FormatJson(ResponseBody);

    public bool IsSuccess
    {
        get => isSuccess;
        init
        {
            if (isSuccess == value)
            {
                return;
            }

            isSuccess = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// The only mutable state, used for list selection. The guard raises PropertyChanged only on a
    /// real change.
    /// </summary>
    public bool IsSelected
    {
        get => isSelected;
        set
        {
            if (isSelected == value)
            {
                return;
            }

            isSelected = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Returns indented JSON for valid input, "{}" for null, empty or whitespace input, and the
    /// input unchanged when parsing fails. For example, {"a":1} becomes a three-line block with "a"
    /// indented two spaces, while plain text such as ok is returned as is.
    /// </summary>
    static string FormatJson(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "{}";
        }

        try
        {
            return JsonSerializer.Serialize(JsonNode.Parse(value), PrettyJsonOptions);
        }
        catch
        {
            // The bare catch treats any exception from parsing or serializing as a reason to show
            // the raw text instead of throwing.
            return value;
        }
    }

    /// <summary>
    /// Defaults to empty, so getters never return null for properties an initializer leaves out.
    /// </summary>
    readonly string entryId = string.Empty;
    readonly string timestampText = string.Empty;
    readonly string requestTitle = string.Empty;
    readonly string outcome = string.Empty;
    readonly string clientSummary = string.Empty;
    readonly string sessionSummary = string.Empty;
    readonly string protocolVersionText = string.Empty;
    readonly string httpStatusText = string.Empty;
    readonly string durationText = string.Empty;
    readonly string requestBody = string.Empty;
    readonly string responseBody = string.Empty;
}
