using System.Collections.Generic;

namespace Melreto.Studio.Mvvm;

/// <summary>
/// Creates MVVM view instances from view types.
/// </summary>
public static class ViewBuilder
{
    /// <summary>
    /// Gets the registered factory methods keyed by requested view type.
    /// </summary>
    public static IReadOnlyDictionary<Type, Func<object>> FactoryMethods => factoryMethods;

    /// <summary>
    /// Registers a factory method for a concrete view type.
    /// </summary>
    /// <typeparam name="TView">The concrete view type.</typeparam>
    /// <param name="builder">The factory method used to create the view.</param>
    /// <exception cref="ArgumentNullException">Thrown when <paramref name="builder"/> is <see langword="null"/>.</exception>
    public static void Register<TView>(Func<TView> builder)
        where TView : class
    {
        ArgumentNullException.ThrowIfNull(builder);
        // The generic factory is wrapped so it can be stored as Func<object>; registering the same
        // view type again replaces the earlier factory.
        factoryMethods[typeof(TView)] = () => builder();
    }

    /// <summary>
    /// Registers the default parameterless initializer for a concrete view type.
    /// </summary>
    /// <typeparam name="TView">The concrete view type.</typeparam>
    public static void RegisterDefault<TView>()
        where TView : class, new()
    {
        // Registering a type a second time, by either method, overwrites the previous entry.
        factoryMethods[typeof(TView)] = () => new TView();
    }

    /// <summary>
    /// Attempts to create a view instance for the specified view type.
    /// </summary>
    /// <param name="viewType">The view type to create.</param>
    /// <param name="view">When this method returns, contains the created view instance.</param>
    /// <returns><see langword="true"/> if a factory method exists and the view is created; otherwise, <see langword="false"/>.</returns>
    public static bool TryCreate(Type viewType, out object? view)
    {
        ArgumentNullException.ThrowIfNull(viewType);

        // Lookup is by exact type, so a base or interface type only resolves if it was registered
        // under that type itself.
        if (factoryMethods.TryGetValue(viewType, out Func<object>? factoryMethod))
        {
            // The factory runs on every call, so each successful lookup yields a new instance
            // unless the factory itself caches.
            view = factoryMethod();
            return true;
        }

        view = null;
        return false;
    }

    /// <summary>
    /// A plain dictionary with no locking, so registration is expected to finish before lookups run
    /// on other threads.
    /// </summary>
    static readonly Dictionary<Type, Func<object>> factoryMethods = [];
}
