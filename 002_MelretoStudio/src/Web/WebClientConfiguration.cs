namespace Melreto.Studio.Web;

/// <summary>
/// Where the Studio's web client lives; registered by StudioExportResolver, read by nothing yet.
/// </summary>
public interface IWebClientConfiguration
{
}

public sealed class WebClientConfiguration(Uri baseUri) : IWebClientConfiguration
{
    private readonly Uri baseUri = baseUri ?? throw new ArgumentNullException(nameof(baseUri));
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
