// Stands in for MAUI's BlazorWebView: instead of a browser, its handler renders the root components
// with ASP.NET Core's HtmlRenderer into the host page, re-reads their markup on every layout pass, and
// exposes the page's text as the view's semantic description (what a screen reader would hear).
using System.Collections.ObjectModel;
using System.Net;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Web.HtmlRendering;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Handlers;
using Microsoft.Maui.Hosting;
using Microsoft.Maui.Layouts;

namespace Microsoft.AspNetCore.Components.WebView.Maui;

public class RootComponent
{
    public string? Selector { get; set; }

    public Type? ComponentType { get; set; }

    public IDictionary<string, object?>? Parameters { get; set; }
}

public class RootComponentsCollection : ObservableCollection<RootComponent>
{
}

public class BlazorWebView : View
{
    /// <summary>The host page, relative to the app's folder.</summary>
    public string? HostPage { get; set; }

    public RootComponentsCollection RootComponents { get; } = [];
}

/// <summary>The platform view: the host page with the rendered components in place.</summary>
public sealed class BlazorWebViewDocument
{
    public string Html { get; internal set; } = string.Empty;
}

public sealed partial class BlazorWebViewHandler() : ViewHandler<BlazorWebView, BlazorWebViewDocument>(ViewMapper, ViewCommandMapper)
{
    private HtmlRenderer? renderer;
    private string hostPage = string.Empty;
    private Task<List<(RootComponent Root, HtmlRootComponent Output)>>? rendered;

    protected override BlazorWebViewDocument CreatePlatformView() => new();

    /// <summary>Nothing to measure inside: the explicit size, within its limits, as the platform's handlers do.</summary>
    public override Size GetDesiredSize(double widthConstraint, double heightConstraint) => new(
        LayoutManager.ResolveConstraints(widthConstraint, ((IView)VirtualView).Width, 0, ((IView)VirtualView).MinimumWidth, ((IView)VirtualView).MaximumWidth),
        LayoutManager.ResolveConstraints(heightConstraint, ((IView)VirtualView).Height, 0, ((IView)VirtualView).MinimumHeight, ((IView)VirtualView).MaximumHeight));

    protected override void ConnectHandler(BlazorWebViewDocument platformView)
    {
        base.ConnectHandler(platformView);
        var services = MauiContext!.Services;
        hostPage = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, VirtualView.HostPage ?? throw new InvalidOperationException("BlazorWebView.HostPage is not set.")));
        var current = renderer = new HtmlRenderer(services, services.GetRequiredService<ILoggerFactory>());
        rendered = current.Dispatcher.InvokeAsync(async () =>
        {
            var outputs = new List<(RootComponent, HtmlRootComponent)>();
            foreach (var root in VirtualView.RootComponents.Where(root => root.ComponentType is not null))
            {
                var parameters = ParameterView.FromDictionary(root.Parameters ?? new Dictionary<string, object?>());
                outputs.Add((root, await current.RenderComponentAsync(root.ComponentType!, parameters)));
            }

            return outputs;
        });
        var dispatcher = VirtualView.Dispatcher;
        rendered.ContinueWith(task => dispatcher.Dispatch(() =>
        {
            if (task.Exception is { } error)
            {
                Console.Error.WriteLine($"BlazorWebView: rendering failed: {error.InnerException}");
            }

            Refresh();
        }), TaskScheduler.Default);
    }

    protected override void DisconnectHandler(BlazorWebViewDocument platformView)
    {
        renderer?.Dispose();
        renderer = null;
        base.DisconnectHandler(platformView);
    }

    /// <summary>Each layout pass shows the components' current markup, as a browser repaints.</summary>
    public override void PlatformArrange(Rect frame) => Refresh();

    /// <summary>
    /// MAUI's view shows each re-render as the browser applies it. Here a component's later state
    /// changes appear only when Refresh runs again, on the next arrange. Until the first render has
    /// completed successfully, the document's Html stays empty.
    /// </summary>
    private void Refresh()
    {
        if (renderer is not { } current || rendered is not { IsCompletedSuccessfully: true })
        {
            return;
        }

        var html = hostPage;
        foreach (var (root, output) in rendered.Result)
        {
            var markup = current.Dispatcher.InvokeAsync(output.ToHtmlString).GetAwaiter().GetResult();
            // Only an id is matched, unlike MAUI's view, which takes any CSS selector. A leading
            // '#' is dropped, and every element whose id attribute equals the rest has its content
            // replaced, up to the first closing tag after its start tag.
            var id = root.Selector?.TrimStart('#') ?? string.Empty;
            html = Regex.Replace(html, $"(<[^>]*id=\"{Regex.Escape(id)}\"[^>]*>).*?(</)", match => match.Groups[1].Value + markup + match.Groups[2].Value, RegexOptions.Singleline);
        }

        PlatformView.Html = html;
        var body = Regex.Match(html, "<body[^>]*>(.*)</body>", RegexOptions.Singleline).Groups[1].Value;
        SemanticProperties.SetDescription(VirtualView, WhiteSpace().Replace(WebUtility.HtmlDecode(Tags().Replace(body, " ")), " ").Trim());
    }

    [GeneratedRegex("<[^>]+>")]
    private static partial Regex Tags();

    [GeneratedRegex("\\s+")]
    private static partial Regex WhiteSpace();
}

public static class BlazorWebViewServiceCollectionExtensions
{
    public static IServiceCollection AddMauiBlazorWebView(this IServiceCollection services)
        => services.ConfigureMauiHandlers(handlers => handlers.AddHandler<BlazorWebView, BlazorWebViewHandler>());
}
