/*
 * Outcome of generating a pairing QR preview. Success carries PNG bytes and a fixed ready message,
 * and failure carries only the caller's message with null bytes.
 */
namespace Melreto.Studio.ViewModels
{
    internal readonly record struct PairingQrPreviewGenerationResult(bool IsSuccess, string Message, byte[]? PngBytes)
    {
        public static PairingQrPreviewGenerationResult Success(byte[] pngBytes)
        {
            return new PairingQrPreviewGenerationResult(true, "QR preview ready.", pngBytes);
        }

        public static PairingQrPreviewGenerationResult Failure(string message)
        {
            return new PairingQrPreviewGenerationResult(false, message, null);
        }
    }
}
