using System.Text.Json;

namespace Melreto.Pairing;

public enum PairingConfigImportKind
{
    /// <summary>
    /// A config export with its signed pairing material, cached as it is.
    /// </summary>
    FullPairingConfig,

    /// <summary>
    /// Only the app's id and name (and the config it was taken from); a new config is issued for it.
    /// </summary>
    PublicAppConfig,
}

public sealed record PairingConfigImportPayload(
    PairingConfigImportKind Kind,
    string AppId,
    string AppName,
    CachedPairingConfig? CachedConfig,
    string? SourceConfigId);

public sealed record PairingConfigImportResult(bool IsSuccess, string Message, PairingConfigImportPayload? Payload);

/// <summary>
/// Reads a file chosen for import: a config export (<see cref="PairingConfigCompactJsonExport"/>)
/// whose signature verifies, or a public app config, a JSON object with "appId" and optionally
/// "appName" and "configId".
/// </summary>
public static class PairingConfigExchange
{
    public static PairingConfigImportResult TryDeserializeImportPayload(string json)
    {
        JsonElement root;
        try
        {
            using var document = JsonDocument.Parse(json);
            root = document.RootElement.Clone();
        }
        catch (JsonException)
        {
            return Failure("The selected file is not valid JSON.");
        }

        if (root.ValueKind != JsonValueKind.Object)
        {
            return Failure("The selected file is not a supported app config.");
        }

        if (string.Equals(ReadString(root, "schema"), PairingConfigCompactJsonExport.SchemaVersion, StringComparison.Ordinal))
        {
            var code = ReadString(root, "code");
            var config = PairingConfigDocumentFactory.TryReadConfig(PairingConfigCodeGenerator.TryDeserialize(code));
            if (config is null || string.IsNullOrWhiteSpace(config.AppId))
            {
                return Failure("The selected config export could not be read.");
            }

            if (!PairingConfigSignature.Verify(config))
            {
                return Failure("The selected config export is not signed by the host key it names.");
            }

            var cached = new CachedPairingConfig { Config = config, CompactCode = code };
            return Success(new PairingConfigImportPayload(PairingConfigImportKind.FullPairingConfig, config.AppId, Name(config.AppName, config.AppId), cached, config.ConfigId));
        }

        var appId = ReadString(root, "appId")?.Trim();
        if (string.IsNullOrWhiteSpace(appId))
        {
            return Failure("The selected file is not a supported app config.");
        }

        return Success(new PairingConfigImportPayload(
            PairingConfigImportKind.PublicAppConfig,
            appId,
            Name(ReadString(root, "appName"), appId),
            null,
            ReadString(root, "configId")));
    }

    private static string Name(string? appName, string appId) => string.IsNullOrWhiteSpace(appName) ? appId : appName.Trim();

    private static string? ReadString(JsonElement element, string name)
    {
        return element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
    }

    private static PairingConfigImportResult Success(PairingConfigImportPayload payload) => new(true, "App config read.", payload);

    private static PairingConfigImportResult Failure(string message) => new(false, message, null);
}
