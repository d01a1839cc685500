using System.Text;

namespace Melreto.Studio.Security;

/// <summary>
/// Reads what "security find-generic-password -w" prints: the password and a newline, or, when the
/// password holds any byte outside printable ASCII, the password's bytes as hex digits.
/// </summary>
public static class SecurityToolPasswordOutputDecoder
{
    private static readonly UTF8Encoding StrictUtf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    public static string Decode(string output)
    {
        var printed = (output ?? string.Empty).TrimEnd('\r', '\n');
        return TryDecodeHex(printed, out var password) ? password : printed;
    }

    /// <summary>
    /// Hex that decodes to printable ASCII only cannot be the tool's hex form (the tool would have
    /// printed such a password as it is), so it is the password itself, e.g. "cafe".
    /// </summary>
    private static bool TryDecodeHex(string printed, out string password)
    {
        password = string.Empty;
        if (printed.Length == 0 || printed.Length % 2 != 0 || !printed.All(char.IsAsciiHexDigit))
        {
            return false;
        }

        var bytes = Convert.FromHexString(printed);
        if (bytes.All(value => value is >= 0x20 and <= 0x7E))
        {
            return false;
        }

        try
        {
            password = StrictUtf8.GetString(bytes);
            return true;
        }
        catch (DecoderFallbackException)
        {
            return false;
        }
    }
}
