/*
 * Renders a pairing payload to compact QR PNG bytes, reads them back with SkiaSharp, decodes them
 * with ZXing and expects the exact payload text.
 */
using Melreto.Studio.Utilities;
using SkiaSharp;
using ZXing;
using ZXing.Common;
using ZXing.QrCode;

namespace Melreto.Tests.Host;

public sealed class QrCodeTests
{
    [Fact]
    public void Pairing_qr_png_decodes_back_to_its_payload()
    {
        const string payload = "{\"configId\":\"c0ffee\",\"host\":\"studio.local\",\"port\":45126,\"token\":\"3q2+7w==\"}";

        var png = PairingQrImageSourceFactory.CreateCompactPngBytes(payload);

        using var bitmap = SKBitmap.Decode(png);
        var luminance = new byte[bitmap.Width * bitmap.Height];
        for (var y = 0; y < bitmap.Height; y++)
        {
            for (var x = 0; x < bitmap.Width; x++)
            {
                // The red byte of each pixel becomes its gray level, stored row by row at y *
                // Width + x, the one-byte-per-pixel layout Gray8 reads.
                luminance[y * bitmap.Width + x] = bitmap.GetPixel(x, y).Red;
            }
        }

        var source = new RGBLuminanceSource(luminance, bitmap.Width, bitmap.Height, RGBLuminanceSource.BitmapFormat.Gray8);
        var result = new QRCodeReader().decode(new BinaryBitmap(new HybridBinarizer(source)));
        Assert.Equal(payload, result?.Text);
    }
}
