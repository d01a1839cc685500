/*
 * Keeps hand-registered view and view model pairs in two dictionaries, one per direction, so each
 * lookup is a single dictionary hit. With the highest possible priority, it is consulted before
 * any convention mapper. Unregistered types map to null, which tells MvvmFactory to try the next
 * mapper.
 */
using System;
using System.Collections.Generic;

namespace Melreto.Studio.Mvvm
{
    public sealed class ExplicitMvvmMapper : IMvvmMapper
    {
        readonly Dictionary<Type, Type> viewToViewModel = [];
        readonly Dictionary<Type, Type> viewModelToView = [];

        public int Priority => int.MaxValue;

        public void RegisterAssociation<TView, TViewModel>()
            where TView : class
            where TViewModel : IViewModel
        {
            // Registering the same type again overwrites the earlier pairing. If one view model is
            // registered with two views, the reverse map keeps only the last view, while both
            // views still map forward.
            viewToViewModel[typeof(TView)] = typeof(TViewModel);
            viewModelToView[typeof(TViewModel)] = typeof(TView);
        }

        public Type MapToViewModel(Type viewType)
        {
            ArgumentNullException.ThrowIfNull(viewType, nameof(viewType));

            return viewToViewModel.TryGetValue(viewType, out var explicitViewModelType)
                ? explicitViewModelType
                : null;
        }

        public Type MapToView(Type viewModelType)
        {
            ArgumentNullException.ThrowIfNull(viewModelType, nameof(viewModelType));

            return viewModelToView.TryGetValue(viewModelType, out var viewType)
                ? viewType
                : null;
        }
    }
}
