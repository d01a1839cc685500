/*
 * Browses and captures app artifacts through two remote tools, "artifacts.query" and
 * "artifacts.request", both run via the shared ToolsViewModel. HandleToolContextChanged clears all
 * state when the tool context changes. QueryArtifactsAsync fetches the catalog, and
 * ApplyArtifactCatalog fills the sorted Providers and Artifacts collections, then selects the
 * first artifact. That selection rebuilds SelectedArtifactRows through the SelectedArtifact
 * setter. RequestSelectedArtifactAsync sends the selected artifact's ids plus any arguments parsed
 * from RawArgumentsJson. Both async operations run inside RunBusyAsync, which gates the Can*
 * flags, and report progress and results through Status. AppArtifactProviderViewModel wraps one
 * provider entry from the catalog JSON.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using System.Text.Json.Nodes;
using Melreto.Host;
using Melreto.Studio.Features.Tools;
using Melreto.Studio.Mvvm;
using Melreto.Studio.Utilities;

namespace Melreto.Studio.ViewModels;

internal sealed class ArtifactToolViewModel : BaseViewModel
{
    private readonly ToolsViewModel tools;
    private AppArtifactDefinitionViewModel? selectedArtifact;
    private bool isBusy;
    private string rawArgumentsJson = "{}";
    private string status = "Refresh app artifacts to load available captures.";

    public ArtifactToolViewModel(ToolsViewModel tools)
    {
        this.tools = tools ?? throw new ArgumentNullException(nameof(tools));
    }

    public ObservableCollection<AppArtifactProviderViewModel> Providers { get; } = [];

    public ObservableCollection<AppArtifactDefinitionViewModel> Artifacts { get; } = [];

    public ObservableCollection<ToolPropertyRowViewModel> SelectedArtifactRows { get; } = [];

    public AppArtifactDefinitionViewModel? SelectedArtifact
    {
        get => selectedArtifact;
        set
        {
            // Both guards return before the notification cascade, so the per-item flags and detail
            // rows are rebuilt only when the selection really changes.
            if (Equals(selectedArtifact, value))
            {
                return;
            }

            if (!SetProperty(ref selectedArtifact, value, nameof(SelectedArtifact)))
            {
                return;
            }

            // The item flags are matched by reference, so only the chosen instance is marked even
            // if another item compares equal. Passing null clears every flag.
            foreach (var artifact in Artifacts)
            {
                artifact.IsSelected = ReferenceEquals(artifact, value);
            }

            // The rows are rebuilt before the notifications below, so bindings that refresh on
            // them already see the new details.
            ApplySelectedArtifactRows(value);
            OnPropertyChanged(nameof(HasSelectedArtifact));
            OnPropertyChanged(nameof(NoSelectedArtifact));
            OnPropertyChanged(nameof(CanRequestSelectedArtifact));
            OnPropertyChanged(nameof(SelectedArtifactTitle));
            OnPropertyChanged(nameof(SelectedArtifactSubtitle));
            OnPropertyChanged(nameof(SelectedArtifactContentSummary));
            OnPropertyChanged(nameof(SelectedArtifactSchemaJson));
            OnPropertyChanged(nameof(SelectedArtifactRawJson));
            OnPropertyChanged(nameof(HasSelectedArtifactSchemaJson));
            OnPropertyChanged(nameof(HasSelectedArtifactRawJson));
        }
    }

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
            // Both Can* properties include !IsBusy, so they must refresh whenever busy flips.
            OnPropertyChanged(nameof(CanQueryArtifacts));
            OnPropertyChanged(nameof(CanRequestSelectedArtifact));
            OnPropertyChanged(nameof(IsBusy));
        }
    }

    public string RawArgumentsJson
    {
        get => rawArgumentsJson;
        set
        {
            if (string.Equals(rawArgumentsJson, value, StringComparison.Ordinal))
            {
                return;
            }

            rawArgumentsJson = value;
            OnPropertyChanged(nameof(RawArgumentsJson));
        }
    }

    public string Status
    {
        get => status;
        private set
        {
            if (string.Equals(status, value, StringComparison.Ordinal))
            {
                return;
            }

            status = value;
            OnPropertyChanged(nameof(Status));
        }
    }

    /// <summary>
    /// Tool availability is looked up by name on every read, so it follows whatever tool context
    /// ToolsViewModel currently holds.
    /// </summary>
    public bool CanQueryArtifacts => tools.HasTool("artifacts.query") && !IsBusy;
    public bool CanRequestSelectedArtifact => SelectedArtifact is not null && tools.HasTool("artifacts.request") && !IsBusy;
    public bool HasArtifacts => Artifacts.Count > 0;
    public bool HasNoArtifacts => !HasArtifacts;
    public bool HasProviders => Providers.Count > 0;
    public bool HasSelectedArtifact => SelectedArtifact is not null;
    public bool NoSelectedArtifact => !HasSelectedArtifact;
    public string SelectedArtifactTitle => SelectedArtifact?.Name ?? "No artifact selected";
    public string SelectedArtifactSubtitle => SelectedArtifact?.DetailSummary ?? string.Empty;
    public string SelectedArtifactContentSummary => SelectedArtifact?.ContentSummary ?? string.Empty;
    public string SelectedArtifactSchemaJson => SelectedArtifact?.ArgumentsSchemaJson ?? string.Empty;
    public string SelectedArtifactRawJson => SelectedArtifact?.RawJson ?? string.Empty;
    public bool HasSelectedArtifactSchemaJson => !string.IsNullOrWhiteSpace(SelectedArtifactSchemaJson);
    public bool HasSelectedArtifactRawJson => !string.IsNullOrWhiteSpace(SelectedArtifactRawJson);

    public void HandleToolContextChanged()
    {
        // The selection is cleared first, while Artifacts still holds the old items. That way the
        // setter resets their IsSelected flags and empties the rows before the collections are
        // replaced.
        SelectedArtifact = null;
        ObservableCollectionSync.Replace(Providers, []);
        ObservableCollectionSync.Replace(Artifacts, []);
        ObservableCollectionSync.Replace(SelectedArtifactRows, []);
        RawArgumentsJson = "{}";
        // CanQueryArtifacts is evaluated after the reset, so the message reflects the new
        // context's tools. IsBusy is not involved here.
        Status = CanQueryArtifacts
            ? "Refresh app artifacts to load available captures."
            : "The selected app does not expose artifacts.query.";
        NotifyStateChanged();
        // The setter above notifies only on a change, so this raise ensures bindings refresh even
        // when the text was already "{}".
        OnPropertyChanged(nameof(RawArgumentsJson));
    }

    public async Task<OperationResult> QueryArtifactsAsync()
    {
        // This check runs before RunBusyAsync, so a missing tool neither toggles IsBusy nor
        // changes Status; the caller only gets the failure message.
        if (!tools.HasTool("artifacts.query"))
        {
            return OperationResult.Failure("The selected app does not expose artifacts.query.");
        }

        return await RunBusyAsync(async () =>
        {
            // The loading text is published before the await so it is visible while the call is
            // pending.
            Status = "Loading app artifact catalog...";
            NotifyStateChanged();

            var result = await tools.ExecuteToolAsync("artifacts.query", new JsonObject());
            if (!result.IsSuccess)
            {
                Status = result.Message;
                return OperationResult.Failure(result.Message);
            }

            if (result.Result is not JsonObject payload)
            {
                Status = "Artifact catalog response did not include a JSON object.";
                return OperationResult.Failure(Status);
            }

            ApplyArtifactCatalog(payload);
            // ApplyArtifactCatalog has just set Status, e.g. "Loaded 5 artifact(s) from 2
            // provider(s).", and that text becomes the success message.
            return OperationResult.Success(Status);
        });
    }

    public async Task<OperationResult> RequestSelectedArtifactAsync()
    {
        if (SelectedArtifact is null)
        {
            return OperationResult.Failure("Select an app artifact first.");
        }

        if (!tools.HasTool("artifacts.request"))
        {
            return OperationResult.Failure("The selected app does not expose artifacts.request.");
        }

        return await RunBusyAsync(async () =>
        {
            JsonObject? arguments;
            try
            {
                // Parsing happens inside the busy scope. Malformed text, or valid JSON that is not
                // an object, ends the request here with an explanatory Status and no tool call.
                arguments = ParseProviderArguments(RawArgumentsJson);
            }
            catch (JsonException ex)
            {
                Status = $"Artifact arguments are not valid JSON: {ex.Message}";
                return OperationResult.Failure(Status);
            }

            Status = $"Requesting {SelectedArtifact.Name}...";
            NotifyStateChanged();

            // Each request gets a fresh downloadId: "studio-" followed by a GUID in N format (32
            // hex digits, no dashes).
            var payload = new JsonObject
            {
                ["providerId"] = SelectedArtifact.ProviderId,
                ["artifactId"] = SelectedArtifact.ArtifactId,
                ["downloadId"] = $"studio-{Guid.NewGuid():N}"
            };

            // Empty argument objects are left out of the payload. For example, "{ }" passes the
            // exact "{}" check in ParseProviderArguments but parses to an object with no
            // properties, so it is dropped here too.
            if (arguments is not null && arguments.Count > 0)
            {
                payload["arguments"] = arguments;
            }

            var result = await tools.ExecuteToolAsync("artifacts.request", payload);
            if (!result.IsSuccess)
            {
                Status = result.Message;
                return OperationResult.Failure(result.Message);
            }

            // The display name defaults to the selected artifact's name and is replaced by the
            // response's artifact.name only when the result contains an "artifact" object.
            var artifactName = SelectedArtifact.Name;
            if (result.Result is JsonObject resultObject)
            {
                if (resultObject["artifact"] is JsonObject artifact)
                {
                    artifactName = RemoteToolJson.ReadString(artifact, "name", artifactName);
                }

            }

            Status = $"Captured {artifactName} into the session timeline.";
            return OperationResult.Success(Status);
        });
    }

    private void ApplyArtifactCatalog(JsonObject payload)
    {
        // A missing or non-array "providers" value gives an empty array, and non-object entries
        // are skipped. Providers are ordered by Name, ignoring case.
        var providers = (payload["providers"] as JsonArray)
            ?.OfType<JsonObject>()
            .Select(provider => new AppArtifactProviderViewModel(provider))
            .OrderBy(provider => provider.Name, StringComparer.OrdinalIgnoreCase)
            .ToArray()
            ?? [];

        // Artifacts are ordered by provider name, then category, then name, all ignoring case, so
        // each provider's artifacts stay grouped.
        var artifacts = (payload["artifacts"] as JsonArray)
            ?.OfType<JsonObject>()
            .Select(artifact => new AppArtifactDefinitionViewModel(artifact))
            .OrderBy(artifact => artifact.ProviderName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(artifact => artifact.Category, StringComparer.OrdinalIgnoreCase)
            .ThenBy(artifact => artifact.Name, StringComparer.OrdinalIgnoreCase)
            .ToArray()
            ?? [];

        ObservableCollectionSync.Replace(Providers, providers);
        ObservableCollectionSync.Replace(Artifacts, artifacts);
        // Selecting the first artifact fills the detail rows at once; an empty catalog sets the
        // selection to null and clears them.
        SelectedArtifact = artifacts.FirstOrDefault();
        Status = artifacts.Length == 0
            ? "No app artifacts are currently available."
            : $"Loaded {artifacts.Length} artifact(s) from {providers.Length} provider(s).";
        NotifyStateChanged();
    }

    /// <summary>
    /// Rows come in a fixed order, and AddRow drops any blank field. The artifact's MetadataRows
    /// are then appended unchanged, without that filtering.
    /// </summary>
    private void ApplySelectedArtifactRows(AppArtifactDefinitionViewModel? artifact)
    {
        if (artifact is null)
        {
            ObservableCollectionSync.Replace(SelectedArtifactRows, []);
            return;
        }

        var rows = new List<ToolPropertyRowViewModel>();
        AddRow(rows, "Provider", artifact.ProviderId);
        AddRow(rows, "Artifact", artifact.ArtifactId);
        AddRow(rows, "Kind", artifact.Kind);
        AddRow(rows, "Category", artifact.Category);
        AddRow(rows, "MIME Types", artifact.SupportedMimeTypesSummary);
        AddRow(rows, "Suggested File", artifact.SuggestedFileName);
        AddRow(rows, "Estimated Size", artifact.EstimatedSizeSummary);
        AddRow(rows, "Tags", artifact.TagsSummary);

        foreach (var row in artifact.MetadataRows)
        {
            rows.Add(row);
        }

        ObservableCollectionSync.Replace(SelectedArtifactRows, rows);
    }

    /// <summary>
    /// IsBusy is set before the action starts and reset in finally, so the Can* flags become true
    /// again even if the action throws.
    /// </summary>
    private async Task<OperationResult> RunBusyAsync(Func<Task<OperationResult>> action)
    {
        IsBusy = true;
        NotifyStateChanged();
        try
        {
            return await action();
        }
        finally
        {
            IsBusy = false;
            NotifyStateChanged();
        }
    }

    /// <summary>
    /// HasArtifacts, HasNoArtifacts and HasProviders are read from collection counts with no setter
    /// to notify them, so this method raises them explicitly after every state change.
    /// </summary>
    private void NotifyStateChanged()
    {
        OnPropertyChanged(nameof(IsBusy));
        OnPropertyChanged(nameof(Status));
        OnPropertyChanged(nameof(CanQueryArtifacts));
        OnPropertyChanged(nameof(CanRequestSelectedArtifact));
        OnPropertyChanged(nameof(HasArtifacts));
        OnPropertyChanged(nameof(HasNoArtifacts));
        OnPropertyChanged(nameof(HasProviders));
    }

    /// <summary>
    /// The displayed value is trimmed. SearchText joins the key with the untrimmed value, so a
    /// search can match the label as well as the content.
    /// </summary>
    private static void AddRow(ICollection<ToolPropertyRowViewModel> rows, string key, string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        rows.Add(new ToolPropertyRowViewModel
        {
            Key = key,
            Value = value.Trim(),
            SearchText = $"{key} {value}"
        });
    }

    /// <summary>
    /// Returns null for blank input or exactly "{}" after trimming, meaning "no arguments". Input
    /// that fails to parse, or parses to anything other than an object (an array, a scalar, or the
    /// literal null), ends in a JsonException.
    /// </summary>
    private static JsonObject? ParseProviderArguments(string rawArgumentsJson)
    {
        if (string.IsNullOrWhiteSpace(rawArgumentsJson))
        {
            return null;
        }

        var trimmed = rawArgumentsJson.Trim();
        if (string.Equals(trimmed, "{}", StringComparison.Ordinal))
        {
            return null;
        }

        return JsonNode.Parse(trimmed) as JsonObject
               ?? throw new JsonException("Artifact arguments must be a JSON object.");
    }
}

/// <summary>
/// Copies one provider entry from the catalog into read-only display properties. The source is
/// deep-cloned so that later changes to the response JSON do not reach it. Name falls back to
/// ProviderId when absent. DetailSummary shows the error text when there is one, otherwise the id
/// joined with the category, e.g. "perf · traces", or just the id when there is no category.
/// </summary>
internal sealed class AppArtifactProviderViewModel
{
    public AppArtifactProviderViewModel(JsonObject sourceJson)
    {
        SourceJson = sourceJson.DeepClone() as JsonObject ?? new JsonObject();
        ProviderId = RemoteToolJson.ReadString(SourceJson, "id", "");
        Name = RemoteToolJson.ReadString(SourceJson, "name", ProviderId);
        Description = RemoteToolJson.ReadString(SourceJson, "description", "");
        Category = RemoteToolJson.ReadString(SourceJson, "category", "");
        Error = RemoteToolJson.ReadString(SourceJson, "error", "");
    }

    public JsonObject SourceJson { get; }
    public string ProviderId { get; }
    public string Name { get; }
    public string Description { get; }
    public string Category { get; }
    public string Error { get; }
    public bool HasError => !string.IsNullOrWhiteSpace(Error);
    public string DetailSummary => HasError
        ? Error
        : string.IsNullOrWhiteSpace(Category)
            ? ProviderId
            : $"{ProviderId} · {Category}";
}
