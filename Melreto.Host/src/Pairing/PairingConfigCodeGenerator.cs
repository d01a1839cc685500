using System.Buffers.Text;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using Melreto.Pairing.Models;

namespace Melreto.Pairing;

/// <summary>
/// The compact code of a config document, as a QR code carries it: "MLR1." and the deflated
/// document JSON in base64url.
/// </summary>
public static class PairingConfigCodeGenerator
{
    private const string Prefix = "MLR1.";

    public static string Serialize(PairingConfigDocument document)
    {
        using var buffer = new MemoryStream();
        using (var deflate = new DeflateStream(buffer, CompressionLevel.SmallestSize))
        {
            deflate.Write(Encoding.UTF8.GetBytes(PairingConfigDocumentJson.Serialize(document, indented: false)));
        }

        return Prefix + Base64Url.EncodeToString(buffer.ToArray());
    }

    /// <summary>
    /// Returns null when the text is not a compact code.
    /// </summary>
    public static PairingConfigDocument? TryDeserialize(string? code)
    {
        if (code is null || !code.Trim().StartsWith(Prefix, StringComparison.Ordinal))
        {
            return null;
        }

        try
        {
            using var deflate = new DeflateStream(new MemoryStream(Base64Url.DecodeFromChars(code.Trim().AsSpan(Prefix.Length))), CompressionMode.Decompress);
            using var reader = new StreamReader(deflate, Encoding.UTF8);
            return PairingConfigDocumentJson.Deserialize(reader.ReadToEnd());
        }
        catch (Exception ex) when (ex is FormatException or InvalidDataException or JsonException)
        {
            return null;
        }
    }
}

/// <summary>
/// The JSON file a config is exported, copied and imported as: its id and its compact code.
/// </summary>
public static class PairingConfigCompactJsonExport
{
    public const string SchemaVersion = "melreto.pairing-config-export.v1";

    /// <summary>
    /// False when the code is missing, unreadable or made for another config.
    /// </summary>
    public static bool TrySerializeCompactCode(string? compactCode, string configId, out string json)
    {
        json = string.Empty;
        var config = PairingConfigDocumentFactory.TryReadConfig(PairingConfigCodeGenerator.TryDeserialize(compactCode));
        if (config is null || !string.Equals(config.ConfigId, configId, StringComparison.Ordinal))
        {
            return false;
        }

        json = Write(configId, compactCode!.Trim());
        return true;
    }

    /// <summary>
    /// Exports a config without host addresses; the app finds the host by discovery.
    /// </summary>
    public static string Serialize(PairingConfig config)
    {
        var document = PairingConfigDocumentFactory.Create(config, [], config.Host.HostName, null, "studio-export");
        return Write(config.ConfigId, PairingConfigCodeGenerator.Serialize(document));
    }

    private static string Write(string configId, string code)
    {
        return JsonSerializer.Serialize(new Dictionary<string, string>
        {
            ["schema"] = SchemaVersion,
            ["configId"] = configId,
            ["code"] = code,
        });
    }
}
