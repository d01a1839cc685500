namespace Melreto.Studio.Preferences;

/// <summary>
/// Named values that outlive the process; preferences, theming and licence state share one store.
/// </summary>
public interface IPreferencesStore
{
    /// <summary>
    /// The stored value, or <paramref name="defaultValue"/> when the key is absent or holds a value
    /// of another shape.
    /// </summary>
    T Get<T>(string key, T defaultValue);

    /// <summary>
    /// Stores the value at once; a null value removes the key.
    /// </summary>
    void Set<T>(string key, T value);
}
