using Microsoft.Maui.Controls;
using System;

namespace Melreto.Studio.Mvvm;

/// <summary>
/// Represents the default MVVM View and ViewModel factory used to resolve view and view model instances.
/// </summary>
public interface IMvvmFactory
{
    /// <summary>
    /// Maps the view to a view model type.
    /// </summary>
    /// <param name="viewType">The type of the view.</param>
    Type MapToViewModel(Type viewType);

    /// <summary>
    /// Maps the view model to a view type.
    /// </summary>
    /// <param name="viewModelType">The type of the view model.</param>
    Type MapToView(Type viewModelType);

    /// <summary>
    /// Resolves the view model using the provided view.
    /// </summary>
    /// <param name="view">The view.</param>
    object ResolveViewModel(object view);   

    /// <summary>
    /// Resolves the view.
    /// </summary>
    /// <typeparam name="TViewModel">The type of the view model.</typeparam>
    /// <typeparam name="TView">The type of the view.</typeparam>
    TView ResolveView<TViewModel, TView>()
        where TViewModel : IViewModel
        where TView : class;
}
