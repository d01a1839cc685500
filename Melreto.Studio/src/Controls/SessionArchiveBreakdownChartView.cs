/*
 * Draws a pie chart of archive items sized by their byte counts, or a centred "No archived files"
 * message when no item has a positive size. The chart is repainted from Items on each paint, and a
 * change to Items only invalidates the surface. Wedges start at twelve o'clock and run clockwise,
 * with a minimum width for tiny items, and the last wedge closes the circle.
 */
using System.Collections.Generic;
using System.Linq;
using Melreto.Studio.ViewModels;
using Microsoft.Maui.Controls;
using SkiaSharp;
using SkiaSharp.Views.Maui;
using SkiaSharp.Views.Maui.Controls;

#pragma warning disable ASEVICE0003 // Code may only be created on the main thread.

namespace Melreto.Studio.Controls;

internal sealed class SessionArchiveBreakdownChartView : SKCanvasView
{
    public static readonly BindableProperty ItemsProperty =
        BindableProperty.Create(
            nameof(Items),
            typeof(IReadOnlyList<SessionArchiveBreakdownItemViewModel>),
            typeof(SessionArchiveBreakdownChartView),
            Array.Empty<SessionArchiveBreakdownItemViewModel>(),
            BindingMode.OneWay,
            propertyChanged: HandleItemsChanged);

    /// <summary>
    /// Gap kept between the chart and the shorter edge of the surface, in the surface's pixels.
    /// </summary>
    private const float SurfacePadding = 12f;
    /// <summary>
    /// Smallest wedge drawn for any item but the last, so tiny items stay visible.
    /// </summary>
    private const float MinimumSweepDegrees = 1.5f;

    public IReadOnlyList<SessionArchiveBreakdownItemViewModel> Items
    {
        get => (IReadOnlyList<SessionArchiveBreakdownItemViewModel>)GetValue(ItemsProperty);
        set => SetValue(ItemsProperty, value);
    }

    public SessionArchiveBreakdownChartView()
    {
        // Draws in raw device pixels, so e.Info sizes, the padding and the font size are all
        // device pixels.
        IgnorePixelScaling = false;
    }

    protected override void OnPaintSurface(SKPaintSurfaceEventArgs e)
    {
        base.OnPaintSurface(e);

        var canvas = e.Surface.Canvas;
        canvas.Clear(SKColors.Transparent);

        // Zero and negative sizes are dropped, so they get no wedge and add nothing to the total.
        var visibleItems = Items
            .Where(item => item.SizeBytes > 0)
            .ToArray();
        var totalSizeBytes = visibleItems.Sum(item => item.SizeBytes);

        if (totalSizeBytes <= 0)
        {
            DrawEmptyState(canvas, e.Info.Width, e.Info.Height);
            return;
        }

        // Example: a 200 by 150 surface gives 150 - 24 = 126, placed at left 37 and top 12 so the
        // circle is centred.
        var chartDiameter = Math.Min(e.Info.Width, e.Info.Height) - (SurfacePadding * 2);
        if (chartDiameter <= 1)
        {
            return;
        }

        var left = (e.Info.Width - chartDiameter) / 2f;
        var top = (e.Info.Height - chartDiameter) / 2f;
        var bounds = new SKRect(left, top, left + chartDiameter, top + chartDiameter);
        // Skia measures angles clockwise from three o'clock, so -90 starts the first wedge at the
        // top.
        var startAngle = -90f;

        using var fillPaint = new SKPaint
        {
            Style = SKPaintStyle.Fill,
            IsAntialias = true
        };
        using var separatorPaint = new SKPaint
        {
            Style = SKPaintStyle.Stroke,
            StrokeWidth = 2f,
            IsAntialias = true,
            Color = new SKColor(255, 255, 255, 88)
        };

        for (var index = 0; index < visibleItems.Length; index++)
        {
            var item = visibleItems[index];
            var proportionalSweep = 360f * (float)(item.SizeBytes / (double)totalSizeBytes);
            // The last wedge takes whatever remains up to 270 degrees, which is -90 plus a full
            // turn. Example: sizes 3 and 1000 give 1.08 degrees for the first, which is raised to
            // 1.5, so the last gets 358.5 and the circle still closes. The last wedge never drops
            // below 0.1 degrees.
            var sweepAngle = index == visibleItems.Length - 1
                ? Math.Max(0.1f, 270f - startAngle)
                : Math.Max(MinimumSweepDegrees, proportionalSweep);

            fillPaint.Color = ToSkColor(item.SwatchColor);
            canvas.DrawArc(bounds, startAngle, sweepAngle, true, fillPaint);
            // The same arc is stroked in translucent white to draw the lines between wedges.
            canvas.DrawArc(bounds, startAngle, sweepAngle, true, separatorPaint);

            startAngle += sweepAngle;
        }
    }

    private static void HandleItemsChanged(
        BindableObject bindable,
        object oldValue,
        object newValue)
    {
        if (bindable is SessionArchiveBreakdownChartView view)
        {
            view.InvalidateSurface();
        }
    }

    private static SKColor ToSkColor(Microsoft.Maui.Graphics.Color color)
    {
        return new SKColor(
            ToByte(color.Red),
            ToByte(color.Green),
            ToByte(color.Blue),
            ToByte(color.Alpha));
    }

    private static byte ToByte(float value)
    {
        // Scales a 0 to 1 component to a byte, e.g. 0.5 gives 127.5, rounded to 128, and the clamp
        // keeps out-of-range input within 0 to 255.
        return (byte)Math.Clamp(Math.Round(value * 255f), 0, 255);
    }

    private static void DrawEmptyState(SKCanvas canvas, int width, int height)
    {
        using var paint = new SKPaint
        {
            IsAntialias = true,
            Color = SKColors.Gray
        };

        using var font = new SKFont
        {
            Size = 16f
        };

        font.MeasureText("No archived files", out var textBounds);
        // DrawText places the baseline at y, so adding the text height and halving the total
        // roughly centres the glyphs vertically.
        canvas.DrawText(
            "No archived files",
            (width - textBounds.Width) / 2f,
            (height + textBounds.Height) / 2f,
            SKTextAlign.Left,
            font,
            paint);
    }
}
