using System.Text.Json.Serialization;

namespace Melreto.Pairing.Models;

/// <summary>
/// What an app receives to pair: the signed config plus where to find the host on the network.
/// </summary>
public sealed class PairingConfigDocument
{
    public const string SchemaVersion = "melreto.pairing-document.v1";

    [JsonPropertyName("schema")]
    public string Schema { get; set; } = SchemaVersion;

    [JsonPropertyName("source")]
    public string? Source { get; set; }

    [JsonPropertyName("config")]
    public PairingConfig? Config { get; set; }

    [JsonPropertyName("discovery")]
    public PairingDiscovery? Discovery { get; set; }
}

/// <summary>
/// The host's addresses (the preferred one first), name, Wi-Fi network and discovery port when the
/// document was made.
/// </summary>
public sealed class PairingDiscovery
{
    [JsonPropertyName("hostName")]
    public string? HostName { get; set; }

    [JsonPropertyName("wifiName")]
    public string? WifiName { get; set; }

    [JsonPropertyName("hostAddresses")]
    public string[] HostAddresses { get; set; } = [];

    [JsonPropertyName("port")]
    public int Port { get; set; }
}
