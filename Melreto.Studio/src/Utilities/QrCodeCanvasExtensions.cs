namespace Melreto.Studio.Utilities;

using Melreto.Host.Qr;
using SkiaSharp;

internal static class QrCodeCanvasExtensions
{
  /// <summary>
  /// Paints the symbol over a <paramref name="width"/> by <paramref name="height"/> area from the
  /// canvas origin: light background, one dark square per dark module.
  /// </summary>
  public static void Render(this SKCanvas canvas, QRCodeData qrCodeData, int width, int height)
  {
    ArgumentNullException.ThrowIfNull(qrCodeData);
    canvas.Clear(SKColors.White);
    var moduleCount = qrCodeData.ModuleMatrix.Count;
    if (moduleCount == 0)
    {
      return;
    }

    var moduleWidth = (float)width / moduleCount;
    var moduleHeight = (float)height / moduleCount;
    using var paint = new SKPaint { Color = SKColors.Black, Style = SKPaintStyle.Fill, IsAntialias = false };
    for (var row = 0; row < moduleCount; row++)
    {
      var modules = qrCodeData.ModuleMatrix[row];
      for (var column = 0; column < modules.Length; column++)
      {
        if (modules[column])
        {
          canvas.DrawRect(column * moduleWidth, row * moduleHeight, moduleWidth, moduleHeight, paint);
        }
      }
    }
  }
}
