namespace Melreto.Studio.Web;

/// <summary>
/// Where the Studio's web client lives.
/// </summary>
public interface IWebClientConfiguration
{
    Uri BaseUri { get; }
}

public sealed class WebClientConfiguration(Uri baseUri) : IWebClientConfiguration
{
    public Uri BaseUri { get; } = baseUri ?? throw new ArgumentNullException(nameof(baseUri));
}

/// <summary>
/// Adds credentials to a request bound for the web client.
/// </summary>
public interface IWebRequestAuthorizer
{
    void Authorize(HttpRequestMessage request);
}

/// <summary>
/// Sends requests as they are, without credentials.
/// </summary>
public sealed class NoOpWebRequestAuthorizer : IWebRequestAuthorizer
{
    public void Authorize(HttpRequestMessage request) => ArgumentNullException.ThrowIfNull(request);
}
