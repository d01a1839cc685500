// Stands in for SkiaSharp.Views.Maui: SKCanvasView and its handler, which paints for real into a
// SkiaSharp surface of the view's size (in pixels unless IgnorePixelScaling) whenever the view is
// arranged or InvalidateSurface is called; UseSkiaSharp registers the handler.
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Handlers;
using Microsoft.Maui.Hosting;
using Microsoft.Maui.Layouts;
using SkiaSharp.Views.Maui.Controls;

namespace SkiaSharp.Views.Maui
{
    public class SKPaintSurfaceEventArgs(SKSurface surface, SKImageInfo info) : EventArgs
    {
        public SKSurface Surface { get; } = surface;

        public SKImageInfo Info { get; } = info;
    }

    public enum SKTouchAction
    {
        Entered,
        Pressed,
        Moved,
        Released,
        Cancelled,
        Exited,
        WheelChanged,
    }

    public enum SKMouseButton
    {
        Unknown,
        Left,
        Middle,
        Right,
    }

    public class SKTouchEventArgs(long id, SKTouchAction type, SKMouseButton mouseButton, SKPoint location) : EventArgs
    {
        public long Id { get; } = id;

        public SKTouchAction ActionType { get; } = type;

        public SKMouseButton MouseButton { get; } = mouseButton;

        public SKPoint Location { get; } = location;

        public bool Handled { get; set; }
    }
}

namespace SkiaSharp.Views.Maui.Controls
{
    public class SKCanvasView : View
    {
        public static readonly BindableProperty IgnorePixelScalingProperty =
            BindableProperty.Create(nameof(IgnorePixelScaling), typeof(bool), typeof(SKCanvasView), false, propertyChanged: Invalidate);

        public static readonly BindableProperty EnableTouchEventsProperty =
            BindableProperty.Create(nameof(EnableTouchEvents), typeof(bool), typeof(SKCanvasView), false);

        public event EventHandler<SKPaintSurfaceEventArgs>? PaintSurface;

        public event EventHandler<SKTouchEventArgs>? Touch;

        public bool IgnorePixelScaling
        {
            get => (bool)GetValue(IgnorePixelScalingProperty);
            set => SetValue(IgnorePixelScalingProperty, value);
        }

        public bool EnableTouchEvents
        {
            get => (bool)GetValue(EnableTouchEventsProperty);
            set => SetValue(EnableTouchEventsProperty, value);
        }

        /// <summary>The size of the last painted surface.</summary>
        public SKSize CanvasSize { get; internal set; }

        /// <summary>
        /// SkiaSharp's platform views only schedule a redraw for a later frame. This handler paints
        /// at once, before the call returns.
        /// </summary>
        public void InvalidateSurface() => Handler?.Invoke(nameof(InvalidateSurface));

        protected virtual void OnPaintSurface(SKPaintSurfaceEventArgs e) => PaintSurface?.Invoke(this, e);

        protected virtual void OnTouch(SKTouchEventArgs e) => Touch?.Invoke(this, e);

        internal void SendTouch(SKTouchEventArgs e) => OnTouch(e);

        internal void SendPaintSurface(SKPaintSurfaceEventArgs e) => OnPaintSurface(e);

        private static void Invalidate(BindableObject bindable, object oldValue, object newValue)
            => ((SKCanvasView)bindable).InvalidateSurface();
    }

    /// <summary>The platform view: the surface the canvas paints into.</summary>
    public sealed class SKCanvasSurface : IDisposable
    {
        public SKSurface? Surface { get; internal set; }

        public void Dispose() => Surface?.Dispose();
    }

    public sealed class SKCanvasViewHandler()
        : ViewHandler<SKCanvasView, SKCanvasSurface>(ViewMapper, new CommandMapper<SKCanvasView, SKCanvasViewHandler>(ViewCommandMapper)
        {
            [nameof(SKCanvasView.InvalidateSurface)] = (handler, _, _) => handler.Paint(),
            ["StandInPointer"] = (handler, _, args) => handler.SendPointer(args),
        })
    {
        private Rect frame;

        protected override SKCanvasSurface CreatePlatformView() => new();

        /// <summary>Nothing to measure inside: the explicit size, within its limits, as the platform's handlers do.</summary>
        public override Size GetDesiredSize(double widthConstraint, double heightConstraint) => new(
            LayoutManager.ResolveConstraints(widthConstraint, ((IView)VirtualView).Width, 0, ((IView)VirtualView).MinimumWidth, ((IView)VirtualView).MaximumWidth),
            LayoutManager.ResolveConstraints(heightConstraint, ((IView)VirtualView).Height, 0, ((IView)VirtualView).MinimumHeight, ((IView)VirtualView).MaximumHeight));

        protected override void DisconnectHandler(SKCanvasSurface platformView)
        {
            platformView.Dispose();
            base.DisconnectHandler(platformView);
        }

        /// <summary>A new size repaints; the same size keeps the painted surface.</summary>
        public override void PlatformArrange(Rect rect)
        {
            var resized = rect.Size != frame.Size;
            frame = rect;
            if (resized)
            {
                Paint();
            }
        }

        /// <summary>
        /// The stand-in platform's mouse: (action, point in the view's units, right button) becomes a
        /// touch event in the canvas's pixels, as the platform's gesture recognizers deliver it.
        /// </summary>
        private void SendPointer(object? args)
        {
            if (args is not ValueTuple<string, Point, bool> (var action, var point, var right) || !VirtualView.EnableTouchEvents)
            {
                return;
            }

            var scale = VirtualView.IgnorePixelScaling ? 1f : (VirtualView.Window as IWindow)?.RequestDisplayDensity() ?? 1f;
            // Every pointer arrives with Id 1 and as the Left or Right button only. SkiaSharp's
            // platform views give each touch or pointer its own id.
            VirtualView.SendTouch(new SKTouchEventArgs(
                1,
                Enum.Parse<SKTouchAction>(action),
                right ? SKMouseButton.Right : SKMouseButton.Left,
                new SKPoint((float)(point.X * scale), (float)(point.Y * scale))));
        }

        private void Paint()
        {
            var view = VirtualView;
            var scale = view.IgnorePixelScaling ? 1f : (view.Window as IWindow)?.RequestDisplayDensity() ?? 1f;
            var info = new SKImageInfo((int)Math.Ceiling(frame.Width * scale), (int)Math.Ceiling(frame.Height * scale));
            if (info.Width <= 0 || info.Height <= 0)
            {
                return;
            }

            if (PlatformView.Surface is not { } surface || surface.Canvas.DeviceClipBounds.Size != new SKSizeI(info.Width, info.Height))
            {
                PlatformView.Surface?.Dispose();
                PlatformView.Surface = surface = SKSurface.Create(info);
            }

            view.CanvasSize = info.Size;
            using (new SKAutoCanvasRestore(surface.Canvas, true))
            {
                view.SendPaintSurface(new SKPaintSurfaceEventArgs(surface, info));
            }

            // The painted pixels stay in this off-screen surface. Unlike SkiaSharp's views,
            // nothing reaches a screen.
            surface.Flush();
        }
    }
}

namespace SkiaSharp.Views.Maui.Controls.Hosting
{
    public static class AppHostBuilderExtensions
    {
        public static MauiAppBuilder UseSkiaSharp(this MauiAppBuilder builder)
            => builder.ConfigureMauiHandlers(handlers => handlers.AddHandler<SKCanvasView, SKCanvasViewHandler>());
    }
}
