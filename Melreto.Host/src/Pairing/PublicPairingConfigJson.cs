/*
 * Holds the JSON options for pairing documents and public configs: a compact set built from
 * JsonUtil.Compact with relaxed escaping, and an indented copy of it. Documents are read with the
 * same compact options they are written with.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using Melreto.Infrastructure;
using Melreto.Pairing.Models;

namespace Melreto.Pairing;

/// <summary>
/// The JSON of a config without the host's private material (the challenge key stays in the cache).
/// </summary>
public static class PublicPairingConfigJson
{
    public static string Serialize(PairingConfig config, bool indented)
    {
        return JsonSerializer.Serialize(config, indented ? PairingConfigDocumentJson.Indented : PairingConfigDocumentJson.Compact);
    }
}

public static class PairingConfigDocumentJson
{
    internal static readonly JsonSerializerOptions Compact = new(JsonUtil.Compact) { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>
    /// Takes every Compact setting, including the encoder, and only turns on indentation.
    /// </summary>
    internal static readonly JsonSerializerOptions Indented = new(Compact) { WriteIndented = true };

    public static string Serialize(PairingConfigDocument document, bool indented)
    {
        return JsonSerializer.Serialize(document, indented ? Indented : Compact);
    }

    public static PairingConfigDocument? Deserialize(string json)
    {
        return JsonSerializer.Deserialize<PairingConfigDocument>(json, Compact);
    }
}
