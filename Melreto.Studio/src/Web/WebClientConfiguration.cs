namespace Melreto.Studio.Web;

/// <summary>
/// Where the Studio's web client lives; the dashboard opens team sessions and the portal there.
/// </summary>
public interface IWebClientConfiguration
{
    Uri BaseUri { get; }
}

public sealed class WebClientConfiguration(Uri baseUri) : IWebClientConfiguration
{
    public Uri BaseUri { get; } = baseUri ?? throw new ArgumentNullException(nameof(baseUri));
}

public interface IWebRequestAuthorizer
{
}

/// <summary>
/// Sends requests as they are, without credentials.
/// </summary>
public sealed class NoOpWebRequestAuthorizer : IWebRequestAuthorizer
{
}
