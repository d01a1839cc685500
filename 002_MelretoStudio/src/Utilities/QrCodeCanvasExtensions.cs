namespace Melreto.Studio.Utilities;

using Melreto.Host.Qr;
using SkiaSharp;

internal static class QrCodeCanvasExtensions
{
  /// <summary>
  /// Paints the symbol over the whole width and height: a white ground with a black square per
  /// dark module.
  /// </summary>
  public static void Render(this SKCanvas canvas, QRCodeData data, int width, int height)
  {
    canvas.Clear(SKColors.White);
    var moduleCount = data.ModuleMatrix.Count;
    var moduleWidth = (float)width / moduleCount;
    var moduleHeight = (float)height / moduleCount;
    using var paint = new SKPaint { Color = SKColors.Black, IsAntialias = false };
    for (var row = 0; row < moduleCount; row++)
    {
      for (var column = 0; column < moduleCount; column++)
      {
        if (data.ModuleMatrix[row][column])
        {
          canvas.DrawRect(column * moduleWidth, row * moduleHeight, moduleWidth, moduleHeight, paint);
        }
      }
    }
  }
}
