using System.Collections;

namespace Melreto.Host.Qr;

public enum ECCLevel
{
    L,
    M,
    Q,
    H,
}

/// <summary>
/// Encodes text as a QR symbol (with the QRCoder package) and hands out its module matrix with a
/// quiet zone of the size asked for.
/// </summary>
public sealed class QRCodeGenerator : IDisposable
{
    private readonly QRCoder.QRCodeGenerator generator = new();

    public enum EciMode
    {
        Default,
        Iso8859_1,
        Utf8,
    }

    public QRCodeData CreateQrCode(
        string plainText,
        ECCLevel eccLevel,
        bool forceUtf8 = false,
        bool utf8BOM = false,
        EciMode eciMode = EciMode.Default,
        int requestedVersion = -1,
        int quietZoneModules = 4)
    {
        var eci = eciMode switch
        {
            EciMode.Iso8859_1 => QRCoder.QRCodeGenerator.EciMode.Iso8859_1,
            EciMode.Utf8 => QRCoder.QRCodeGenerator.EciMode.Utf8,
            _ => QRCoder.QRCodeGenerator.EciMode.Default,
        };
        using var data = generator.CreateQrCode(plainText, (QRCoder.QRCodeGenerator.ECCLevel)(int)eccLevel, forceUtf8, utf8BOM, eci, requestedVersion);
        return new QRCodeData(data.ModuleMatrix, quietZoneModules);
    }

    public void Dispose()
    {
        generator.Dispose();
    }
}

/// <summary>
/// The dark (true) and light modules of a QR symbol, row by row, quiet zone included.
/// </summary>
public sealed class QRCodeData : IDisposable
{
    // QRCoder's matrix carries a quiet zone of four modules on every side.
    private const int SourceQuietZone = 4;

    internal QRCodeData(IReadOnlyList<BitArray> source, int quietZoneModules)
    {
        var symbolSize = source.Count - (2 * SourceQuietZone);
        var size = symbolSize + (2 * quietZoneModules);
        for (var row = 0; row < size; row++)
        {
            var bits = new BitArray(size);
            var sourceRow = row - quietZoneModules + SourceQuietZone;
            for (var column = 0; column < symbolSize && sourceRow >= SourceQuietZone && sourceRow < SourceQuietZone + symbolSize; column++)
            {
                bits[column + quietZoneModules] = source[sourceRow][column + SourceQuietZone];
            }

            ModuleMatrix.Add(bits);
        }
    }

    public List<BitArray> ModuleMatrix { get; } = [];

    public void Dispose()
    {
    }
}
