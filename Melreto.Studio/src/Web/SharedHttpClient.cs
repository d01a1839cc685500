using System.Net.Http;

namespace Melreto.Studio.Web;

/// <summary>
/// The one HttpClient that the Studio's services share.
/// </summary>
public interface ISharedHttpClient
{
    HttpClient HttpClient { get; }
}

public sealed class SharedHttpClient : ISharedHttpClient
{
    public HttpClient HttpClient { get; } = new() { Timeout = TimeSpan.FromSeconds(100) };
}
