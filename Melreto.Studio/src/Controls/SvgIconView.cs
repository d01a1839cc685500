/*
 * Draws an SVG from the app package, scaled to fit and centered in the canvas, and loads it again
 * whenever the asset path changes or the view regains a handler. Each request bumps a shared
 * version counter, disposes the current picture and starts an async load. The load reads and
 * parses the file, then hands the result to the main thread. There it is kept only if the version
 * and trimmed path still match, so late results from older requests or from a detached view are
 * discarded. The view owns the held SKSvg and disposes it whenever it is replaced or cleared.
 */
using Melreto.Studio.Logging;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Storage;
using SkiaSharp;
using SkiaSharp.Views.Maui;
using SkiaSharp.Views.Maui.Controls;
using Svg.Skia;

namespace Melreto.Studio.Controls;

internal sealed class SvgIconView : SKCanvasView
{
    private static readonly ILogger log = Logger.Create();

    public static readonly BindableProperty AssetPathProperty =
        BindableProperty.Create(
            nameof(AssetPath),
            typeof(string),
            typeof(SvgIconView),
            string.Empty,
            propertyChanged: HandleAssetPathPropertyChanged);

    private SKSvg? svg;
    /// <summary>
    /// Incremented by every load request and by detaching; a finished load keeps its picture only
    /// if the value it captured still equals this.
    /// </summary>
    private int loadVersion;

    public SvgIconView()
    {
        IgnorePixelScaling = false;

        ApplyState();
    }

    public string AssetPath
    {
        get => (string)GetValue(AssetPathProperty);
        set => SetValue(AssetPathProperty, value);
    }

    protected override void OnPaintSurface(SKPaintSurfaceEventArgs e)
    {
        base.OnPaintSurface(e);

        var canvas = e.Surface.Canvas;
        // Clearing first means a missing, failed or pending icon leaves the surface transparent
        // instead of showing the previous frame.
        canvas.Clear(SKColors.Transparent);

        if (svg?.Picture is not SKPicture picture)
        {
            return;
        }

        var bounds = picture.CullRect;
        // A zero-size picture or surface would make the scale division meaningless, so nothing is
        // drawn.
        if (bounds.Width <= 0 || bounds.Height <= 0 || e.Info.Width <= 0 || e.Info.Height <= 0)
        {
            return;
        }

        // Uniform fit: a 24x24 picture on a 100x50 surface gets scale min(4.17, 2.08) = 2.08,
        // draws 50x50, and is offset by 25 horizontally and 0 vertically.
        var scale = Math.Min(e.Info.Width / bounds.Width, e.Info.Height / bounds.Height);
        var drawWidth = bounds.Width * scale;
        var drawHeight = bounds.Height * scale;
        var offsetX = (e.Info.Width - drawWidth) / 2f;
        var offsetY = (e.Info.Height - drawHeight) / 2f;

        canvas.Save();
        // Subtracting the scaled cull-rect origin moves a picture whose bounds do not start at 0,0
        // so that it lands exactly at the centering offset.
        canvas.Translate(offsetX - bounds.Left * scale, offsetY - bounds.Top * scale);
        canvas.Scale(scale);
        canvas.DrawPicture(picture);
        canvas.Restore();
    }

    protected override void OnHandlerChanging(HandlerChangingEventArgs args)
    {
        if (args.NewHandler is null)
        {
            // Bumping the version here makes any load still in flight drop its result instead of
            // attaching a picture to a detached view.
            loadVersion++;
            DisposeSvg();
        }
        else if (args.OldHandler is null && svg is null)
        {
            // A view shown again after losing its handler loads its icon again.
            ApplyState();
        }

        base.OnHandlerChanging(args);
    }

    private static void HandleAssetPathPropertyChanged(BindableObject bindable, object oldValue, object newValue)
    {
        ((SvgIconView)bindable).ApplyState();
    }

    private void ApplyState()
    {
        // A blank path counts as empty, and the path is trimmed so it matches the trimmed
        // comparison done when a load finishes.
        var assetPath = string.IsNullOrWhiteSpace(AssetPath) ? string.Empty : AssetPath.Trim();
        var requestedLoadVersion = ++loadVersion;
        // The old icon is released at once, so the view shows nothing until the new file has
        // loaded.
        DisposeSvg();

        if (string.IsNullOrWhiteSpace(assetPath))
        {
            InvalidateOnMainThread();
            return;
        }

        InvalidateOnMainThread();
        // The load is not awaited; it catches and logs its own failures, so the view simply stays
        // blank on error.
        _ = LoadSvgAsync(assetPath, requestedLoadVersion);
    }

    private async Task LoadSvgAsync(string assetPath, int requestedLoadVersion)
    {
        try
        {
            using var stream = await FileSystem.OpenAppPackageFileAsync(assetPath);
            var loadedSvg = new SKSvg();
            // A null result means no picture was produced; the unused SKSvg is disposed and the
            // view stays empty.
            if (loadedSvg.Load(stream) is null)
            {
                loadedSvg.Dispose();
                log.Info("svg_icon_picture_missing assetPath=" + assetPath);
                return;
            }

            ApplyLoadedSvg(assetPath, requestedLoadVersion, loadedSvg);
        }
        catch (Exception exception)
        {
            log.Info($"svg_icon_load_failed assetPath={assetPath} exceptionType={exception.GetType().FullName} exceptionMessage={exception.Message}");
            log.Exception(exception);
        }
    }

    private void ApplyLoadedSvg(string assetPath, int requestedLoadVersion, SKSvg loadedSvg)
    {
        if (MainThread.IsMainThread)
        {
            ApplyLoadedSvgOnMainThread();
            return;
        }

        MainThread.BeginInvokeOnMainThread(ApplyLoadedSvgOnMainThread);

        void ApplyLoadedSvgOnMainThread()
        {
            // Both checks are needed: the version rejects superseded requests and detaching, and
            // the path rejects a result for an asset no longer bound.
            if (requestedLoadVersion != loadVersion || !string.Equals(assetPath, AssetPath?.Trim(), StringComparison.Ordinal))
            {
                loadedSvg.Dispose();
                return;
            }

            DisposeSvg();
            svg = loadedSvg;
            InvalidateSurface();
        }
    }

    private void InvalidateOnMainThread()
    {
        if (MainThread.IsMainThread)
        {
            InvalidateSurface();
            return;
        }

        MainThread.BeginInvokeOnMainThread(InvalidateSurface);
    }

    private void DisposeSvg()
    {
        svg?.Dispose();
        svg = null;
    }
}
