/*
 * Shows a set of AI options as a row of equal-width tappable tiles, or a text line when there are
 * none, and writes the tapped option back through a two-way SelectedItem. Each change to the
 * items, the selection or the empty text rebuilds every tile in ApplyState, which marks the
 * selected one by reference or by matching Value. The view also listens for collection changes on
 * the source and for DisplayText or IsAvailable changes on each option, and both trigger a
 * rebuild. These listeners are removed when the handler goes away and added back when a handler
 * returns.
 */
using System.Collections.Specialized;
using System.ComponentModel;
using Melreto.Studio.ViewModels;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;

#pragma warning disable ASEVICE0003 // Code may only be created on the main thread.

namespace Melreto.Studio.Controls;

internal sealed class SessionAiOptionSelectorView : ContentView
{
    public static readonly BindableProperty ItemsSourceProperty =
        BindableProperty.Create(
            nameof(ItemsSource),
            typeof(IEnumerable<SessionAiOptionViewModel>),
            typeof(SessionAiOptionSelectorView),
            default(IEnumerable<SessionAiOptionViewModel>),
            BindingMode.OneWay,
            propertyChanged: HandleItemsSourceChanged);

    /// <summary>
    /// Two-way, so a tap that sets this flows back to the bound source; any change also rebuilds
    /// the tiles so the highlight moves.
    /// </summary>
    public static readonly BindableProperty SelectedItemProperty =
        BindableProperty.Create(
            nameof(SelectedItem),
            typeof(SessionAiOptionViewModel),
            typeof(SessionAiOptionSelectorView),
            default(SessionAiOptionViewModel),
            BindingMode.TwoWay,
            propertyChanged: HandleStatePropertyChanged);

    /// <summary>
    /// Blank or whitespace-only values fall back to the same default text in ApplyState.
    /// </summary>
    public static readonly BindableProperty EmptyTextProperty =
        BindableProperty.Create(
            nameof(EmptyText),
            typeof(string),
            typeof(SessionAiOptionSelectorView),
            "No options available.",
            BindingMode.OneWay,
            propertyChanged: HandleStatePropertyChanged);

    private readonly Grid itemsHost;
    private readonly Label emptyLabel;
    /// <summary>
    /// The one collection currently listened to; kept separately so it can be unhooked even after
    /// ItemsSource has moved on.
    /// </summary>
    private INotifyCollectionChanged? observableItemsSource;
    /// <summary>
    /// Snapshot of the options whose PropertyChanged is hooked; it is replaced on every rebuild so
    /// each option holds exactly one handler at a time.
    /// </summary>
    private IReadOnlyList<SessionAiOptionViewModel> subscribedItems = Array.Empty<SessionAiOptionViewModel>();
    /// <summary>
    /// Makes a rebuild requested while one is already running return at once instead of nesting.
    /// </summary>
    private bool isApplyingState;

    public SessionAiOptionSelectorView()
    {
        emptyLabel = new Label
        {
            FontSize = 13,
            VerticalTextAlignment = TextAlignment.Center
        };
        // Dynamic resource, so the colour follows later changes to the TextMuted resource.
        emptyLabel.SetDynamicResource(Label.TextColorProperty, "TextMuted");

        itemsHost = new Grid
        {
            ColumnSpacing = 8,
            HorizontalOptions = LayoutOptions.Fill
        };

        // Both children share the same single cell and only one is visible at a time, so the label
        // and the tiles overlap in place.
        Content = new Grid
        {
            Children =
            {
                emptyLabel,
                itemsHost
            }
        };

        // Runs once up front so the empty text shows before any binding supplies items.
        ApplyState();
    }

    public IEnumerable<SessionAiOptionViewModel>? ItemsSource
    {
        get => (IEnumerable<SessionAiOptionViewModel>?)GetValue(ItemsSourceProperty);
        set => SetValue(ItemsSourceProperty, value);
    }

    public SessionAiOptionViewModel? SelectedItem
    {
        get => (SessionAiOptionViewModel?)GetValue(SelectedItemProperty);
        set => SetValue(SelectedItemProperty, value);
    }

    public string EmptyText
    {
        get => (string)GetValue(EmptyTextProperty);
        set => SetValue(EmptyTextProperty, value);
    }

    private static void HandleItemsSourceChanged(
        BindableObject bindable,
        object oldValue,
        object newValue)
    {
        if (bindable is not SessionAiOptionSelectorView view)
        {
            return;
        }

        // Hooks the new collection before rebuilding, so later adds and removals also trigger
        // ApplyState.
        view.UpdateItemsSourceSubscription(
            oldValue as IEnumerable<SessionAiOptionViewModel>,
            newValue as IEnumerable<SessionAiOptionViewModel>);
        view.ApplyState();
    }

    private static void HandleStatePropertyChanged(
        BindableObject bindable,
        object oldValue,
        object newValue)
    {
        ((SessionAiOptionSelectorView)bindable).ApplyState();
    }

    private void ApplyState()
    {
        if (isApplyingState)
        {
            return;
        }

        isApplyingState = true;

        try
        {
            // Enumerated once into an array so the same snapshot drives both the subscriptions and
            // the columns; a null source becomes an empty array.
            var options = ItemsSource?.ToArray() ?? Array.Empty<SessionAiOptionViewModel>();
            UpdateItemSubscriptions(options);

            // Whitespace-only text falls back to the default; other text is trimmed, so "  None "
            // shows as "None".
            emptyLabel.Text = string.IsNullOrWhiteSpace(EmptyText)
                ? "No options available."
                : EmptyText.Trim();
            emptyLabel.IsVisible = options.Length == 0;
            itemsHost.IsVisible = options.Length > 0;

            // Rebuilds from scratch: every tile and column is discarded and made again, which is
            // why the selection state can be read fresh in CreateOptionView.
            itemsHost.Children.Clear();
            itemsHost.ColumnDefinitions.Clear();

            for (var index = 0; index < options.Length; index++)
            {
                // Star width gives each tile an equal share, e.g. three options get a third of the
                // width each.
                itemsHost.ColumnDefinitions.Add(new ColumnDefinition
                {
                    Width = GridLength.Star
                });

                var optionView = CreateOptionView(options[index]);
                Grid.SetColumn(optionView, index);
                itemsHost.Children.Add(optionView);
            }
        }
        finally
        {
            isApplyingState = false;
        }
    }

    private View CreateOptionView(SessionAiOptionViewModel option)
    {
        // Matches by reference or by ordinal Value, so a new instance carrying the same Value as
        // SelectedItem is still shown as selected.
        var isSelected = ReferenceEquals(option, SelectedItem)
            || string.Equals(option.Value, SelectedItem?.Value, StringComparison.Ordinal);
        var label = new Label
        {
            Text = option.DisplayText,
            FontFamily = "Outfit",
            FontSize = 13,
            FontAttributes = isSelected ? FontAttributes.Bold : FontAttributes.None,
            HorizontalTextAlignment = TextAlignment.Center,
            VerticalTextAlignment = TextAlignment.Center,
            LineBreakMode = LineBreakMode.NoWrap,
            InputTransparent = true
        };
        label.SetDynamicResource(
            Label.TextColorProperty,
            option.IsAvailable ? "TextEnabled" : "TextMuted");

        var surface = new Border
        {
            Padding = new Thickness(10, 7),
            StrokeShape = new RoundRectangle
            {
                CornerRadius = 8
            },
            Content = label,
            IsEnabled = option.IsAvailable,
            Opacity = option.IsAvailable ? 1 : 0.5,
            MinimumHeightRequest = 34,
            HorizontalOptions = LayoutOptions.Fill
        };
        surface.SetDynamicResource(
            VisualElement.BackgroundColorProperty,
            isSelected ? "SelectionBackground" : "ActionBackground");
        surface.SetDynamicResource(
            Border.StrokeProperty,
            isSelected ? "SelectionBorder" : "ActionBorder");
        // Gives screen readers an action phrase such as "Select Fast" built from DisplayText.
        SemanticProperties.SetDescription(surface, $"Select {option.DisplayText}");
        surface.GestureRecognizers.Add(new TapGestureRecognizer
        {
            Command = new Command(() => SelectOption(option))
        });

        return surface;
    }

    private void SelectOption(SessionAiOptionViewModel option)
    {
        // Checked again here so an unavailable option can never become the selection, whatever the
        // tile's enabled state.
        if (!option.IsAvailable)
        {
            return;
        }

        SelectedItem = option;
    }

    private void UpdateItemsSourceSubscription(
        IEnumerable<SessionAiOptionViewModel>? previousItemsSource,
        IEnumerable<SessionAiOptionViewModel>? currentItemsSource)
    {
        // The same instance needs no change, and the early return keeps its existing single
        // subscription.
        if (ReferenceEquals(previousItemsSource, currentItemsSource))
        {
            return;
        }

        // Unhooks the stored collection rather than the previous value, so calling this with null
        // as the previous source still drops the earlier handler and avoids double subscription.
        if (observableItemsSource is not null)
        {
            observableItemsSource.CollectionChanged -= HandleItemsCollectionChanged;
            observableItemsSource = null;
        }

        if (currentItemsSource is INotifyCollectionChanged observableCollection)
        {
            observableItemsSource = observableCollection;
            observableItemsSource.CollectionChanged += HandleItemsCollectionChanged;
        }
    }

    private void UpdateItemSubscriptions(IReadOnlyList<SessionAiOptionViewModel> options)
    {
        // Unhooks the old snapshot before hooking the new one; an option present in both ends up
        // with one handler, not two.
        foreach (var option in subscribedItems)
        {
            option.PropertyChanged -= HandleOptionPropertyChanged;
        }

        subscribedItems = options;

        foreach (var option in subscribedItems)
        {
            option.PropertyChanged += HandleOptionPropertyChanged;
        }
    }

    private void HandleItemsCollectionChanged(
        object? sender,
        NotifyCollectionChangedEventArgs e)
    {
        ApplyState();
    }

    private void HandleOptionPropertyChanged(
        object? sender,
        PropertyChangedEventArgs e)
    {
        // Only these two properties change what a tile shows apart from the selection, so other
        // property changes are ignored.
        if (e.PropertyName is nameof(SessionAiOptionViewModel.DisplayText)
            or nameof(SessionAiOptionViewModel.IsAvailable))
        {
            ApplyState();
        }
    }

    protected override void OnHandlerChanging(HandlerChangingEventArgs args)
    {
        // Losing the handler drops every collection and option handler so the view no longer
        // reacts to source changes while detached.
        if (args.NewHandler is null)
        {
            if (observableItemsSource is not null)
            {
                observableItemsSource.CollectionChanged -= HandleItemsCollectionChanged;
                observableItemsSource = null;
            }

            foreach (var option in subscribedItems)
            {
                option.PropertyChanged -= HandleOptionPropertyChanged;
            }

            subscribedItems = Array.Empty<SessionAiOptionViewModel>();
        }
        else if (args.OldHandler is null)
        {
            // A view shown again after losing its handler hooks the collection and options back up.
            UpdateItemsSourceSubscription(null, ItemsSource);
            // Rebuilding here also re-hooks each option, because the detach above emptied the
            // snapshot.
            ApplyState();
        }

        base.OnHandlerChanging(args);
    }
}
