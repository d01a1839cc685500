using System.Text.Json.Serialization;

namespace Melreto.Pairing.Models;

/// <summary>
/// A pairing config as it travels inside a config document (QR code, export file, team profile):
/// every field may be missing, and a reader normalises it into the host-side <see cref="global::PairingConfig"/>.
/// </summary>
public sealed class PairingConfig
{
    [JsonPropertyName("schema")]
    public string? Schema { get; set; }

    [JsonPropertyName("configId")]
    public string? ConfigId { get; set; }

    [JsonPropertyName("appId")]
    public string? AppId { get; set; }

    [JsonPropertyName("appName")]
    public string? AppName { get; set; }

    [JsonPropertyName("issuedAt")]
    public DateTimeOffset IssuedAt { get; set; }

    [JsonPropertyName("expiresAt")]
    public DateTimeOffset ExpiresAt { get; set; }

    [JsonPropertyName("oneTimeToken")]
    public string? OneTimeToken { get; set; }

    [JsonPropertyName("host")]
    public PairingHost? Host { get; set; }

    [JsonPropertyName("challenge")]
    public PairingChallenge? Challenge { get; set; }

    [JsonPropertyName("signature")]
    public string? Signature { get; set; }
}
