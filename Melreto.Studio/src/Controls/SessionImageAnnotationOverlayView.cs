/*
 * Draws session annotations as a transparent SkiaSharp layer over an image that is aspect-fitted
 * inside the canvas. It also lets the user draw a new point or rectangle while shift is held. The
 * image rectangle is recomputed from the canvas size and ImagePixelWidth/Height on every paint and
 * every input event; stored geometry is kept as 0..1 fractions of that rectangle and mapped back
 * to canvas pixels for drawing. SKTouch events and a PointerGestureRecognizer both feed the same
 * draft state: a press begins the draft, moves update it, and a release completes it (raising
 * GeometryRequested) while an exit or cancel discards it. Changes to bindable properties and theme
 * changes request a repaint through InvalidateOnMainThread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Melreto.Infrastructure.IOC;
using Melreto.Studio.Theming;
using Melreto.Studio.Utilities;
using SkiaSharp;
using SkiaSharp.Views.Maui;
using SkiaSharp.Views.Maui.Controls;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using UIKit;
using Microsoft.Maui.Graphics;

namespace Melreto.Studio.Controls;

internal sealed class SessionImageAnnotationOverlayView : SKCanvasView
{
    /// <summary>
    /// Dash pattern for the in-progress draft outline, in canvas pixels: 10 drawn, then 6 skipped.
    /// </summary>
    private const float PreviewDashLength = 10f;
    private const float PreviewDashGap = 6f;
    /// <summary>
    /// Radius in canvas pixels of a point marker, used both for stored points and for the draft
    /// preview when the drag is shorter than DragThreshold.
    /// </summary>
    private const float PointRadius = 8f;
    private const float RectangleCornerRadius = 10f;
    /// <summary>
    /// Canvas-pixel distance between start and end below which a drag counts as a point rather than
    /// a rectangle; DrawDraftGeometry and TryBuildRequestedGeometry both apply it.
    /// </summary>
    private const float DragThreshold = 8f;

    /// <summary>
    /// Resolved once in the constructor; its CurrentTheme supplies every paint color, and its
    /// ThemeApplied event triggers a repaint.
    /// </summary>
    private readonly IMutableThemingService themingService;
    /// <summary>
    /// Set by BeginDraftGeometry and reset by ClearDraftGeometry; move, release, cancel and exit
    /// events change nothing unless it is set, so a drag that did not begin as a shift press on the
    /// image is ignored.
    /// </summary>
    private bool isAnnotationPointerPressed;
    /// <summary>
    /// Draft start and latest positions in canvas pixels, clamped to the image rectangle when
    /// stored; both are null when no draft exists, and OnPaintSurface draws a preview only when
    /// both are set.
    /// </summary>
    private SKPoint? draftStartPoint;
    private SKPoint? draftCurrentPoint;
    private readonly Microsoft.Maui.Controls.PointerGestureRecognizer annotationPointerRecognizer;
    /// <summary>
    /// Bit 0 of the pointer gesture's ButtonMask, tested by HasPrimaryButton.
    /// </summary>
    private const long PrimaryButtonMask = 1L;

    /// <summary>
    /// Raised by CompleteDraftGeometry with the frame id, capture time, kind and normalized
    /// coordinates of the finished draft; handlers run before the draft state is cleared.
    /// </summary>
    public event EventHandler<SessionImageGeometryRequestedEventArgs>? GeometryRequested;

    public SessionImageAnnotationOverlayView()
    {
        themingService = Resolver.Resolve<IMutableThemingService>();
        EnableTouchEvents = true;
        // False keeps the canvas in device pixels, the same unit as CanvasSize and e.Info used by
        // the paint and input code.
        IgnorePixelScaling = false;
        // Both the Touch event and the pointer recognizer below drive the same draft fields
        // through BeginDraftGeometry, UpdateDraftGeometry, CompleteDraftGeometry and
        // CancelDraftGeometry.
        Touch += HandleTouch;
        themingService.ThemeApplied += HandleThemeApplied;

        annotationPointerRecognizer = new Microsoft.Maui.Controls.PointerGestureRecognizer();
        annotationPointerRecognizer.PointerPressed += HandleMacCatalystAnnotationPointerPressed;
        annotationPointerRecognizer.PointerMoved += HandleMacCatalystAnnotationPointerMoved;
        annotationPointerRecognizer.PointerReleased += HandleMacCatalystAnnotationPointerReleased;
        annotationPointerRecognizer.PointerExited += HandleMacCatalystAnnotationPointerExited;
        GestureRecognizers.Add(annotationPointerRecognizer);
    }

    /// <summary>
    /// Every bindable property here uses HandleVisualPropertyChanged, so setting any of them
    /// schedules a repaint; a null Annotations value is treated as empty when painting.
    /// </summary>
    public static readonly BindableProperty AnnotationsProperty = BindableProperty.Create(
        nameof(Annotations),
        typeof(IReadOnlyList<SessionAnnotation>),
        typeof(SessionImageAnnotationOverlayView),
        Array.Empty<SessionAnnotation>(),
        propertyChanged: HandleVisualPropertyChanged);

    public static readonly BindableProperty SelectedAnnotationIdProperty = BindableProperty.Create(
        nameof(SelectedAnnotationId),
        typeof(string),
        typeof(SessionImageAnnotationOverlayView),
        string.Empty,
        propertyChanged: HandleVisualPropertyChanged);

    /// <summary>
    /// Only geometry whose FrameId matches this value (ordinal) is drawn, and no draft can start
    /// while it is null or whitespace.
    /// </summary>
    public static readonly BindableProperty CurrentFrameIdProperty = BindableProperty.Create(
        nameof(CurrentFrameId),
        typeof(string),
        typeof(SessionImageAnnotationOverlayView),
        string.Empty,
        propertyChanged: HandleVisualPropertyChanged);

    public static readonly BindableProperty CurrentFrameCapturedAtUtcProperty = BindableProperty.Create(
        nameof(CurrentFrameCapturedAtUtc),
        typeof(DateTimeOffset?),
        typeof(SessionImageAnnotationOverlayView),
        null,
        propertyChanged: HandleVisualPropertyChanged);

    /// <summary>
    /// While null, OnPaintSurface skips the time filter and draws every annotation; once set, only
    /// annotations active at that instant per AnnotationIsActiveAt are drawn.
    /// </summary>
    public static readonly BindableProperty CurrentPlaybackUtcProperty = BindableProperty.Create(
        nameof(CurrentPlaybackUtc),
        typeof(DateTimeOffset?),
        typeof(SessionImageAnnotationOverlayView),
        null,
        propertyChanged: HandleVisualPropertyChanged);

    /// <summary>
    /// Source image size in pixels; TryResolveImageBounds uses only their ratio, and while either
    /// is zero or negative nothing is drawn and input is not handled.
    /// </summary>
    public static readonly BindableProperty ImagePixelWidthProperty = BindableProperty.Create(
        nameof(ImagePixelWidth),
        typeof(int),
        typeof(SessionImageAnnotationOverlayView),
        0,
        propertyChanged: HandleVisualPropertyChanged);

    public static readonly BindableProperty ImagePixelHeightProperty = BindableProperty.Create(
        nameof(ImagePixelHeight),
        typeof(int),
        typeof(SessionImageAnnotationOverlayView),
        0,
        propertyChanged: HandleVisualPropertyChanged);

    public IReadOnlyList<SessionAnnotation> Annotations
    {
        get => (IReadOnlyList<SessionAnnotation>)GetValue(AnnotationsProperty);
        set => SetValue(AnnotationsProperty, value);
    }

    public string SelectedAnnotationId
    {
        get => (string)GetValue(SelectedAnnotationIdProperty);
        set => SetValue(SelectedAnnotationIdProperty, value);
    }

    public string CurrentFrameId
    {
        get => (string)GetValue(CurrentFrameIdProperty);
        set => SetValue(CurrentFrameIdProperty, value);
    }

    public DateTimeOffset? CurrentFrameCapturedAtUtc
    {
        get => (DateTimeOffset?)GetValue(CurrentFrameCapturedAtUtcProperty);
        set => SetValue(CurrentFrameCapturedAtUtcProperty, value);
    }

    public DateTimeOffset? CurrentPlaybackUtc
    {
        get => (DateTimeOffset?)GetValue(CurrentPlaybackUtcProperty);
        set => SetValue(CurrentPlaybackUtcProperty, value);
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
        // Clearing to transparent keeps the image beneath visible, and the early return below
        // still leaves this cleared canvas.
        canvas.Clear(SKColors.Transparent);

        if (!TryResolveImageBounds(e.Info.Width, e.Info.Height, out var imageBounds))
        {
            return;
        }

        // Paints are rebuilt from the current theme on each paint pass, so a theme change needs
        // only a repaint; each is disposed when the method returns. Alpha values are out of 255,
        // e.g. 48 gives a fill about 19% opaque.
        using var selectedFillPaint = new SKPaint
        {
            Style = SKPaintStyle.Fill,
            IsAntialias = true,
            Color = ThemeColorExtensions.ToSkColor(themingService.CurrentTheme.Accent).WithAlpha(48),
        };
        using var selectedStrokePaint = new SKPaint
        {
            Style = SKPaintStyle.Stroke,
            StrokeWidth = 3f,
            IsAntialias = true,
            Color = ThemeColorExtensions.ToSkColor(themingService.CurrentTheme.Accent),
        };
        using var defaultFillPaint = new SKPaint
        {
            Style = SKPaintStyle.Fill,
            IsAntialias = true,
            Color = ThemeColorExtensions.ToSkColor(themingService.CurrentTheme.PanelBackgroundSubtle).WithAlpha(32),
        };
        using var defaultStrokePaint = new SKPaint
        {
            Style = SKPaintStyle.Stroke,
            StrokeWidth = 2f,
            IsAntialias = true,
            Color = ThemeColorExtensions.ToSkColor(themingService.CurrentTheme.TextSecondary).WithAlpha(204),
        };
        using var badgePaint = new SKPaint
        {
            Style = SKPaintStyle.Fill,
            IsAntialias = true,
            Color = ThemeColorExtensions.ToSkColor(themingService.CurrentTheme.PanelBackground),
        };
        using var badgeBorderPaint = new SKPaint
        {
            Style = SKPaintStyle.Stroke,
            StrokeWidth = 2f,
            IsAntialias = true,
            Color = ThemeColorExtensions.ToSkColor(themingService.CurrentTheme.PanelBorder),
        };
        using var draftStrokePaint = new SKPaint
        {
            Style = SKPaintStyle.Stroke,
            StrokeWidth = 3f,
            IsAntialias = true,
            Color = ThemeColorExtensions.ToSkColor(themingService.CurrentTheme.ActionInfoForeground),
            PathEffect = SKPathEffect.CreateDash(new[] { PreviewDashLength, PreviewDashGap }, 0f),
        };
        using var draftFillPaint = new SKPaint
        {
            Style = SKPaintStyle.Fill,
            IsAntialias = true,
            Color = ThemeColorExtensions.ToSkColor(themingService.CurrentTheme.ActionBackground).WithAlpha(56),
        };
        // Converted to UTC once so AnnotationIsActiveAt compares it against UTC start and end
        // times.
        var currentPlaybackUtc = CurrentPlaybackUtc?.ToUniversalTime();
        foreach (var annotation in Annotations ?? Array.Empty<SessionAnnotation>())
        {
            if (currentPlaybackUtc is DateTimeOffset playbackUtc && !AnnotationIsActiveAt(annotation, playbackUtc))
            {
                continue;
            }

            // Selected annotations get the accent fill and a 3 px accent stroke; all others get
            // the subtle fill and a 2 px secondary-text stroke.
            var isSelected = string.Equals(annotation.AnnotationId, SelectedAnnotationId, StringComparison.Ordinal);
            var fillPaint = isSelected ? selectedFillPaint : defaultFillPaint;
            var strokePaint = isSelected ? selectedStrokePaint : defaultStrokePaint;

            // An annotation may hold geometry for several frames; only pieces for the current
            // frame are drawn.
            foreach (var geometry in annotation.Geometry.Where(geometry =>
                         string.Equals(geometry.FrameId, CurrentFrameId, StringComparison.Ordinal)))
            {
                DrawGeometry(canvas, imageBounds, geometry, fillPaint, strokePaint, badgePaint, badgeBorderPaint);
            }
        }

        // The draft is drawn last so it sits on top of existing annotations.
        if (draftStartPoint is { } draftStart && draftCurrentPoint is { } draftCurrent)
        {
            DrawDraftGeometry(canvas, draftStart, draftCurrent, draftFillPaint, draftStrokePaint);
        }
    }

    protected override void OnHandlerChanging(HandlerChangingEventArgs args)
    {
        // On detach the handlers are removed so the theming service no longer references this
        // view; on attach, remove-then-add keeps exactly one subscription whether or not one
        // already exists from the constructor or an earlier attach.
        if (args.NewHandler is null)
        {
            Touch -= HandleTouch;
            themingService.ThemeApplied -= HandleThemeApplied;
        }
        else
        {
            Touch -= HandleTouch;
            Touch += HandleTouch;
            themingService.ThemeApplied -= HandleThemeApplied;
            themingService.ThemeApplied += HandleThemeApplied;
        }

        base.OnHandlerChanging(args);
    }

    protected override void OnHandlerChanged()
    {
        base.OnHandlerChanged();
    }

    /// <summary>
    /// Static callback shared by all bindable properties; it forwards to the owning instance so the
    /// repaint happens on the main thread.
    /// </summary>
    private static void HandleVisualPropertyChanged(BindableObject bindable, object oldValue, object newValue)
    {
        if (bindable is SessionImageAnnotationOverlayView view)
        {
            view.InvalidateOnMainThread();
        }
    }

    private void HandleThemeApplied(object? sender, ThemeAppliedEventArgs e)
    {
        InvalidateOnMainThread();
    }

    private void HandleTouch(object? sender, SKTouchEventArgs e)
    {
        // CanvasSize is truncated to int here to match e.Info in OnPaintSurface; without an image
        // rectangle or a current frame the event is left unhandled.
        if (!TryResolveImageBounds((int)CanvasSize.Width, (int)CanvasSize.Height, out var imageBounds) ||
            string.IsNullOrWhiteSpace(CurrentFrameId))
        {
            e.Handled = false;
            return;
        }

        switch (e.ActionType)
        {
            // A press starts a draft only when ShouldBeginGeometryDraft agrees and the point lies
            // inside the image rectangle; presses in the letterbox margin are left unhandled.
            case SKTouchAction.Pressed when ShouldBeginGeometryDraft(e):
                if (!TryClampToImageBounds(e.Location, imageBounds, out var pressedPoint))
                {
                    e.Handled = false;
                    return;
                }

                BeginDraftGeometry(pressedPoint);
                e.Handled = true;
                InvalidateOnMainThread();
                return;
            // Moves and releases are clamped rather than rejected, so dragging past the image edge
            // pins the draft to that edge, e.g. x 10 with image left 55.6 becomes 55.6.
            case SKTouchAction.Moved when isAnnotationPointerPressed:
                UpdateDraftGeometry(ClampToImageBounds(e.Location, imageBounds));
                e.Handled = true;
                InvalidateOnMainThread();
                return;
            case SKTouchAction.Released when isAnnotationPointerPressed:
                CompleteDraftGeometry(ClampToImageBounds(e.Location, imageBounds), imageBounds);
                e.Handled = true;
                InvalidateOnMainThread();
                return;
            // Cancelled and Exited both discard the draft without raising GeometryRequested.
            case SKTouchAction.Cancelled when isAnnotationPointerPressed:
            case SKTouchAction.Exited when isAnnotationPointerPressed:
                CancelDraftGeometry();
                e.Handled = true;
                InvalidateOnMainThread();
                return;
        }

        // Any other action, or one arriving while no draft is pressed, is left unhandled.
        e.Handled = false;
    }

    private static bool ShouldBeginGeometryDraft(SKTouchEventArgs e)
    {
        // Any button value other than Right qualifies, and shift must be down as reported by
        // KeyboardModifierState.
        return e.MouseButton != SKMouseButton.Right && KeyboardModifierState.IsShiftPressed();
    }

    private void BeginDraftGeometry(SKPoint startPoint)
    {
        isAnnotationPointerPressed = true;
        draftStartPoint = startPoint;
        draftCurrentPoint = startPoint;
    }

    private void UpdateDraftGeometry(SKPoint currentPoint)
    {
        draftCurrentPoint = currentPoint;
    }

    private void CompleteDraftGeometry(SKPoint currentPoint, SKRect imageBounds)
    {
        // The release position becomes the final end point before the request is built from the
        // start point and this point.
        draftCurrentPoint = currentPoint;
        if (TryBuildRequestedGeometry(imageBounds, out var request))
        {
            GeometryRequested?.Invoke(this, request);
        }

        // Cleared whether or not a request was built, so the next press starts from a clean state.
        ClearDraftGeometry();
    }

    private void CancelDraftGeometry()
    {
        ClearDraftGeometry();
    }

    private void DrawGeometry(
        SKCanvas canvas,
        SKRect imageBounds,
        SessionAnnotationGeometry geometry,
        SKPaint fillPaint,
        SKPaint strokePaint,
        SKPaint badgePaint,
        SKPaint badgeStrokePaint)
    {
        // Maps normalized geometry to canvas pixels, e.g. X 0.25 with image left 55.6 and width
        // 888.9 gives 55.6 + 222.2 = 277.8.
        var x = imageBounds.Left + (float)geometry.X * imageBounds.Width;
        var y = imageBounds.Top + (float)geometry.Y * imageBounds.Height;

        // Anything that is not a Rectangle with positive Width and Height, including a rectangle
        // with a missing or zero size, falls through and is drawn as a point marker at (x, y).
        if (geometry.Kind == SessionAnnotationGeometryKind.Rectangle &&
            geometry.Width is > 0 &&
            geometry.Height is > 0)
        {
            var width = (float)geometry.Width.Value * imageBounds.Width;
            var height = (float)geometry.Height.Value * imageBounds.Height;
            // X and Y are the top-left corner; Width and Height are fractions of the image width
            // and height.
            var rect = new SKRoundRect(new SKRect(x, y, x + width, y + height), RectangleCornerRadius, RectangleCornerRadius);
            canvas.DrawRoundRect(rect, fillPaint);
            canvas.DrawRoundRect(rect, strokePaint);
            // On a rectangle the badge is centered on its top-left corner.
            DrawBadge(canvas, x, y, badgePaint, badgeStrokePaint, strokePaint.Color);
            return;
        }

        canvas.DrawCircle(x, y, PointRadius, fillPaint);
        canvas.DrawCircle(x, y, PointRadius, strokePaint);
        // On a point the badge center sits 16 px right of and 12 px above the marker center, so it
        // does not cover the marker.
        DrawBadge(canvas, x + PointRadius + 8f, y - PointRadius - 4f, badgePaint, badgeStrokePaint, strokePaint.Color);
    }

    private static void DrawBadge(
        SKCanvas canvas,
        float x,
        float y,
        SKPaint badgePaint,
        SKPaint badgeStrokePaint,
        SKColor accentColor)
    {
        // A 16 by 16 box with corner radius 8 renders as a circle of radius 8 centered at (x, y);
        // the inner dot of radius 4 uses the annotation's stroke color.
        var rect = new SKRoundRect(new SKRect(x - 8, y - 8, x + 8, y + 8), 8f, 8f);
        canvas.DrawRoundRect(rect, badgePaint);
        canvas.DrawRoundRect(rect, badgeStrokePaint);

        using var innerPaint = new SKPaint
        {
            Style = SKPaintStyle.Fill,
            IsAntialias = true,
            Color = accentColor,
        };
        canvas.DrawCircle(x, y, 4f, innerPaint);
    }

    private static void DrawDraftGeometry(
        SKCanvas canvas,
        SKPoint start,
        SKPoint end,
        SKPaint fillPaint,
        SKPaint strokePaint)
    {
        // A short drag previews as a point marker at the current position.
        if (SKPoint.Distance(start, end) < DragThreshold)
        {
            canvas.DrawCircle(end.X, end.Y, PointRadius, fillPaint);
            canvas.DrawCircle(end.X, end.Y, PointRadius, strokePaint);
            return;
        }

        // Min and Abs normalize drags in any direction, e.g. start (300,200) to end (100,50) gives
        // left 100, top 50, width 200, height 150.
        var rect = new SKRoundRect(
            SKRect.Create(
                Math.Min(start.X, end.X),
                Math.Min(start.Y, end.Y),
                Math.Abs(end.X - start.X),
                Math.Abs(end.Y - start.Y)),
            RectangleCornerRadius,
            RectangleCornerRadius);
        canvas.DrawRoundRect(rect, fillPaint);
        canvas.DrawRoundRect(rect, strokePaint);
    }

    private bool TryBuildRequestedGeometry(SKRect imageBounds, out SessionImageGeometryRequestedEventArgs? request)
    {
        request = null;
        // Both draft points and a current frame id are required; otherwise no request is produced.
        if (draftStartPoint is not { } start ||
            draftCurrentPoint is not { } end ||
            string.IsNullOrWhiteSpace(CurrentFrameId))
        {
            return false;
        }

        // Clamped against the bounds passed in, which are computed at release time rather than
        // when the points were stored.
        var clampedStart = ClampToImageBounds(start, imageBounds);
        var clampedEnd = ClampToImageBounds(end, imageBounds);
        // A point request uses the start position, not the release position, and carries null
        // width and height.
        if (SKPoint.Distance(clampedStart, clampedEnd) < DragThreshold)
        {
            request = new SessionImageGeometryRequestedEventArgs(
                CurrentFrameId,
                CurrentFrameCapturedAtUtc,
                SessionAnnotationGeometryKind.Point,
                NormalizeX(clampedStart.X, imageBounds),
                NormalizeY(clampedStart.Y, imageBounds),
                null,
                null);
            return true;
        }

        // Width and height are divided by the image size and clamped to 0..1, e.g. 200 / 888.9
        // gives about 0.225.
        var left = Math.Min(clampedStart.X, clampedEnd.X);
        var top = Math.Min(clampedStart.Y, clampedEnd.Y);
        var width = Math.Abs(clampedEnd.X - clampedStart.X);
        var height = Math.Abs(clampedEnd.Y - clampedStart.Y);

        request = new SessionImageGeometryRequestedEventArgs(
            CurrentFrameId,
            CurrentFrameCapturedAtUtc,
            SessionAnnotationGeometryKind.Rectangle,
            NormalizeX(left, imageBounds),
            NormalizeY(top, imageBounds),
            Math.Clamp(width / imageBounds.Width, 0, 1),
            Math.Clamp(height / imageBounds.Height, 0, 1));
        return true;
    }

    private void ClearDraftGeometry()
    {
        isAnnotationPointerPressed = false;
        draftStartPoint = null;
        draftCurrentPoint = null;
    }

    private static bool AnnotationIsActiveAt(SessionAnnotation annotation, DateTimeOffset playbackUtc)
    {
        // End is EndUtc only when it is strictly after StartUtc; otherwise it is start plus two
        // seconds. Both ends are inclusive, so an annotation at time T with no end is drawn from T
        // through T+2s.
        var startUtc = annotation.StartUtc.ToUniversalTime();
        var endUtc = annotation.EndUtc is { } explicitEndUtc && explicitEndUtc > annotation.StartUtc
            ? explicitEndUtc.ToUniversalTime()
            : startUtc.Add(DefaultGeometryAnnotationRenderDuration);
        return playbackUtc >= startUtc && playbackUtc <= endUtc;
    }

    /// <summary>
    /// A static readonly field is initialized before any method of the type can run, so declaring
    /// it after AnnotationIsActiveAt has no effect on its value there.
    /// </summary>
    private static readonly TimeSpan DefaultGeometryAnnotationRenderDuration = TimeSpan.FromSeconds(2);

    private void HandleMacCatalystAnnotationPointerPressed(object? sender, Microsoft.Maui.Controls.PointerEventArgs e)
    {
        // Mirrors the touch press: primary button, shift, an image rectangle and a frame id are
        // all required, and the position must map into the image rectangle.
        if (!HasPrimaryButton(e) ||
            !KeyboardModifierState.IsShiftPressed() ||
            !TryResolveImageBounds((int)CanvasSize.Width, (int)CanvasSize.Height, out var imageBounds) ||
            string.IsNullOrWhiteSpace(CurrentFrameId))
        {
            return;
        }

        if (!TryMapPointerPositionToCanvas(e, out var pointerCanvasPoint) ||
            !TryClampToImageBounds(pointerCanvasPoint, imageBounds, out var pressedPoint))
        {
            return;
        }

        BeginDraftGeometry(pressedPoint);
        InvalidateOnMainThread();
    }

    private void HandleMacCatalystAnnotationPointerMoved(object? sender, Microsoft.Maui.Controls.PointerEventArgs e)
    {
        // Same gate as the touch path; a position that cannot be mapped drops this move and leaves
        // the draft unchanged.
        if (!isAnnotationPointerPressed ||
            !TryResolveImageBounds((int)CanvasSize.Width, (int)CanvasSize.Height, out var imageBounds) ||
            !TryMapPointerPositionToCanvas(e, out var pointerCanvasPoint))
        {
            return;
        }

        UpdateDraftGeometry(ClampToImageBounds(pointerCanvasPoint, imageBounds));
        InvalidateOnMainThread();
    }

    private void HandleMacCatalystAnnotationPointerReleased(object? sender, Microsoft.Maui.Controls.PointerEventArgs e)
    {
        // If the position cannot be mapped, the draft stays pressed and waits for a later event.
        if (!isAnnotationPointerPressed ||
            !TryResolveImageBounds((int)CanvasSize.Width, (int)CanvasSize.Height, out var imageBounds) ||
            !TryMapPointerPositionToCanvas(e, out var pointerCanvasPoint))
        {
            return;
        }

        CompleteDraftGeometry(ClampToImageBounds(pointerCanvasPoint, imageBounds), imageBounds);
        InvalidateOnMainThread();
    }

    private void HandleMacCatalystAnnotationPointerExited(object? sender, Microsoft.Maui.Controls.PointerEventArgs e)
    {
        // Leaving the view while a draft is pressed cancels it.
        if (!isAnnotationPointerPressed)
        {
            return;
        }

        CancelDraftGeometry();
        InvalidateOnMainThread();
    }

    private bool TryMapPointerPositionToCanvas(Microsoft.Maui.Controls.PointerEventArgs e, out SKPoint canvasPoint)
    {
        canvasPoint = SKPoint.Empty;

        // The position is in the view's own units (those of Width and Height) and is scaled to
        // canvas pixels, e.g. x 100 with Width 400 and CanvasSize.Width 800 gives 200.
        var position = e.GetPosition(this);
        if (!position.HasValue || Width <= 0 || Height <= 0 || CanvasSize.Width <= 0 || CanvasSize.Height <= 0)
        {
            return false;
        }

        canvasPoint = new SKPoint(
            (float)(position.Value.X * CanvasSize.Width / Width),
            (float)(position.Value.Y * CanvasSize.Height / Height));
        return true;
    }

    private static bool HasPrimaryButton(Microsoft.Maui.Controls.PointerEventArgs e)
    {
        // Missing platform args or recognizer yield a mask of 0, which never has the primary bit.
        var mask = (long?)e.PlatformArgs?.GestureRecognizer?.ButtonMask;
        return ((mask ?? 0) & PrimaryButtonMask) == PrimaryButtonMask;
    }

    private bool TryResolveImageBounds(int width, int height, out SKRect imageBounds)
    {
        imageBounds = SKRect.Empty;

        // Any zero or negative size means no rectangle can be fitted, and every caller then skips
        // drawing or input.
        if (width <= 0 ||
            height <= 0 ||
            ImagePixelWidth <= 0 ||
            ImagePixelHeight <= 0)
        {
            return false;
        }

        // Aspect-fit. Example: a canvas of 800x800 with a 1600x900 image gives an image ratio of
        // 1.78, which exceeds 1, so the image takes the full width and height 800 / 1.78 = 450,
        // with top (800 - 450) / 2 = 175, giving bounds 0,175 to 800,625.
        var canvasBounds = new SKRect(0, 0, width, height);
        var imageAspectRatio = ImagePixelWidth / (float)ImagePixelHeight;
        var canvasAspectRatio = canvasBounds.Width / canvasBounds.Height;

        if (imageAspectRatio > canvasAspectRatio)
        {
            var scaledHeight = canvasBounds.Width / imageAspectRatio;
            var top = canvasBounds.Top + ((canvasBounds.Height - scaledHeight) / 2f);
            imageBounds = new SKRect(canvasBounds.Left, top, canvasBounds.Right, top + scaledHeight);
            return true;
        }

        // Otherwise the image takes the full height and is centered horizontally, e.g. canvas
        // 1000x500 with a 1920x1080 image gives width 500 * 1.78 = 888.9 and left 55.6.
        var scaledWidth = canvasBounds.Height * imageAspectRatio;
        var left = canvasBounds.Left + ((canvasBounds.Width - scaledWidth) / 2f);
        imageBounds = new SKRect(left, canvasBounds.Top, left + scaledWidth, canvasBounds.Bottom);
        return true;
    }

    private static bool TryClampToImageBounds(SKPoint point, SKRect imageBounds, out SKPoint clamped)
    {
        // Unlike ClampToImageBounds, points outside are rejected; used for presses so a draft
        // starts only on the image.
        if (!imageBounds.Contains(point))
        {
            clamped = SKPoint.Empty;
            return false;
        }

        clamped = ClampToImageBounds(point, imageBounds);
        return true;
    }

    private static SKPoint ClampToImageBounds(SKPoint point, SKRect imageBounds)
    {
        return new SKPoint(
            Math.Clamp(point.X, imageBounds.Left, imageBounds.Right),
            Math.Clamp(point.Y, imageBounds.Top, imageBounds.Bottom));
    }

    private static double NormalizeX(float x, SKRect imageBounds)
    {
        // Converts a canvas x to a 0..1 fraction of the image, e.g. x 500 with left 55.6 and width
        // 888.9 gives 0.5; zero width yields 0 instead of dividing.
        return imageBounds.Width <= 0 ? 0 : Math.Clamp((x - imageBounds.Left) / imageBounds.Width, 0, 1);
    }

    private static double NormalizeY(float y, SKRect imageBounds)
    {
        return imageBounds.Height <= 0 ? 0 : Math.Clamp((y - imageBounds.Top) / imageBounds.Height, 0, 1);
    }

    private void InvalidateOnMainThread()
    {
        // Property changes and theme events may arrive off the main thread; InvalidateSurface runs
        // directly on the main thread and is posted to it otherwise.
        if (MainThread.IsMainThread)
        {
            InvalidateSurface();
            return;
        }

        MainThread.BeginInvokeOnMainThread(InvalidateSurface);
    }
}
