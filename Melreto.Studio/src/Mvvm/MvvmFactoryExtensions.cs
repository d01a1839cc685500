/*
 * Adds helpers that bind a visual element to a view model and that fill factory tables for
 * MvvmFactory. The first BindViewModel overload resolves the view model through the IMvvmFactory
 * registered with Resolver, and the second takes a ready instance and manages the attach and
 * detach itself. The Register methods overwrite any earlier entry for the same type and return the
 * same dictionary, so calls can be chained in a property initializer.
 */
using Melreto.Studio.Mvvm;
using Microsoft.Maui.Controls;
using System;
using System.Collections.Generic;
using Melreto.Infrastructure.IOC;

namespace Melreto.Studio.Mvvm
{
    public static class MvvmFactoryExtensions
    {
        public static void BindViewModel(this VisualElement view)
        {
            ArgumentNullException.ThrowIfNull(view, nameof(view));

            // ResolveViewModel has already attached the view to a view-aware view model, so that
            // view model's page events are subscribed before the BindingContext is set.
            view.BindingContext = Resolver.Resolve<IMvvmFactory>().ResolveViewModel(view);
        }

        public static void BindViewModel(this VisualElement view, IViewModel viewModel)
        {
            ArgumentNullException.ThrowIfNull(view, nameof(view));
            ArgumentNullException.ThrowIfNull(viewModel, nameof(viewModel));

            // The previous view model is detached by setting its View to null, which unbinds its
            // page events. The step is skipped when the same instance is rebound, but the new
            // WeakViewReference below is always a different object, so that instance still unbinds
            // and rebinds.
            if (view.BindingContext is IViewAware previousViewAware && !ReferenceEquals(previousViewAware, viewModel))
            {
                previousViewAware.View = null;
            }

            // BindingContext is set before View, so by the time OnViewAttached runs, the page's
            // BindingContext already holds this view model.
            view.BindingContext = viewModel;

            if (viewModel is IViewAware viewAware)
            {
                viewAware.View = new WeakViewReference(view);
            }
        }

        public static Dictionary<Type, Func<object>> RegisterViewModelBuilder<TViewModel>(
            this Dictionary<Type, Func<object>> builders,
            Func<TViewModel> builderFunc)
            where TViewModel : IViewModel
        {
            ArgumentNullException.ThrowIfNull(builders, nameof(builders));
            ArgumentNullException.ThrowIfNull(builderFunc, nameof(builderFunc));

            // The typed delegate is wrapped so the table can store it as Func<object>.
            builders[typeof(TViewModel)] = () => builderFunc();
            return builders;
        }

        public static Dictionary<Type, Func<object>> RegisterViewBuilder<TView>(
            this Dictionary<Type, Func<object>> builders,
            Func<TView> builderFunc)
            where TView : VisualElement
        {
            ArgumentNullException.ThrowIfNull(builders, nameof(builders));
            ArgumentNullException.ThrowIfNull(builderFunc, nameof(builderFunc));

            builders[typeof(TView)] = () => builderFunc();
            return builders;
        }

        public static Dictionary<Type, Func<object>> RegisterDefaultViewBuilder<TView>(
            this Dictionary<Type, Func<object>> builders)
            where TView : VisualElement, new()
        {
            ArgumentNullException.ThrowIfNull(builders, nameof(builders));

            // A new TView is created on every call of the stored delegate.
            builders[typeof(TView)] = () => new TView();
            return builders;
        }
    }
}
