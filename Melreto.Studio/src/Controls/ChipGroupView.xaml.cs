/*
 * Shows a bindable list of chip option view models in a host layout, or a text label when the list
 * is null or empty. ApplyState alone sets the label text, the visibility of label and host, and
 * the BindableLayout source, and every change path ends by calling it. Setting ItemsSource moves
 * the single collection-changed subscription to the new value when it raises change events, so
 * adds and removes also switch between label and chips. Losing the handler drops that
 * subscription, and getting a handler again restores it.
 */
using System.Collections.Specialized;
using Melreto.Studio.ViewModels;
using Microsoft.Maui.Controls;

namespace Melreto.Studio.Controls;

internal sealed partial class ChipGroupView : ContentView
{
	public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create(
		nameof(ItemsSource),
		typeof(IEnumerable<ChipOptionViewModel>),
		typeof(ChipGroupView),
		propertyChanged: HandleItemsSourceChanged);

	public static readonly BindableProperty EmptyTextProperty = BindableProperty.Create(
		nameof(EmptyText),
		typeof(string),
		typeof(ChipGroupView),
		"No options available.",
		propertyChanged: HandleDisplayPropertyChanged);

	private INotifyCollectionChanged? observableItemsSource;

	public ChipGroupView()
	{
		InitializeComponent();
		ApplyState();
	}

	public IEnumerable<ChipOptionViewModel>? ItemsSource
	{
		get => (IEnumerable<ChipOptionViewModel>?)GetValue(ItemsSourceProperty);
		set => SetValue(ItemsSourceProperty, value);
	}

	public string? EmptyText
	{
		get => (string?)GetValue(EmptyTextProperty);
		set => SetValue(EmptyTextProperty, value);
	}

	private static void HandleItemsSourceChanged(BindableObject bindable, object? oldValue, object? newValue)
	{
		if (bindable is ChipGroupView view)
		{
			view.UpdateItemsSourceSubscription(oldValue as IEnumerable<ChipOptionViewModel>, newValue as IEnumerable<ChipOptionViewModel>);
			view.ApplyState();
		}
	}

	private static void HandleDisplayPropertyChanged(BindableObject bindable, object? oldValue, object? newValue)
	{
		((ChipGroupView)bindable).ApplyState();
	}

	private void ApplyState()
	{
		// A null source counts as empty, the same as a collection with no elements.
		bool hasItems = this.ItemsSource?.Any() == true;
		// Blank or whitespace text falls back to the default message, and other text is trimmed,
		// so "  None  " shows "None".
		this.emptyLabel.Text = string.IsNullOrWhiteSpace(this.EmptyText) ? "No options available." : this.EmptyText!.Trim();
		this.emptyLabel.IsVisible = !hasItems;
		this.itemsHost.IsVisible = hasItems;
		// Collection change notifications arrive with the same reference, so the layout source is
		// assigned only when the reference has actually changed.
		if (BindableLayout.GetItemsSource(this.itemsHost) != this.ItemsSource)
		{
			BindableLayout.SetItemsSource(this.itemsHost, this.ItemsSource);
		}
	}

	private void UpdateItemsSourceSubscription(IEnumerable<ChipOptionViewModel>? previousItemsSource, IEnumerable<ChipOptionViewModel>? currentItemsSource)
	{
		// Setting the same instance again keeps the existing subscription instead of dropping it.
		if (ReferenceEquals(previousItemsSource, currentItemsSource))
		{
			return;
		}

		// The old subscription is removed before any new one is added, so at most one collection
		// is observed at a time.
		if (this.observableItemsSource is not null)
		{
			this.observableItemsSource.CollectionChanged -= this.HandleItemsCollectionChanged;
			this.observableItemsSource = null;
		}

		if (currentItemsSource is INotifyCollectionChanged notifyCollectionChanged)
		{
			this.observableItemsSource = notifyCollectionChanged;
			this.observableItemsSource.CollectionChanged += this.HandleItemsCollectionChanged;
		}
	}

	private void HandleItemsCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
	{
		this.ApplyState();
	}

	protected override void OnHandlerChanging(HandlerChangingEventArgs args)
	{
		// Losing the handler unsubscribes, so a long-lived collection does not keep this view
		// alive; a view shown again with a new handler subscribes again.
		if (args.NewHandler is null && this.observableItemsSource is not null)
		{
			this.observableItemsSource.CollectionChanged -= this.HandleItemsCollectionChanged;
			this.observableItemsSource = null;
		}
		else if (args.NewHandler is not null && args.OldHandler is null)
		{
			// Null is passed as the previous value so the reference check cannot skip
			// resubscribing to the current source.
			this.UpdateItemsSourceSubscription(null, this.ItemsSource);
			this.ApplyState();
		}

		base.OnHandlerChanging(args);
	}
}
