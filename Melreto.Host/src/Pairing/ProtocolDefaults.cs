namespace Melreto.Pairing;

/// <summary>
/// Fixed values of the link between the host and the apps' agents.
/// </summary>
public static class ProtocolDefaults
{
    /// <summary>
    /// The UDP port the host answers discovery requests on.
    /// </summary>
    public const int DiscoveryPort = 45126;
}
