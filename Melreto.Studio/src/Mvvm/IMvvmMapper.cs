using System;
using System.Linq;

namespace Melreto.Studio.Mvvm;

/// <summary>
/// Provides a simple way to map from View types to a ViewModels and vice-versa.
/// </summary>
public interface IMvvmMapper
{
    /// <summary>
    /// Gets the priority.
    /// </summary>
    int Priority { get; }

    /// <summary>
    /// Maps the <paramref name="viewType"/> to a ViewModel <see cref="Type"/>.
    /// </summary>
    /// <param name="viewType">The View type to map.</param>
    /// <returns>The ViewModel type, or <c>null</c> if the ViewModel is not mapped.</returns>
    Type MapToViewModel(Type viewType);

    /// <summary>
    /// Maps the <paramref name="viewModelType"/> to a View <see cref="Type"/>.
    /// </summary>
    /// <param name="viewModelType">The ViewModel type to map.</param>
    /// <returns>The View type, or <c>null</c> if the View is not mapped.</returns>
    Type MapToView(Type viewModelType);
}
