namespace Melreto.Pairing.Models;

/// <summary>
/// What an app receives to pair: the signed config plus where to find the host on the network.
/// </summary>
public sealed class PairingConfigDocument
{
    public const string SchemaVersion = "melreto.pairing-document.v1";

    public string Schema { get; set; } = SchemaVersion;

    public string? Source { get; set; }

    public PairingConfig? Config { get; set; }

    public PairingDiscovery? Discovery { get; set; }
}

/// <summary>
/// The host's addresses (the preferred one first), name, Wi-Fi network and discovery port when the
/// document was made.
/// </summary>
public sealed class PairingDiscovery
{
    public string? HostName { get; set; }

    public string? WifiName { get; set; }

    public string[] HostAddresses { get; set; } = [];

    public int Port { get; set; }
}
