using System.Globalization;
using Melreto.Studio.Preferences;

namespace Melreto.Studio.Localisation;

public interface ILocalisationService
{
    /// <summary>
    /// The language the Studio shows: the preferred one, or the device's.
    /// </summary>
    CultureInfo Culture { get; }
}

/// <summary>
/// Reads the language preferences on every access, so a changed preference applies the next time
/// the culture is set.
/// </summary>
public sealed class LocalisationService(IUserPreferences userPreferences) : ILocalisationService
{
    private readonly IUserPreferences userPreferences = userPreferences ?? throw new ArgumentNullException(nameof(userPreferences));

    public CultureInfo Culture
    {
        get
        {
            var preferredLanguage = userPreferences.PreferredLanguage;
            if (userPreferences.UseDeviceLanguage || string.IsNullOrWhiteSpace(preferredLanguage))
            {
                return CultureInfo.InstalledUICulture;
            }

            try
            {
                return CultureInfo.GetCultureInfo(preferredLanguage.Trim());
            }
            catch (CultureNotFoundException)
            {
                // An unknown language name falls back to the device language.
                return CultureInfo.InstalledUICulture;
            }
        }
    }
}

public static class Localise
{
    /// <summary>
    /// Makes the service's language the UI culture of the current thread and of every new one.
    /// </summary>
    public static void SetService(ILocalisationService localisationService)
    {
        ArgumentNullException.ThrowIfNull(localisationService);
        var culture = localisationService.Culture;
        CultureInfo.DefaultThreadCurrentUICulture = culture;
        CultureInfo.CurrentUICulture = culture;
    }
}
