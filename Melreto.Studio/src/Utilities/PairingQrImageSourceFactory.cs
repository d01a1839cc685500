/*
 * Renders a pairing payload as a QR code PNG and wraps PNG bytes as a MAUI image source. The
 * compact variants use error-correction level L, the lowest, which needs the fewest modules for a
 * given payload. CreatePngBytes encodes the text, draws it on a SkiaSharp surface sized from the
 * module count and returns the encoded PNG. CreateFromPngBytes turns those bytes into an
 * ImageSource.
 */
namespace Melreto.Studio.Utilities;

using Melreto.Host.Qr;
using Microsoft.Maui.Controls;
using SkiaSharp;

internal static class PairingQrImageSourceFactory
{
  /// <summary>
  /// Pixels along each module edge; the image side is this value times the matrix size.
  /// </summary>
  private const int GraphicPixelsPerModule = 36;

  public static ImageSource CreateCompact(string payloadText)
  {
    return Create(payloadText, ECCLevel.L);
  }

  public static ImageSource Create(string payloadText, ECCLevel eccLevel)
  {
    var pngBytes = CreatePngBytes(payloadText, eccLevel);
    return CreateFromPngBytes(pngBytes);
  }

  public static byte[] CreateCompactPngBytes(string payloadText)
  {
    return CreatePngBytes(payloadText, ECCLevel.L);
  }

  public static byte[] CreatePngBytes(string payloadText, ECCLevel eccLevel)
  {
    ArgumentException.ThrowIfNullOrWhiteSpace(payloadText);

    using var generator = new QRCodeGenerator();
    using var qrCodeData = generator.CreateQrCode(
      payloadText,
      eccLevel,
      forceUtf8: false,
      utf8BOM: false,
      eciMode: QRCodeGenerator.EciMode.Default,
      requestedVersion: -1,
      quietZoneModules: 4);
    // This holds the full image side length in pixels, not a per-module size.
    var imageSidePixels = qrCodeData.ModuleMatrix.Count * GraphicPixelsPerModule;
    using var stream = new MemoryStream();
    // For a 29-module matrix the surface is 29 × 36 = 1044 pixels square.
    using var surface = SKSurface.Create(new SKImageInfo(imageSidePixels, imageSidePixels));
    surface.Canvas.Render(qrCodeData, imageSidePixels, imageSidePixels);
    using var image = surface.Snapshot();
    using var data = image.Encode(SKEncodedImageFormat.Png, 100);
    data.SaveTo(stream);
    return stream.ToArray();
  }

  public static ImageSource CreateFromPngBytes(byte[] pngBytes)
  {
    ArgumentNullException.ThrowIfNull(pngBytes);

    // Each load opens a fresh read-only stream over the same array, so the source can be loaded
    // repeatedly, and later changes to the array show up in later loads.
    return ImageSource.FromStream(() => new MemoryStream(pngBytes, writable: false));
  }
}
