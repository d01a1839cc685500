/*
 * Holds the three URI scheme strings used for deep links.
 */
namespace Melreto.Studio.Routing;

public static class DeepLinkSchemes
{
    public const string Https = "https";
    public const string Http = "http";
    public const string AppLink = "applink";
}
