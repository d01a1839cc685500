namespace Melreto.Adb;

/// <summary>
/// Describes whether a usable ADB executable could be resolved from a configured or environment-specific location.
/// </summary>
/// <param name="IsFound">
/// Indicates whether a usable ADB executable was found.
/// </param>
/// <param name="AdbPath">
/// The resolved ADB executable path, or <see cref="string.Empty" /> when no usable executable was found.
/// </param>
/// <param name="Source">
/// The source of the resolution, such as the caller-supplied path or the platform-default lookup.
/// </param>
/// <param name="Message">
/// A diagnostic message describing the resolution outcome.
/// </param>
public sealed record AdbToolResolution(bool IsFound, string AdbPath, string Source, string Message)
{
    /// <summary>
    /// Creates a successful resolution result.
    /// </summary>
    /// <param name="adbPath">
    /// The resolved ADB executable path.
    /// </param>
    /// <param name="source">
    /// The source of the successful resolution.
    /// </param>
    /// <returns>
    /// A result indicating that ADB was found.
    /// </returns>
    public static AdbToolResolution Found(string adbPath, string source)
    {
        // The message always embeds the path in quotes so spaces stay visible, e.g. "/opt/sdk/adb"
        // gives "ADB was found at '/opt/sdk/adb'.".
        return new AdbToolResolution(IsFound: true, AdbPath: adbPath, Source: source, Message: $"ADB was found at '{adbPath}'.");
    }

    /// <summary>
    /// Creates a failed resolution result.
    /// </summary>
    /// <param name="message">
    /// A diagnostic message describing why ADB was not resolved.
    /// </param>
    /// <returns>
    /// A result indicating that ADB was not found.
    /// </returns>
    public static AdbToolResolution NotFound(string message)
    {
        // Source is also left empty here, not only AdbPath, so a not-found result carries no
        // origin; callers should branch on IsFound rather than inspect either string.
        return new AdbToolResolution(IsFound: false, AdbPath: string.Empty, Source: string.Empty, Message: message);
    }
}
