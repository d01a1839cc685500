using System.Collections;

namespace Melreto.Host.Qr;

/// <summary>
/// Error correction levels, from L (about 7 % recoverable) to H (about 30 %).
/// </summary>
public enum ECCLevel
{
    L,
    M,
    Q,
    H
}

/// <summary>
/// Encodes text as a QR symbol; the encoding itself is QRCoder's.
/// </summary>
public sealed class QRCodeGenerator : IDisposable
{
    /// <summary>
    /// The quiet zone QRCoder puts around every symbol, in modules.
    /// </summary>
    private const int EncoderQuietZoneModules = 4;

    private readonly QRCoder.QRCodeGenerator generator = new();

    public enum EciMode
    {
        Default,
        Iso8859_1,
        Iso8859_2,
        Utf8
    }

    /// <summary>
    /// The module matrix of the smallest symbol that holds <paramref name="plainText"/> (or of
    /// <paramref name="requestedVersion"/>), framed by a quiet zone of
    /// <paramref name="quietZoneModules"/> light modules on each side.
    /// </summary>
    public QRCodeData CreateQrCode(
        string plainText,
        ECCLevel eccLevel,
        bool forceUtf8 = false,
        bool utf8BOM = false,
        EciMode eciMode = EciMode.Default,
        int requestedVersion = -1,
        int quietZoneModules = EncoderQuietZoneModules)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(quietZoneModules);
        using var encoded = generator.CreateQrCode(
            plainText,
            (QRCoder.QRCodeGenerator.ECCLevel)eccLevel,
            forceUtf8,
            utf8BOM,
            eciMode switch
            {
                EciMode.Iso8859_1 => QRCoder.QRCodeGenerator.EciMode.Iso8859_1,
                EciMode.Iso8859_2 => QRCoder.QRCodeGenerator.EciMode.Iso8859_2,
                EciMode.Utf8 => QRCoder.QRCodeGenerator.EciMode.Utf8,
                _ => QRCoder.QRCodeGenerator.EciMode.Default
            },
            requestedVersion);
        var symbolSize = encoded.ModuleMatrix.Count - 2 * EncoderQuietZoneModules;
        var size = symbolSize + 2 * quietZoneModules;
        var matrix = new List<BitArray>(size);
        for (var row = 0; row < size; row++)
        {
            var line = new BitArray(size);
            var symbolRow = row - quietZoneModules;
            if (symbolRow >= 0 && symbolRow < symbolSize)
            {
                for (var column = 0; column < symbolSize; column++)
                {
                    line[column + quietZoneModules] = encoded.ModuleMatrix[symbolRow + EncoderQuietZoneModules][column + EncoderQuietZoneModules];
                }
            }

            matrix.Add(line);
        }

        return new QRCodeData(matrix);
    }

    public void Dispose() => generator.Dispose();
}

/// <summary>
/// A QR symbol as rows of modules; a set bit is a dark module.
/// </summary>
public sealed class QRCodeData(List<BitArray> moduleMatrix) : IDisposable
{
    public IReadOnlyList<BitArray> ModuleMatrix => moduleMatrix;

    public void Dispose() => moduleMatrix.Clear();
}
