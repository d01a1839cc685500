namespace Melreto.Pairing.Models;

/// <summary>
/// A pairing config as it travels inside a config document (QR code, export file, team profile):
/// every field may be missing, and a reader normalises it into the host-side <see cref="global::PairingConfig"/>.
/// </summary>
public sealed class PairingConfig
{
    public string? Schema { get; set; }

    public string? ConfigId { get; set; }

    public string? AppId { get; set; }

    public string? AppName { get; set; }

    public DateTimeOffset IssuedAt { get; set; }

    public DateTimeOffset ExpiresAt { get; set; }

    public string? OneTimeToken { get; set; }

    public PairingHost? Host { get; set; }

    public PairingChallenge? Challenge { get; set; }

    public string? Signature { get; set; }
}
