namespace Melreto.Studio.Controls;

/// <summary>
/// Provides an accessible, compactable navigation entry for primary application views.
/// </summary>
internal sealed partial class WorkspaceSidebarItemView : ContentView
{
	/// <summary>
	/// Side length of the square item in compact mode; the compact border is sized to exactly this.
	/// </summary>
	private const double CompactSize = 48;

	private readonly TapGestureRecognizer tapGestureRecognizer;

	/// <summary>
	/// Identifies the <see cref="Title"/> bindable property.
	/// </summary>
	public static readonly BindableProperty TitleProperty =
		BindableProperty.Create(
			nameof(Title),
			typeof(string),
			typeof(WorkspaceSidebarItemView),
			string.Empty,
			propertyChanged: HandleStatePropertyChanged);

	/// <summary>
	/// Identifies the <see cref="IconGlyph"/> bindable property.
	/// </summary>
	public static readonly BindableProperty IconGlyphProperty =
		BindableProperty.Create(
			nameof(IconGlyph),
			typeof(string),
			typeof(WorkspaceSidebarItemView),
			string.Empty,
			propertyChanged: HandleStatePropertyChanged);

	/// <summary>
	/// Identifies the <see cref="IndicatorDescription"/> bindable property.
	/// </summary>
	public static readonly BindableProperty IndicatorDescriptionProperty =
		BindableProperty.Create(
			nameof(IndicatorDescription),
			typeof(string),
			typeof(WorkspaceSidebarItemView),
			string.Empty,
			propertyChanged: HandleStatePropertyChanged);

	/// <summary>
	/// Identifies the <see cref="IsSelected"/> bindable property.
	/// </summary>
	public static readonly BindableProperty IsSelectedProperty =
		BindableProperty.Create(
			nameof(IsSelected),
			typeof(bool),
			typeof(WorkspaceSidebarItemView),
			false,
			propertyChanged: HandleStatePropertyChanged);

	/// <summary>
	/// Identifies the <see cref="IsIndicatorVisible"/> bindable property.
	/// </summary>
	public static readonly BindableProperty IsIndicatorVisibleProperty =
		BindableProperty.Create(
			nameof(IsIndicatorVisible),
			typeof(bool),
			typeof(WorkspaceSidebarItemView),
			false,
			propertyChanged: HandleStatePropertyChanged);

	/// <summary>
	/// Identifies the <see cref="IsCompact"/> bindable property.
	/// </summary>
	public static readonly BindableProperty IsCompactProperty =
		BindableProperty.Create(
			nameof(IsCompact),
			typeof(bool),
			typeof(WorkspaceSidebarItemView),
			false,
			propertyChanged: HandleStatePropertyChanged);

	/// <summary>
	/// Occurs when this navigation item is activated.
	/// </summary>
	public event EventHandler? Clicked;

	/// <summary>
	/// Initializes a new <see cref="WorkspaceSidebarItemView"/> instance.
	/// </summary>
	public WorkspaceSidebarItemView()
	{
		InitializeComponent();

		tapGestureRecognizer = new TapGestureRecognizer();
		tapGestureRecognizer.Tapped += HandleTapped;
		GestureRecognizers.Add(tapGestureRecognizer);

		ApplyState();
	}

	/// <summary>
	/// Gets or sets the navigation label.
	/// </summary>
	public string Title
	{
		get => (string)GetValue(TitleProperty);
		set => SetValue(TitleProperty, value);
	}

	/// <summary>
	/// Gets or sets the Phosphor glyph rendered beside the label.
	/// </summary>
	public string IconGlyph
	{
		get => (string)GetValue(IconGlyphProperty);
		set => SetValue(IconGlyphProperty, value);
	}

	/// <summary>
	/// Gets or sets the semantic description published for the state indicator.
	/// </summary>
	public string IndicatorDescription
	{
		get => (string)GetValue(IndicatorDescriptionProperty);
		set => SetValue(IndicatorDescriptionProperty, value);
	}

	/// <summary>
	/// Gets or sets whether this item represents the active application view.
	/// </summary>
	public bool IsSelected
	{
		get => (bool)GetValue(IsSelectedProperty);
		set => SetValue(IsSelectedProperty, value);
	}

	/// <summary>
	/// Gets or sets whether the item should present the positive attention/connection indicator.
	/// </summary>
	public bool IsIndicatorVisible
	{
		get => (bool)GetValue(IsIndicatorVisibleProperty);
		set => SetValue(IsIndicatorVisibleProperty, value);
	}

	/// <summary>
	/// Gets or sets whether the collapsible navigation rail is in icon-only mode.
	/// </summary>
	public bool IsCompact
	{
		get => (bool)GetValue(IsCompactProperty);
		set => SetValue(IsCompactProperty, value);
	}

	private static void HandleStatePropertyChanged(BindableObject bindable, object oldValue, object newValue)
	{
		((WorkspaceSidebarItemView)bindable).ApplyState();
	}

	private void ApplyState()
	{
		// Trimming keeps stray whitespace from widening the label; a null binding yields an empty
		// string rather than a null Text.
		titleLabel.Text = Title?.Trim() ?? string.Empty;
		iconLabel.Text = IconGlyph?.Trim() ?? string.Empty;
		// Resource keys are applied dynamically so theme swaps recolor the item without calling
		// ApplyState again.
		itemBorder.SetDynamicResource(
			BackgroundColorProperty,
			IsSelected ? "SidebarSelectionBackground" : "Transparent");
		itemBorder.SetDynamicResource(
			Border.StrokeProperty,
			IsSelected ? "SidebarSelectionBorder" : "Transparent");
		iconLabel.SetDynamicResource(
			Label.TextColorProperty,
			IsSelected ? "SidebarSelectionForeground" : "SidebarForeground");
		titleLabel.SetDynamicResource(
			Label.TextColorProperty,
			IsSelected ? "SidebarSelectionForeground" : "SidebarForeground");
		// Set again here so a style applied later cannot change the font the XAML declares.
		titleLabel.FontFamily = "Outfit";
		titleLabel.FontAttributes = IsSelected ? FontAttributes.Bold : FontAttributes.None;
		titleLabel.IsVisible = !IsCompact;
		// Runs after the title visibility is set, because density alone changes column widths, not
		// whether the label shows.
		ApplyDensity();
		indicatorBorder.IsVisible = IsIndicatorVisible;
		indicatorBorder.SetDynamicResource(BackgroundColorProperty, "Success");
		// Whitespace-only descriptions are published as empty so screen readers do not announce
		// blank text.
		SemanticProperties.SetDescription(
			indicatorBorder,
			string.IsNullOrWhiteSpace(IndicatorDescription)
				? string.Empty
				: IndicatorDescription.Trim());
	}

	/// <summary>
	/// Taps anywhere on the view raise Clicked, since the recognizer is attached to the view
	/// itself.
	/// </summary>
	private void HandleTapped(object? sender, TappedEventArgs e)
	{
		Clicked?.Invoke(this, EventArgs.Empty);
	}

	private void ApplyDensity()
	{
		// -1 clears the size request so the layout decides the size again when leaving compact
		// mode.
		itemBorder.WidthRequest = IsCompact ? CompactSize : -1;
		itemBorder.HeightRequest = IsCompact ? CompactSize : -1;
		itemBorder.MinimumWidthRequest = IsCompact ? CompactSize : -1;
		itemBorder.MinimumHeightRequest = IsCompact ? CompactSize : -1;
		itemBorder.HorizontalOptions = IsCompact
			? LayoutOptions.Center
			: LayoutOptions.Fill;

		itemContentGrid.Padding = IsCompact ? Thickness.Zero : new Thickness(11, 9);
		itemContentGrid.ColumnSpacing = IsCompact ? 0 : 10;
		// In compact mode the icon column takes all the space and the other two collapse to zero,
		// centering the icon in the 48 by 48 square.
		itemContentGrid.ColumnDefinitions[0].Width = IsCompact ? GridLength.Star : GridLength.Auto;
		itemContentGrid.ColumnDefinitions[1].Width = IsCompact ? new GridLength(0) : GridLength.Star;
		itemContentGrid.ColumnDefinitions[2].Width = IsCompact ? new GridLength(0) : GridLength.Auto;

		iconLabel.HorizontalTextAlignment = IsCompact
			? TextAlignment.Center
			: TextAlignment.Start;
		iconLabel.HorizontalOptions = IsCompact
			? LayoutOptions.Center
			: LayoutOptions.Start;

		// Compact mode keeps the indicator on top of the full-size click target; expanded mode
		// keeps it at the trailing edge so the row width and label offset remain stable.
		Grid.SetColumn(indicatorBorder, IsCompact ? 0 : 2);
		// Always End so the dot sits at the trailing edge in both modes; the margin below insets
		// it 6 from the corner in compact mode.
		indicatorBorder.HorizontalOptions = LayoutOptions.End;
		indicatorBorder.VerticalOptions = IsCompact
			? LayoutOptions.Start
			: LayoutOptions.Center;
		indicatorBorder.Margin = IsCompact
			? new Thickness(0, 6, 6, 0)
			: Thickness.Zero;
	}
}
