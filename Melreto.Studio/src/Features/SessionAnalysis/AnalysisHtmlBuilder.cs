/*
 * Turns plain analysis text into a themed HTML page for a MAUI WebView: it HTML-encodes the
 * trimmed text, fills a raw string template with colours from the current theme resolved through
 * the IOC resolver, and wraps the result in an HtmlWebViewSource.
 */
using Microsoft.Maui.Controls;
using System.Net;

namespace Melreto.Studio.Features.SessionAnalysis;

using Melreto.Infrastructure.IOC;
using Theming;

internal static class AnalysisHtmlBuilder
{
    public static HtmlWebViewSource? CreateSource(string analysisText)
    {
        // Blank or whitespace-only text yields null, so callers must handle having no source.
        if (string.IsNullOrWhiteSpace(analysisText))
        {
            return null;
        }

        var theme = Resolver.Resolve<IThemingService>().CurrentTheme;
        // Encoding keeps markup characters literal, so "<b>" shows as typed, and the article's
        // pre-wrap style keeps the text's line breaks.
        var body = WebUtility.HtmlEncode(analysisText.Trim());

        // The $$ prefix makes doubled braces the interpolation marker, so single CSS braces stay
        // literal.
        var html = $$"""
<!DOCTYPE html>
<html lang="en">
<head>
    <meta charset="utf-8" />
    <meta name="viewport" content="width=device-width, initial-scale=1.0" />
    <style>
        :root {
            color-scheme:{{(theme.ThemeKind == ThemeKind.Dark ? "dark" : "light")}};
            font-family: -apple-system, BlinkMacSystemFont, "Segoe UI", sans-serif;
        }

        body {
            margin: 0;
            padding: 0;
            background:{{theme.PageBackground.ToHex()}};
            color:{{theme.TextEnabled.ToHex()}};
        }

        #surface {
            min-height: 100vh;
            padding: 16px;
            box-sizing: border-box;
        }

        article {
            padding: 18px;
            border: 1px solid{{theme.PanelBorder.ToHex()}};
            border-radius: 20px;
            background:{{theme.PageBackgroundContrast.ToHex()}};
            white-space: pre-wrap;
            line-height: 1.5;
            font-size: 14px;
        }
    </style>
</head>
<body>
    <div id="surface">
        <article>{{body}}        </article>
    </div>
</body>
</html>
""";

        return new HtmlWebViewSource
        {
            Html = html
        };
    }
}
