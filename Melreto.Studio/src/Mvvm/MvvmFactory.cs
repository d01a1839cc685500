/*
 * Maps between view and view model types through a priority-ordered list of mappers, then builds
 * instances. Building uses registered factory methods, and views can also come from the service
 * provider or a parameterless constructor. ResolveViewModel is the step that attaches the view to
 * a view-aware view model through a WeakViewReference, which makes a BaseViewModel start listening
 * to the page's events. Instances are not cached; each call builds a new object.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Melreto.Studio.Mvvm
{
    public sealed class MvvmFactory : IMvvmFactory
    {
        readonly IServiceProvider serviceProvider;
        readonly IReadOnlyList<IMvvmMapper> mappers;
        readonly IReadOnlyDictionary<Type, Func<object>> viewFactoryMethods;
        readonly IReadOnlyDictionary<Type, Func<object>> viewModelFactoryMethods;

        public MvvmFactory(
            IServiceProvider serviceProvider,
            IEnumerable<IMvvmMapper> mappers = null,
            IReadOnlyDictionary<Type, Func<object>> viewFactoryMethods = null,
            IReadOnlyDictionary<Type, Func<object>> viewModelFactoryMethods = null)
        {
            this.serviceProvider = serviceProvider ?? throw new ArgumentNullException(nameof(serviceProvider));
            // A null or empty mapper list falls back to an explicit mapper and a convention
            // mapper. The mappers are sorted so the highest Priority is tried first, and because
            // the LINQ ordering is stable, mappers with equal priority keep the order they were
            // supplied in. ToArray fixes the list at construction time.
            this.mappers = (mappers != null && mappers.Any()
                    ? mappers
                    : [new ExplicitMvvmMapper(), new ConventionMvvmMapper()])
                .OrderByDescending(mapper => mapper.Priority)
                .ToArray();
            // Missing factory tables default to the shared ViewBuilder and ViewModelBuilder
            // tables.
            this.viewFactoryMethods = viewFactoryMethods ?? ViewBuilder.FactoryMethods;
            this.viewModelFactoryMethods = viewModelFactoryMethods ?? ViewModelBuilder.FactoryMethods;
        }

        public Type MapToView(Type viewModelType)
        {
            ArgumentNullException.ThrowIfNull(viewModelType, nameof(viewModelType));

            // The first mapper returning a non-null type wins, so a higher-priority mapping
            // shadows any convention match.
            foreach (var mapper in mappers)
            {
                var mappedType = mapper.MapToView(viewModelType);
                if (mappedType != null)
                {
                    return mappedType;
                }
            }

            return null;
        }

        public Type MapToViewModel(Type viewType)
        {
            ArgumentNullException.ThrowIfNull(viewType, nameof(viewType));

            foreach (var mapper in mappers)
            {
                var mappedType = mapper.MapToViewModel(viewType);
                if (mappedType != null)
                {
                    return mappedType;
                }
            }

            return null;
        }

        public object ResolveViewModel(object view)
        {
            ArgumentNullException.ThrowIfNull(view, nameof(view));

            var viewModelType = MapToViewModel(view.GetType());
            if (viewModelType == null)
            {
                throw new InvalidOperationException(
                    $"Unable to map a view model for view type '{view.GetType().FullName}'.");
            }

            // Unlike views, view models have no service provider or Activator fallback: every
            // mapped view model type needs an entry in the factory table, or this throws.
            if (!viewModelFactoryMethods.TryGetValue(viewModelType, out var viewModelFactoryMethod))
            {
                throw new InvalidOperationException(
                    $"Unable to create view model type '{viewModelType.FullName}' for view type '{view.GetType().FullName}'. Register an explicit view model builder for this mapping.");
            }

            var viewModel = viewModelFactoryMethod();

            if (viewModel == null)
            {
                throw new InvalidOperationException(
                    $"Unable to instantiate view model type '{viewModelType.FullName}'.");
            }

            // View models that are not view-aware are returned without any link to the view.
            // Assigning BindingContext is left to the caller.
            if (viewModel is IViewAware viewAware)
            {
                viewAware.View = new WeakViewReference(view);
            }

            return viewModel;
        }

        public TView ResolveView<TViewModel, TView>()
            where TViewModel : IViewModel
            where TView : class
        {
            var viewModelType = typeof(TViewModel);
            var viewType = MapToView(viewModelType);

            if (viewType == null)
            {
                throw new InvalidOperationException($"Unable to map a view for view model type '{viewModelType.FullName}'.");
            }

            // A view comes from its factory method first. If there is none, or it returns null,
            // the service provider is tried, then Activator.CreateInstance, which throws when the
            // type has no public parameterless constructor.
            object view = null;
            if (viewFactoryMethods.TryGetValue(viewType, out var viewFactoryMethod))
            {
                view = viewFactoryMethod();
            }

            if (view == null)
            {
                view = serviceProvider.GetService(viewType)
                    ?? Activator.CreateInstance(viewType);
            }

            // The mapped type can differ from the requested TView, so this check turns a mismatch
            // into a descriptive exception instead of an invalid cast.
            if (view is not TView typedView)
            {
                throw new InvalidOperationException(
                    $"Resolved view is not of expected type '{typeof(TView).FullName}'.");
            }

            return typedView;
        }
    }
}
