/*
 * Carries the outcome of saving a team pairing config. Success has an empty message and a profile;
 * Failure has a null profile and a normalized message.
 */
namespace Melreto.Studio.Services;

internal readonly record struct TeamPairingConfigSaveResult(
    bool IsSuccess,
    string Message,
    TeamPairingConfigCloudProfile? PairingConfig)
{
    public static TeamPairingConfigSaveResult Success(TeamPairingConfigCloudProfile pairingConfig)
        => new(true, string.Empty, pairingConfig);

    /// <summary>
    /// A fixed fallback text is passed to Normalize along with the message, which may be null.
    /// </summary>
    public static TeamPairingConfigSaveResult Failure(string? message)
        => new(false, SharedSessionResultMessages.Normalize(message, "Unable to save the team pairing config."), null);
}
