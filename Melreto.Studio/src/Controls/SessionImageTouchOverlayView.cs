/*
 * Draws recorded touch points as fading circles over an image that is aspect-fitted inside this
 * canvas. Any change to a bound property repaints the canvas and restarts the fade timer. Each
 * paint picks a time (wall clock when live, otherwise the bound playback time) and computes the
 * letterboxed image rectangle. It then maps each touch to a canvas point and draws four concentric
 * circles whose alpha shrinks with the touch's age. In live mode, a 50 ms self-rescheduling
 * callback keeps repainting while any touch is still inside its 1.6 s window, and it is cancelled
 * when the handler is removed.
 */
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using SkiaSharp;
using SkiaSharp.Views.Maui;
using SkiaSharp.Views.Maui.Controls;

namespace Melreto.Studio.Controls;

internal sealed partial class SessionImageTouchOverlayView : SKCanvasView
{
    /// <summary>
    /// Defaults to an empty list, so painting works before anything is bound. Every property here
    /// shares HandleVisualPropertyChanged, so any change redraws and reschedules.
    /// </summary>
    public static readonly BindableProperty TouchesProperty =
        BindableProperty.Create(
            nameof(Touches),
            typeof(IReadOnlyList<SessionTouchInputRecord>),
            typeof(SessionImageTouchOverlayView),
            Array.Empty<SessionTouchInputRecord>(),
            propertyChanged: HandleVisualPropertyChanged);

    /// <summary>
    /// When this is null and the view is not live, nothing is drawn. The value is converted to UTC
    /// before it is compared with capture times.
    /// </summary>
    public static readonly BindableProperty CurrentPlaybackUtcProperty =
        BindableProperty.Create(
            nameof(CurrentPlaybackUtc),
            typeof(DateTimeOffset?),
            typeof(SessionImageTouchOverlayView),
            propertyChanged: HandleVisualPropertyChanged);

    /// <summary>
    /// When true, the current wall-clock time replaces CurrentPlaybackUtc, and the periodic repaint
    /// that animates the fade is enabled.
    /// </summary>
    public static readonly BindableProperty IsLiveProperty =
        BindableProperty.Create(
            nameof(IsLive),
            typeof(bool),
            typeof(SessionImageTouchOverlayView),
            false,
            propertyChanged: HandleVisualPropertyChanged);

    /// <summary>
    /// Used both for the aspect fit and as the fallback reference length for raw coordinates. Zero
    /// or less on either axis stops all drawing.
    /// </summary>
    public static readonly BindableProperty ImagePixelWidthProperty =
        BindableProperty.Create(
            nameof(ImagePixelWidth),
            typeof(int),
            typeof(SessionImageTouchOverlayView),
            0,
            propertyChanged: HandleVisualPropertyChanged);

    public static readonly BindableProperty ImagePixelHeightProperty =
        BindableProperty.Create(
            nameof(ImagePixelHeight),
            typeof(int),
            typeof(SessionImageTouchOverlayView),
            0,
            propertyChanged: HandleVisualPropertyChanged);
    /// <summary>
    /// These sizes are in surface pixels, because painting uses the e.Info dimensions with pixel
    /// scaling left on.
    /// </summary>
    private const float TouchCircleRadius = 18f;
    private const float TouchCircleHaloStrokeWidth = 5f;
    private const float TouchCircleAccentStrokeWidth = 2.5f;
    private const float TouchCircleInnerStrokeWidth = 1.5f;
    /// <summary>
    /// A touch stays visible for 1.6 s after capture. The 50 ms interval gives roughly 20 fade
    /// repaints per second.
    /// </summary>
    private static readonly TimeSpan touchRenderDuration = TimeSpan.FromMilliseconds(1600);
    private static readonly TimeSpan touchFadeAnimationInterval = TimeSpan.FromMilliseconds(50);

    /// <summary>
    /// Holds at most one pending delayed repaint. It is cancelled, disposed and replaced each time
    /// a new one is scheduled.
    /// </summary>
    private CancellationTokenSource? expiryInvalidationCancellation;

    public SessionImageTouchOverlayView()
    {
        // Taps pass through to the views underneath, so the overlay never swallows input.
        InputTransparent = true;
        IgnorePixelScaling = false;
    }

    public IReadOnlyList<SessionTouchInputRecord> Touches
    {
        get => (IReadOnlyList<SessionTouchInputRecord>)GetValue(TouchesProperty);
        set => SetValue(TouchesProperty, value);
    }

    public DateTimeOffset? CurrentPlaybackUtc
    {
        get => (DateTimeOffset?)GetValue(CurrentPlaybackUtcProperty);
        set => SetValue(CurrentPlaybackUtcProperty, value);
    }

    public bool IsLive
    {
        get => (bool)GetValue(IsLiveProperty);
        set => SetValue(IsLiveProperty, value);
    }

    public int ImagePixelWidth
    {
        get => (int)GetValue(ImagePixelWidthProperty);
        set => SetValue(ImagePixelWidthProperty, value);
    }

    public int ImagePixelHeight
    {
        get => (int)GetValue(ImagePixelHeightProperty);
        set => SetValue(ImagePixelHeightProperty, value);
    }

    protected override void OnPaintSurface(SKPaintSurfaceEventArgs e)
    {
        base.OnPaintSurface(e);

        var canvas = e.Surface.Canvas;
        // The canvas is cleared on every frame so that expired touches vanish and the image below
        // shows through.
        canvas.Clear(SKColors.Transparent);

        var playbackUtc = ResolvePlaybackUtc();
        // Nothing can be placed without a reference time and a known, positive image size.
        if (playbackUtc is null || !TryResolveImageBounds(e.Info.Width, e.Info.Height, out var imageBounds))
        {
            return;
        }

        // Paints are created once per frame and only recoloured for each touch.
        using var fillPaint = new SKPaint
        {
            Style = SKPaintStyle.Fill,
            IsAntialias = true,
        };
        using var haloStrokePaint = new SKPaint
        {
            Style = SKPaintStyle.Stroke,
            StrokeWidth = TouchCircleHaloStrokeWidth,
            IsAntialias = true,
            StrokeCap = SKStrokeCap.Round,
        };
        using var accentStrokePaint = new SKPaint
        {
            Style = SKPaintStyle.Stroke,
            StrokeWidth = TouchCircleAccentStrokeWidth,
            IsAntialias = true,
            StrokeCap = SKStrokeCap.Round,
        };
        using var innerStrokePaint = new SKPaint
        {
            Style = SKPaintStyle.Stroke,
            StrokeWidth = TouchCircleInnerStrokeWidth,
            IsAntialias = true,
        };

        // A null Touches value is treated as empty.
        foreach (var touch in Touches ?? Array.Empty<SessionTouchInputRecord>())
        {
            var opacity = ResolveTouchOpacity(touch, playbackUtc.Value);
            // Touches that are expired, captured after the playback time, or have unresolvable
            // coordinates are skipped.
            if (opacity <= 0f ||
                !TryResolveTouchPoint(touch, imageBounds, out var touchPoint))
            {
                continue;
            }

            fillPaint.Color = ResolveTouchFillColor(touch.Action, opacity);
            haloStrokePaint.Color = ResolveTouchHaloColor(opacity);
            accentStrokePaint.Color = ResolveTouchAccentStrokeColor(touch.Action, opacity);
            innerStrokePaint.Color = ResolveTouchInnerStrokeColor(opacity);

            // Drawing order is a dark halo just outside the radius, then a translucent fill, an
            // accent ring, and a white inner ring at radius 14.
            canvas.DrawCircle(touchPoint.X, touchPoint.Y, TouchCircleRadius + 1.5f, haloStrokePaint);
            canvas.DrawCircle(touchPoint.X, touchPoint.Y, TouchCircleRadius, fillPaint);
            canvas.DrawCircle(touchPoint.X, touchPoint.Y, TouchCircleRadius, accentStrokePaint);
            canvas.DrawCircle(touchPoint.X, touchPoint.Y, TouchCircleRadius - 4f, innerStrokePaint);
        }
    }

    protected override void OnHandlerChanging(HandlerChangingEventArgs args)
    {
        // A null new handler means the view is being detached. Cancelling here stops a queued
        // callback from invalidating a detached view.
        if (args.NewHandler is null)
        {
            CancelExpiryInvalidation();
        }

        base.OnHandlerChanging(args);
    }

    private static void HandleVisualPropertyChanged(BindableObject bindable, object oldValue, object newValue)
    {
        if (bindable is SessionImageTouchOverlayView overlay)
        {
            overlay.ApplyState();
        }
    }

    private void ApplyState()
    {
        // Redraw now for the new values, then decide whether fade animation must continue.
        InvalidateOnMainThread();
        ScheduleExpiryInvalidation();
    }

    private DateTimeOffset? ResolvePlaybackUtc()
    {
        if (IsLive)
        {
            // Live mode animates against real time, so each frame recomputes its opacity.
            return DateTimeOffset.UtcNow;
        }

        return CurrentPlaybackUtc?.ToUniversalTime();
    }

    private void ScheduleExpiryInvalidation()
    {
        // Cancelling first keeps only one repaint chain alive at a time.
        CancelExpiryInvalidation();

        var touches = Touches ?? Array.Empty<SessionTouchInputRecord>();
        // In playback mode, time only changes when CurrentPlaybackUtc is rebound, which already
        // triggers a redraw.
        if (!IsLive || touches.Count == 0)
        {
            return;
        }

        var renderUtc = DateTimeOffset.UtcNow;
        // Once every touch has expired, the chain stops, so an idle live view stops repainting.
        if (!touches.Any(touch => TouchIsActiveAt(touch, renderUtc)))
        {
            return;
        }

        expiryInvalidationCancellation = new CancellationTokenSource();
        _ = InvalidateAfterDelayAsync(touchFadeAnimationInterval, expiryInvalidationCancellation.Token);
    }

    private async Task InvalidateAfterDelayAsync(TimeSpan delay, CancellationToken cancellationToken)
    {
        try
        {
            // If the token is cancelled during the delay, Task.Delay throws, and the callback
            // simply ends.
            await Task.Delay(delay, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        // Cancellation can also happen between the delay finishing and the main-thread callback
        // running, so the token is checked again on both sides.
        if (cancellationToken.IsCancellationRequested)
        {
            return;
        }

        MainThread.BeginInvokeOnMainThread(() =>
        {
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }

            // Repainting and then rescheduling creates the next tick of the loop. Rescheduling
            // also disposes the source whose token this callback captured.
            InvalidateSurface();
            ScheduleExpiryInvalidation();
        });
    }

    private void CancelExpiryInvalidation()
    {
        if (expiryInvalidationCancellation is null)
        {
            return;
        }

        // Cancel comes before Dispose so that a pending delay sees the cancellation.
        expiryInvalidationCancellation.Cancel();
        expiryInvalidationCancellation.Dispose();
        expiryInvalidationCancellation = null;
    }

    /// <summary>
    /// Both axes must resolve, or the touch is skipped. A normalized X of 0.25 in bounds starting
    /// at 0 with width 800 gives x = 200.
    /// </summary>
    private bool TryResolveTouchPoint(
        SessionTouchInputRecord touch,
        SKRect imageBounds,
        out SKPoint touchPoint)
    {
        touchPoint = SKPoint.Empty;
        if (!TryResolveNormalizedCoordinate(
                touch.NormalizedX,
                touch.X,
                touch.SurfaceWidth,
                ImagePixelWidth,
                touch.CoordinateUnit,
                out var normalizedX) ||
            !TryResolveNormalizedCoordinate(
                touch.NormalizedY,
                touch.Y,
                touch.SurfaceHeight,
                ImagePixelHeight,
                touch.CoordinateUnit,
                out var normalizedY))
        {
            return false;
        }

        touchPoint = new SKPoint(
            imageBounds.Left + ((float)normalizedX * imageBounds.Width),
            imageBounds.Top + ((float)normalizedY * imageBounds.Height));
        return true;
    }

    /// <summary>
    /// Sources are tried in order: an explicit normalized value in [0,1], then the raw value if the
    /// unit says it is normalized, then the raw value divided by a reference length. For example,
    /// raw 540 over a surface of 1080 gives 0.5; with no surface and an image width of 720 it gives
    /// 0.75.
    /// </summary>
    private static bool TryResolveNormalizedCoordinate(
        double? normalizedValue,
        double rawValue,
        double? surfaceLength,
        int imagePixelLength,
        string? coordinateUnit,
        out double normalized)
    {
        normalized = 0;
        if (TryNormalizeUnitValue(normalizedValue, out normalized))
        {
            return true;
        }

        if (IsNormalizedCoordinateUnit(coordinateUnit) &&
            TryNormalizeUnitValue(rawValue, out normalized))
        {
            return true;
        }

        // A missing or non-positive recorded surface length falls back to the image's pixel
        // length.
        var recordedSurfaceLength = surfaceLength.GetValueOrDefault();
        var referenceLength = recordedSurfaceLength > 0
            ? recordedSurfaceLength
            : imagePixelLength;
        if (referenceLength <= 0)
        {
            return false;
        }

        // Clamping pins off-surface points to the image edge instead of drawing them outside it.
        normalized = Math.Clamp(rawValue / referenceLength, 0d, 1d);
        return true;
    }

    private static bool TryNormalizeUnitValue(double? value, out double normalized)
    {
        normalized = 0;
        if (!value.HasValue)
        {
            return false;
        }

        return TryNormalizeUnitValue(value.Value, out normalized);
    }

    /// <summary>
    /// NaN, infinite and out-of-range values are rejected, so the caller falls through to its next
    /// source.
    /// </summary>
    private static bool TryNormalizeUnitValue(double value, out double normalized)
    {
        normalized = 0;
        if (double.IsNaN(value) ||
            double.IsInfinity(value) ||
            value is < 0 or > 1)
        {
            return false;
        }

        normalized = value;
        return true;
    }

    /// <summary>
    /// The unit is trimmed and compared case-insensitively against three words.
    /// </summary>
    private static bool IsNormalizedCoordinateUnit(string? coordinateUnit)
    {
        return
            string.Equals(
                coordinateUnit?.Trim(),
                "normalized",
                StringComparison.OrdinalIgnoreCase) ||
            string.Equals(
                coordinateUnit?.Trim(),
                "unit",
                StringComparison.OrdinalIgnoreCase) ||
            string.Equals(
                coordinateUnit?.Trim(),
                "ratio",
                StringComparison.OrdinalIgnoreCase);
    }

    private static bool TouchIsActiveAt(SessionTouchInputRecord touch, DateTimeOffset playbackUtc)
    {
        // Both ends are inclusive: a touch is active from its capture instant through exactly 1.6
        // s later.
        var timestamp = touch.CapturedAtUtc.ToUniversalTime();
        return playbackUtc >= timestamp &&
               playbackUtc - timestamp <= touchRenderDuration;
    }

    /// <summary>
    /// Full at the capture instant, fading linearly to zero at the end of the render window; zero
    /// outside it.
    /// </summary>
    private static float ResolveTouchOpacity(SessionTouchInputRecord touch, DateTimeOffset playbackUtc)
    {
        if (!TouchIsActiveAt(touch, playbackUtc))
        {
            return 0f;
        }

        // Age 400 ms gives 1 - 0.25 = 0.75, and age 1600 ms gives 0.
        var age = playbackUtc - touch.CapturedAtUtc.ToUniversalTime();
        return 1f - (float)(age / touchRenderDuration);
    }

    /// <summary>
    /// The fill stays faint, with a maximum alpha of 82; at opacity 0.5 it is 41.
    /// </summary>
    private static SKColor ResolveTouchFillColor(string? action, float opacity)
    {
        return ResolveTouchAccentColor(action)
            .WithAlpha(ScaleAlpha(82, opacity));
    }

    private static SKColor ResolveTouchHaloColor(float opacity)
    {
        // The dark halo keeps the ring visible against light image areas.
        return SKColors.Black.WithAlpha(ScaleAlpha(190, opacity));
    }

    private static SKColor ResolveTouchAccentStrokeColor(string? action, float opacity)
    {
        return ResolveTouchAccentColor(action)
            .WithAlpha(ScaleAlpha(245, opacity));
    }

    private static SKColor ResolveTouchInnerStrokeColor(float opacity)
    {
        return SKColors.White.WithAlpha(ScaleAlpha(230, opacity));
    }

    /// <summary>
    /// Cyan for press-type actions, and amber for every other action, including null.
    /// </summary>
    private static SKColor ResolveTouchAccentColor(string? action)
    {
        return TouchActionIsDown(action)
            ? new SKColor(6, 182, 212)
            : new SKColor(245, 158, 11);
    }

    private static bool TouchActionIsDown(string? action)
    {
        return string.Equals(action, "down", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(action, "pressed", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(action, "began", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Opacity is clamped to [0,1] before scaling, and the rounded result is clamped to the byte
    /// range.
    /// </summary>
    private static byte ScaleAlpha(int alpha, float opacity)
    {
        return (byte)Math.Clamp(
            (int)MathF.Round(alpha * Math.Clamp(opacity, 0f, 1f)),
            0,
            255);
    }

    /// <summary>
    /// Mirrors an aspect-fit layout. A 1920x1080 image (ratio 1.778) on a 1000x1000 canvas is
    /// wider, so the drawn height is 562.5 and the top is 218.75.
    /// </summary>
    private bool TryResolveImageBounds(int width, int height, out SKRect imageBounds)
    {
        imageBounds = SKRect.Empty;
        if (width <= 0 || height <= 0 || ImagePixelWidth <= 0 || ImagePixelHeight <= 0)
        {
            return false;
        }

        var canvasBounds = new SKRect(0, 0, width, height);
        var imageAspectRatio = ImagePixelWidth / (float)ImagePixelHeight;
        var canvasAspectRatio = canvasBounds.Width / canvasBounds.Height;

        // Equal ratios take the pillarbox branch, which then fills the whole canvas.
        if (imageAspectRatio > canvasAspectRatio)
        {
            var drawnHeight = canvasBounds.Width / imageAspectRatio;
            var top = canvasBounds.Top + ((canvasBounds.Height - drawnHeight) / 2);
            imageBounds = new SKRect(
                canvasBounds.Left,
                top,
                canvasBounds.Right,
                top + drawnHeight);
            return true;
        }

        // A taller image fills the full height, and the side margins are split evenly.
        var drawnWidth = canvasBounds.Height * imageAspectRatio;
        var left = canvasBounds.Left + ((canvasBounds.Width - drawnWidth) / 2);
        imageBounds = new SKRect(
            left,
            canvasBounds.Top,
            left + drawnWidth,
            canvasBounds.Bottom);
        return true;
    }

    /// <summary>
    /// Property changes can arrive off the UI thread, so InvalidateSurface is posted to the main
    /// thread in that case.
    /// </summary>
    private void InvalidateOnMainThread()
    {
        if (MainThread.IsMainThread)
        {
            InvalidateSurface();
            return;
        }

        MainThread.BeginInvokeOnMainThread(InvalidateSurface);
    }
}
