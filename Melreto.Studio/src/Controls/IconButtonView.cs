/*
 * A tappable icon: a Border whose content is a single label drawn in an icon font. Each of the
 * four bindable properties, and IsEnabled, re-runs ApplyState, which writes the glyph, colour,
 * size, dimming and accessibility description. A tap raises Clicked only while the control is
 * enabled.
 */
namespace Melreto.Studio.Controls;

/// <summary>
/// A Border that shows one icon-font glyph and raises Clicked when tapped while enabled; the
/// glyph label is input-transparent so taps on it reach the Border.
/// </summary>
internal sealed class IconButtonView : Border
{
    public static readonly BindableProperty GlyphProperty =
        BindableProperty.Create(nameof(Glyph), typeof(string), typeof(IconButtonView), string.Empty, propertyChanged: HandleStatePropertyChanged);

    public static readonly BindableProperty GlyphColorProperty =
        BindableProperty.Create(nameof(GlyphColor), typeof(Color), typeof(IconButtonView), Colors.Black, propertyChanged: HandleStatePropertyChanged);

    public static readonly BindableProperty GlyphSizeProperty =
        BindableProperty.Create(nameof(GlyphSize), typeof(double), typeof(IconButtonView), 16d, propertyChanged: HandleStatePropertyChanged);

    public static readonly BindableProperty SemanticDescriptionProperty =
        BindableProperty.Create(nameof(SemanticDescription), typeof(string), typeof(IconButtonView), "Button", propertyChanged: HandleStatePropertyChanged);

    private readonly Label glyphLabel = new()
    {
        FontFamily = "PhosphorLight",
        HorizontalTextAlignment = TextAlignment.Center,
        VerticalTextAlignment = TextAlignment.Center,
        HorizontalOptions = LayoutOptions.Center,
        VerticalOptions = LayoutOptions.Center,
        InputTransparent = true,
    };

    public event EventHandler? Clicked;

    public IconButtonView()
    {
        Content = glyphLabel;
        var tapGestureRecognizer = new TapGestureRecognizer();
        tapGestureRecognizer.Tapped += HandleTapped;
        GestureRecognizers.Add(tapGestureRecognizer);
        // Applies the defaults at once: no glyph, black, size 16 and the description "Button".
        ApplyState();
    }

    public string Glyph
    {
        get => (string)GetValue(GlyphProperty);
        set => SetValue(GlyphProperty, value);
    }

    public Color GlyphColor
    {
        get => (Color)GetValue(GlyphColorProperty);
        set => SetValue(GlyphColorProperty, value);
    }

    public double GlyphSize
    {
        get => (double)GetValue(GlyphSizeProperty);
        set => SetValue(GlyphSizeProperty, value);
    }

    public string SemanticDescription
    {
        get => (string)GetValue(SemanticDescriptionProperty);
        set => SetValue(SemanticDescriptionProperty, value);
    }

    private static void HandleStatePropertyChanged(BindableObject bindable, object oldValue, object newValue)
        => ((IconButtonView)bindable).ApplyState();

    /// <summary>
    /// IsEnabled is not one of this control's own properties, so its changes are caught here to
    /// update the dimming.
    /// </summary>
    protected override void OnPropertyChanged(string? propertyName = null)
    {
        base.OnPropertyChanged(propertyName);
        if (propertyName == IsEnabledProperty.PropertyName)
        {
            ApplyState();
        }
    }

    private void ApplyState()
    {
        // The glyph is trimmed, and null becomes an empty string.
        glyphLabel.Text = Glyph?.Trim() ?? string.Empty;
        glyphLabel.TextColor = GlyphColor;
        // A non-positive size falls back to 16; for example, GlyphSize 0 draws at 16.
        glyphLabel.FontSize = GlyphSize <= 0 ? 16d : GlyphSize;
        // A disabled button is drawn at 45% opacity.
        Opacity = IsEnabled ? 1d : 0.45;
        // A blank description falls back to "Button"; otherwise the trimmed text is used.
        SemanticProperties.SetDescription(this, string.IsNullOrWhiteSpace(SemanticDescription) ? "Button" : SemanticDescription.Trim());
    }

    private void HandleTapped(object? sender, TappedEventArgs e)
    {
        // While disabled, the tap recognizer still fires but Clicked is not raised.
        if (IsEnabled)
        {
            Clicked?.Invoke(this, EventArgs.Empty);
        }
    }
}
