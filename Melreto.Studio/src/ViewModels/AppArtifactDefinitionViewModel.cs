/*
 * Builds a read-only display projection of one artifact definition JSON object. The constructor
 * copies the object once, reads each display field with defaults, and flattens tags, MIME types
 * and metadata into strings and rows. Values under the optional "content" object fill the content
 * properties; without that object they keep their empty, false or null defaults. ContentSummary,
 * DetailSummary and EstimatedSizeSummary are recomputed from the stored values on every read.
 * IsSelected is the only mutable state and raises a change notification only when its value
 * actually changes.
 */
using System.Text.Json.Nodes;
using Melreto.Studio.Features.Tools;
using Melreto.Studio.Mvvm;

namespace Melreto.Studio.ViewModels;

/// <summary>
/// View-model projection for one SDK-exported app artifact definition.
/// </summary>
internal sealed class AppArtifactDefinitionViewModel : BaseViewModel
{
    public AppArtifactDefinitionViewModel(JsonObject sourceJson)
    {
        // Deep-cloning means later edits to the caller's object cannot alter this view model; the
        // null fallback leaves an empty object to read from.
        SourceJson = sourceJson.DeepClone() as JsonObject ?? new JsonObject();
        ProviderId = RemoteToolJson.ReadString(SourceJson, "providerId");
        ProviderName = ProviderId;
        ArtifactId = RemoteToolJson.ReadString(SourceJson, "id");
        // The third ReadString argument supplies the fallback, here ArtifactId; Kind below falls
        // back to "artifact".
        Name = RemoteToolJson.ReadString(SourceJson, "name", ArtifactId);
        Description = RemoteToolJson.ReadString(SourceJson, "description");
        Kind = RemoteToolJson.ReadString(SourceJson, "kind", "artifact");
        Category = RemoteToolJson.ReadString(SourceJson, "category");
        TagsSummary = JoinStringArray(SourceJson["tags"]);
        RawJson = RemoteToolJson.SerializePretty(SourceJson);

        // Only a JSON object under "content" is read; anything else leaves the content properties
        // at their initial defaults.
        if (SourceJson["content"] is JsonObject content)
        {
            SupportedMimeTypesSummary = JoinStringArray(content["supportedMimeTypes"]);
            SuggestedFileName = RemoteToolJson.ReadString(content, "suggestedFileName");
            SupportsText = RemoteToolJson.ReadBoolean(content, "supportsText");
            SupportsBinary = RemoteToolJson.ReadBoolean(content, "supportsBinary");
            EstimatedSizeBytes = ReadNullableLong(content, "estimatedSizeBytes");
        }

        ArgumentsSchemaJson = RemoteToolJson.SerializePretty(SourceJson["argumentsSchema"]);
        MetadataRows = BuildMetadataRows(SourceJson["metadata"] as JsonObject);
    }

    public JsonObject SourceJson { get; }

    public string ProviderId { get; }

    public string ProviderName { get; }

    public string ArtifactId { get; }

    public string Name { get; }

    public string Description { get; }

    public string Kind { get; }

    public string Category { get; }

    public string TagsSummary { get; }

    public string SuggestedFileName { get; } = string.Empty;

    public string SupportedMimeTypesSummary { get; } = string.Empty;

    public bool SupportsText { get; }

    public bool SupportsBinary { get; }

    public long? EstimatedSizeBytes { get; }

    public string EstimatedSizeSummary
    {
        // Gives an empty string when no size was read, so the view shows nothing rather than a
        // zero size.
        get => EstimatedSizeBytes is { } size
            ? SessionArtifactSizeFormatter.FormatBytes(size)
            : string.Empty;
    }

    public IReadOnlyList<ToolPropertyRowViewModel> MetadataRows { get; }

    public string ArgumentsSchemaJson { get; }

    public string RawJson { get; }

    public string DetailSummary
    {
        get => $"{ProviderId} · {Category} · {Kind}";
    }

    public string ContentSummary
    {
        get
        {
            var modes = new List<string>();
            if (SupportsText)
            {
                modes.Add("text");
            }

            if (SupportsBinary)
            {
                modes.Add("binary");
            }

            // Example: text support only, with MIME summary "text/plain", gives "text ·
            // text/plain". Neither flag and no MIME types gives just "content".
            var summary = modes.Count == 0
                ? "content"
                : string.Join(", ", modes);
            return string.IsNullOrWhiteSpace(SupportedMimeTypesSummary)
                ? summary
                : string.Concat(summary, " · ", SupportedMimeTypesSummary);
        }
    }

    public bool IsSelected
    {
        get => field;
        set
        {
            if (field == value)
            {
                return;
            }

            field = value;
            OnPropertyChanged(nameof(IsSelected));
        }
    }

    private static IReadOnlyList<ToolPropertyRowViewModel> BuildMetadataRows(JsonObject? metadata)
    {
        if (metadata is null || metadata.Count == 0)
        {
            return [];
        }

        // Rows are ordered by key ignoring case. A null value becomes an empty string, and
        // SearchText joins key and value with a space, e.g. key "owner" and value "ops" give
        // "owner ops".
        return metadata
            .OrderBy(property => property.Key, StringComparer.OrdinalIgnoreCase)
            .Select(property =>
            {
                var value = property.Value?.ToString() ?? string.Empty;
                return new ToolPropertyRowViewModel
                {
                    Key = property.Key,
                    Value = value,
                    SearchText = property.Key + " " + value
                };
            })
            .ToArray();
    }

    private static string JoinStringArray(JsonNode? node)
    {
        if (node is not JsonArray array)
        {
            return string.Empty;
        }

        // Null elements and blank strings are dropped before joining with ", ", so ["a", null, "
        // ", "b"] becomes "a, b".
        return string.Join(
            ", ",
            array
                .Select(value => value?.GetValue<string>() ?? string.Empty)
                .Where(value => !string.IsNullOrWhiteSpace(value)));
    }

    private static long? ReadNullableLong(JsonObject node, string propertyName)
    {
        // A missing property or a non-scalar node yields null.
        if (node[propertyName] is not JsonValue value)
        {
            return null;
        }

        if (value.TryGetValue<long>(out var number))
        {
            return number;
        }

        // Falls back to parsing the value's text, so the JSON string "2048" yields 2048;
        // unparseable text yields null.
        return long.TryParse(value.ToString(), out var parsed) ? parsed : null;
    }
}
