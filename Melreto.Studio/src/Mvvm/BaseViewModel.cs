/*
 * Gives view models a shared base that raises property-change notifications and turns the
 * lifecycle events of an attached MAUI page into overridable hooks. Assigning View is the only way
 * a page gets attached: the setter unsubscribes from the old page, stores the new reference,
 * raises the change, then calls OnViewAttached and subscribes to the new page. From then on, the
 * page's handler changes drive Load and Unload, appearing and disappearing drive OnAppearing and
 * OnDisappearing, and navigation events drive the three navigation hooks. SetProperty and the
 * OnPropertyChanged overloads all funnel into the single PropertyChanged event.
 */
using Melreto.Studio.Mvvm;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.ComponentModel;

namespace Melreto.Studio.Mvvm
{
    public abstract class BaseViewModel : IViewModel, INotifyPropertyChanged, IViewAware
    {
        /// <summary>
        /// Reference to the attached view; null until a factory or binding helper assigns one, and
        /// the page events are bound only while it is set.
        /// </summary>
        IViewReference view;

        public event PropertyChangedEventHandler PropertyChanged;

        public IViewReference View
        {
            get => this.view;
            set
            {
                // Assigning the same reference again is a no-op, so page events are never
                // subscribed twice.
                if (ReferenceEquals(view, value))
                {
                    return;
                }

                // Must run before the field is overwritten, because UnbindViewEvents reads the
                // page from the current field; swapping these lines would detach from the new page
                // and leave the old page's handlers attached.
                UnbindViewEvents();
                this.view = value;

                OnPropertyChanged(nameof(View));

                // A null assignment stops after unbinding and notifying, so detaching a view calls
                // no attach hook.
                if (view != null)
                {
                    // The hook runs before any page event is subscribed, so no lifecycle hook can
                    // fire while a subclass is still reacting to the attach.
                    OnViewAttached(view);
                    BindViewEvents();
                }
            }
        }

        protected virtual void OnViewAttached(IViewReference viewReference)
        {
        }

        public void ReceiveParameters(
            IReadOnlyDictionary<string, string> parameters, object parameter = null)
        {
            // The dictionary is required even when empty; only the extra object parameter may be
            // null.
            ArgumentNullException.ThrowIfNull(parameters, nameof(parameters));

            OnReceivedParameters(parameters, parameter);
        }

        protected virtual void OnReceivedParameters(
            IReadOnlyDictionary<string, string> parameters,
            object parameter = null)
        {
        }

        protected virtual void Load()
        {
        }

        protected virtual void Unload()
        {
        }

        protected virtual void OnAppearing()
        {
        }

        protected virtual void OnDisappearing()
        {
        }

        protected virtual void OnNavigatedTo(IViewModel previous)
        {
        }

        protected virtual void OnNavigatingFrom(IViewModel next)
        {
        }

        protected virtual void OnNavigatedFrom(IViewModel next)
        {
        }

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so a setter can call this with no
        /// argument.
        /// </summary>
        protected virtual void OnPropertyChanged(
            [CallerMemberName] string propertyName = "")
        {
            OnPropertyChanged(new PropertyChangedEventArgs(propertyName));
        }

        protected virtual void OnPropertyChanged(PropertyChangedEventArgs eventArgs)
        {
            PropertyChanged?.Invoke(this, eventArgs);
        }

        protected bool SetProperty<T>(ref T current, T value,
								[CallerMemberName] string propertyName = "")
		{
			// Equality uses the type's default comparer, so value types and types overriding
			// Equals compare by value and other classes by reference.
			if (EqualityComparer<T>.Default.Equals(current, value))
			{
				// No event is raised here. For example, setting a string field from "a" to "a"
				// returns false, while "a" to "b" stores the value, raises PropertyChanged for the
				// caller's name and returns true.
				return false;
			}

			current = value;
			OnPropertyChanged(propertyName);
			return true;
		}

        void BindViewEvents()
        {
            // Only a view that resolves to a Page gets events; any other view type is attached but
            // receives no lifecycle hooks.
            var page = view?.GetView<Microsoft.Maui.Controls.Page>();
            if (page != null)
            {
                page.Appearing += PageOnAppearing;
                page.Disappearing += PageOnDisappearing;
                page.HandlerChanging += PageOnHandlerChanging;
                page.NavigatedFrom += PageOnNavigatedFrom;
                page.NavigatedTo += PageOnNavigatedTo;
                page.NavigatingFrom += PageOnNavigatingFrom;
            }
        }

        void UnbindViewEvents()
        {
            var page = view?.GetView<Microsoft.Maui.Controls.Page>();
            if (page == null)
            {
                return;
            }

            page.Appearing -= PageOnAppearing;
            page.Disappearing -= PageOnDisappearing;
            page.HandlerChanging -= PageOnHandlerChanging;
            page.NavigatedFrom -= PageOnNavigatedFrom;
            page.NavigatedTo -= PageOnNavigatedTo;
            page.NavigatingFrom -= PageOnNavigatingFrom;
        }

        /// <summary>
        /// A handler removed with none replacing it means the page left the platform, so Unload
        /// runs; a handler arriving where none existed runs Load; a swap from one handler to
        /// another runs neither.
        /// </summary>
        void PageOnHandlerChanging(object sender, Microsoft.Maui.Controls.HandlerChangingEventArgs e)
        {
            if (e.OldHandler != null && e.NewHandler == null)
            {
                Unload();
                return;
            }

            if (e.OldHandler == null && e.NewHandler != null)
            {
                Load();
            }
        }

        void PageOnAppearing(object sender, EventArgs e)
        {
            OnAppearing();
        }

        void PageOnDisappearing(object sender, EventArgs e)
        {
            OnDisappearing();
        }

        void PageOnNavigatedTo(object sender, Microsoft.Maui.Controls.NavigatedToEventArgs e)
        {
            OnNavigatedTo(GetViewModel(sender));
        }

        void PageOnNavigatingFrom(object sender, Microsoft.Maui.Controls.NavigatingFromEventArgs e)
        {
            OnNavigatingFrom(GetViewModel(sender));
        }

        void PageOnNavigatedFrom(object sender, Microsoft.Maui.Controls.NavigatedFromEventArgs e)
        {
            OnNavigatedFrom(GetViewModel(sender));
        }

        /// <summary>
        /// Returns the BindingContext of the page that raised the event, or null when the sender is
        /// not a Page or its context is not an IViewModel.
        /// </summary>
        static IViewModel GetViewModel(object sender) =>
            sender is Microsoft.Maui.Controls.Page page
            && page.BindingContext is IViewModel viewModel
                ? viewModel
                : null;
    }
}
