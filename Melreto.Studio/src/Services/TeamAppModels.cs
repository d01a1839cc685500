/*
 * Data shapes for syncing app profiles with a team. TeamAppRow maps the stored JSON fields by
 * their snake_case names, and TeamAppCloudProfile carries the same nine fields as an immutable
 * record. The two result structs wrap either the loaded data or a failure message passed through
 * SharedSessionResultMessages.Normalize with a fallback text. TeamAppMetadata writes a known app's
 * glyph and, when the file is small enough, its icon image into a JSON object. On the receiving
 * side it reads them back and writes the image to a local file so it can be used by path.
 * ReadString is the shared reader that treats missing, non-string or blank entries as absent.
 */
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Melreto.Infrastructure;

namespace Melreto.Studio.Services;

/// <summary>
/// Stored row of an app profile shared with a team; Metadata keeps the icon (see TeamAppMetadata).
/// </summary>
internal sealed class TeamAppRow
{
    /// <summary>
    /// The JSON names are fixed by these attributes, so the C# property names can change without
    /// changing what is read or written.
    /// </summary>
    [JsonPropertyName("id")]
    public Guid Id { get; init; }

    [JsonPropertyName("team_id")]
    public Guid TeamId { get; init; }

    [JsonPropertyName("app_id")]
    public string AppId { get; init; } = string.Empty;

    [JsonPropertyName("name")]
    public string Name { get; init; } = string.Empty;

    [JsonPropertyName("platform")]
    public string? Platform { get; init; }

    /// <summary>
    /// Kept as a raw JsonNode, so TeamAppMetadata reads only the keys it knows and leaves any
    /// others alone.
    /// </summary>
    [JsonPropertyName("metadata")]
    public JsonNode? Metadata { get; init; }

    [JsonPropertyName("created_by_user_id")]
    public string CreatedByUserId { get; init; } = string.Empty;

    [JsonPropertyName("created_at")]
    public DateTimeOffset CreatedAt { get; init; }

    [JsonPropertyName("updated_at")]
    public DateTimeOffset UpdatedAt { get; init; }
}

internal sealed record TeamAppCloudProfile(
    Guid Id,
    Guid TeamId,
    string AppId,
    string Name,
    string? Platform,
    JsonNode? Metadata,
    string CreatedByUserId,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt);

internal readonly record struct TeamAppSaveResult(
    bool IsSuccess,
    string Message,
    TeamAppCloudProfile? App)
{
    /// <summary>
    /// App is set only on success and is null on failure, so callers check IsSuccess before reading
    /// it.
    /// </summary>
    public static TeamAppSaveResult Success(TeamAppCloudProfile app) => new(true, string.Empty, app);

    public static TeamAppSaveResult Failure(string message)
        => new(false, SharedSessionResultMessages.Normalize(message, "Unable to save the team app."), null);
}

internal readonly record struct TeamAppSyncStateLoadResult(
    bool IsSuccess,
    string Message,
    IReadOnlyList<TeamAppCloudProfile> Apps,
    IReadOnlyList<TeamPairingConfigCloudProfile> PairingConfigs)
{
    public static TeamAppSyncStateLoadResult Success(
        IReadOnlyList<TeamAppCloudProfile> apps,
        IReadOnlyList<TeamPairingConfigCloudProfile> pairingConfigs)
        => new(true, string.Empty, apps, pairingConfigs);

    /// <summary>
    /// A failure carries empty lists rather than null, so Apps and PairingConfigs can be enumerated
    /// without a null check.
    /// </summary>
    public static TeamAppSyncStateLoadResult Failure(string message)
        => new(false, SharedSessionResultMessages.Normalize(message, "Unable to load the team apps."), [], []);
}

/// <summary>
/// The metadata a team app profile carries: the icon glyph and the icon image as base64, so that
/// teammates see the same icon.
/// </summary>
internal static class TeamAppMetadata
{
    private const string IconGlyphKey = "icon_glyph";
    private const string IconImageKey = "icon_image_base64";
    private const string IconImageExtensionKey = "icon_image_extension";
    /// <summary>
    /// 512 * 1024 = 524,288 bytes; because the check uses &lt;=, a file of exactly that size is
    /// still included.
    /// </summary>
    private const long MaximumIconImageBytes = 512 * 1024;

    public static JsonObject Create(global::KnownAppDefinition app)
    {
        // The glyph key is always set. A null glyph becomes a JSON null, which ReadString later
        // reports as absent.
        var metadata = new JsonObject { [IconGlyphKey] = app.IconGlyph };
        // Icons larger than 512 KiB are left out rather than sent to every teammate.
        if (!string.IsNullOrWhiteSpace(app.IconImagePath) && File.Exists(app.IconImagePath) &&
            new FileInfo(app.IconImagePath).Length <= MaximumIconImageBytes)
        {
            // Base64 grows the data by about a third: a 524,288-byte icon becomes 699,052
            // characters.
            metadata[IconImageKey] = Convert.ToBase64String(File.ReadAllBytes(app.IconImagePath));
            // "Icon.PNG" gives ".png". A file without an extension stores an empty string, which
            // ReadString treats as missing, so the reader falls back to ".png".
            metadata[IconImageExtensionKey] = Path.GetExtension(app.IconImagePath).ToLowerInvariant();
        }

        return metadata;
    }

    public static string? TryReadIconGlyph(JsonNode? metadata) => ReadString(metadata, IconGlyphKey);

    /// <summary>
    /// Writes the icon image to "team-app-icons" under the data folder and returns its path, or null
    /// when the metadata holds no readable image. An unchanged file is not written again.
    /// </summary>
    public static string? TryMaterializeIconImage(IApplicationPaths applicationPaths, string appId, JsonNode? metadata)
    {
        var base64 = ReadString(metadata, IconImageKey);
        // A blank app id would leave a file name made of the extension alone, so such metadata
        // yields no path.
        if (base64 is null || string.IsNullOrWhiteSpace(appId))
        {
            return null;
        }

        try
        {
            // Text that is not valid base64 throws FormatException here and ends in the null
            // return below.
            var content = Convert.FromBase64String(base64);
            var extension = ReadString(metadata, IconImageExtensionKey) ?? ".png";
            var folder = Path.Combine(applicationPaths.ApplicationDataPath, "team-app-icons");
            // Both parts are sanitized before use, and the name depends only on the app id and
            // extension, so each app keeps one icon file per extension.
            var path = Path.Combine(folder, FileNameUtil.Sanitize(appId) + FileNameUtil.Sanitize(extension));
            // The existing file is read in full and compared byte for byte. It is rewritten only
            // when it is missing or differs.
            if (!File.Exists(path) || !File.ReadAllBytes(path).AsSpan().SequenceEqual(content))
            {
                Directory.CreateDirectory(folder);
                File.WriteAllBytes(path, content);
            }

            return path;
        }
        catch (Exception exception) when (exception is FormatException or IOException or UnauthorizedAccessException)
        {
            // Only bad base64 and file-system errors are turned into null; any other exception
            // propagates to the caller.
            return null;
        }
    }

    /// <summary>
    /// The returned text is trimmed, so " ab " reads as "ab". A number or other non-string value
    /// counts as absent.
    /// </summary>
    private static string? ReadString(JsonNode? metadata, string key) =>
        metadata is JsonObject values && values[key] is JsonValue value && value.TryGetValue<string>(out var text) &&
        !string.IsNullOrWhiteSpace(text)
            ? text.Trim()
            : null;
}
