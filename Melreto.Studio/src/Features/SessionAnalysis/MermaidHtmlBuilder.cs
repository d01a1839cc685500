/*
 * Builds an HTML page that renders a Mermaid flowchart definition inside a WebView, with colours
 * taken from the theme current at the time of the call. The definition is embedded as a JSON
 * string literal. The page loads the Mermaid script from a CDN, renders on window load, and
 * replaces the placeholder status text with the resulting SVG. Any failure shows an error message
 * in its place. Null or blank input yields no source at all.
 */
using System.Text.Json;
using Melreto.Infrastructure.IOC;
using Melreto.Studio.Theming;
using Microsoft.Maui.Controls;

namespace Melreto.Studio.Features.SessionAnalysis;

internal static class MermaidHtmlBuilder
{
	public static HtmlWebViewSource? CreateSource(string? mermaidDefinition)
	{
		// Callers get null instead of an empty page, so they must handle a missing source.
		if (string.IsNullOrWhiteSpace(mermaidDefinition))
		{
			return null;
		}

		// The theme is read once per call, so an open page does not follow a later theme switch
		// until it is built again.
		ITheme theme = Resolver.Resolve<IThemingService>().CurrentTheme;
		// Serializing to JSON yields a quoted, escaped string, so quotes and line breaks in the
		// definition remain a valid JavaScript literal; a two-line input a and b becomes "a\nb".
		string definitionLiteral = JsonSerializer.Serialize(mermaidDefinition.Trim());
		// With $$ the interpolation holes use double braces, so the single braces of the CSS and
		// the script stay literal. ToHex(false) leaves out the alpha channel. The dark theme maps
		// to Mermaid's dark theme, and any other theme maps to neutral.
		string html = $$"""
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
			            background:{{theme.PageBackground.ToHex(false)}};
			            color:{{theme.TextEnabled.ToHex(false)}};
			        }

			        #surface {
			            min-height: 100vh;
			            padding: 16px;
			            box-sizing: border-box;
			        }

			        #diagram {
			            min-height: 320px;
			            padding: 16px;
			            border: 1px solid{{theme.PanelBorder.ToHex(false)}};
			            border-radius: 20px;
			            background:{{theme.PageBackgroundContrast.ToHex(false)}};
			            overflow: auto;
			        }

			        .status {
			            color:{{theme.TextSecondary.ToHex(false)}};
			            font-size: 14px;
			        }

			        #diagram svg {
			            max-width: none;
			            height: auto;
			        }
			    </style>
			    <script src="https://cdn.jsdelivr.net/npm/mermaid@11/dist/mermaid.min.js"></script>
			</head>
			<body>
			    <div id="surface">
			        <div id="diagram">
			            <div class="status">Rendering flow chart...</div>
			        </div>
			    </div>
			    <script>
			        const mermaidDefinition = {{definitionLiteral}};

			        function renderError(message) {
			            const container = document.getElementById("diagram");
			            container.innerHTML = "";
			            const errorNode = document.createElement("pre");
			            errorNode.className = "status";
			            errorNode.textContent = message;
			            container.appendChild(errorNode);
			        }

			        window.addEventListener("load", async function () {
			            try {
			                mermaid.initialize({
			                    startOnLoad: false,
			                    securityLevel: "strict",
			                    theme:{{JsonSerializer.Serialize(theme.ThemeKind == ThemeKind.Dark ? "dark" : "neutral")}},
			                    flowchart: {
			                        htmlLabels: false,
			                        curve: "basis"
			                    }
			                });

			                const renderResult = await mermaid.render("session-flowchart", mermaidDefinition);
			                document.getElementById("diagram").innerHTML = renderResult.svg;
			            } catch (error) {
			                const message = error && error.message
			                    ? "Unable to render Mermaid flow chart: " + error.message
			                    : "Unable to render Mermaid flow chart.";
			                renderError(message);
			            }
			        });
			    </script>
			</body>
			</html>
			""";

		// If the CDN script does not load, the reference to mermaid throws inside the try block,
		// and the error text replaces the status line.
		return new HtmlWebViewSource
		{
			Html = html,
		};
	}
}
