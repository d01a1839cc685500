/*
 * Holds the host name constant that deep links are matched against.
 */
namespace Melreto.Studio.Routing;

public static class DeepLinkHosts
{
    public const string MelretoStudio = "app.studio.example";
}
