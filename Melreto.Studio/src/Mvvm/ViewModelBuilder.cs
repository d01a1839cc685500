using System.Collections.Generic;

namespace Melreto.Studio.Mvvm;

/// <summary>
/// Creates MVVM view model instances from view model types.
/// </summary>
public static class ViewModelBuilder
{
    /// <summary>
    /// Gets the registered factory methods keyed by requested view model type.
    /// </summary>
    public static IReadOnlyDictionary<Type, Func<object>> FactoryMethods => factoryMethods;

    /// <summary>
    /// Registers a factory method for a concrete view model type.
    /// </summary>
    /// <typeparam name="TViewModel">The concrete view model type.</typeparam>
    /// <param name="builder">The factory method used to create the view model.</param>
    /// <exception cref="ArgumentNullException">Thrown when <paramref name="builder"/> is <see langword="null"/>.</exception>
    public static void Register<TViewModel>(Func<TViewModel> builder)
        where TViewModel : IViewModel
    {
        ArgumentNullException.ThrowIfNull(builder);
        // Registering the same view model type again replaces the earlier factory; the wrapper
        // lets any IViewModel be stored as Func<object>.
        factoryMethods[typeof(TViewModel)] = () => builder();
    }

    /// <summary>
    /// Attempts to create a view model instance for the specified view model type.
    /// </summary>
    /// <param name="viewModelType">The view model type to create.</param>
    /// <param name="viewModel">When this method returns, contains the created view model instance.</param>
    /// <returns><see langword="true"/> if a factory method exists and the view model is created; otherwise, <see langword="false"/>.</returns>
    public static bool TryCreate(Type viewModelType, out object? viewModel)
    {
        ArgumentNullException.ThrowIfNull(viewModelType);

        // Only the exact registered type matches; interfaces or base types are not searched.
        if (factoryMethods.TryGetValue(viewModelType, out Func<object>? factoryMethod))
        {
            // Each call runs the factory again, so callers get a new view model every time.
            viewModel = factoryMethod();
            return true;
        }

        viewModel = null;
        return false;
    }

    /// <summary>
    /// Shared static state with no locking, so registration should finish before concurrent lookups
    /// begin.
    /// </summary>
    static readonly Dictionary<Type, Func<object>> factoryMethods = [];
}
