/*
 * A tappable bordered button built from a XAML text label and an optional glyph label, raising
 * Clicked on tap only while enabled. Every bindable property change, and any change to IsEnabled,
 * goes through ApplyState, which rewrites both labels, the opacity and the accessibility
 * description from the current values. The constructor calls InitializeComponent before
 * ApplyState, because ApplyState needs the labels the XAML creates.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.Maui.Graphics;

namespace Melreto.Studio.Controls;

internal sealed partial class TextButtonView : Border
{
    public static readonly BindableProperty TextProperty =
        BindableProperty.Create(
            nameof(Text),
            typeof(string),
            typeof(TextButtonView),
            string.Empty,
            propertyChanged: HandleStatePropertyChanged);

    public static readonly BindableProperty GlyphProperty =
        BindableProperty.Create(
            nameof(Glyph),
            typeof(string),
            typeof(TextButtonView),
            string.Empty,
            propertyChanged: HandleStatePropertyChanged);

    public static readonly BindableProperty TextColorProperty =
        BindableProperty.Create(
            nameof(TextColor),
            typeof(Color),
            typeof(TextButtonView),
            Colors.Black,
            propertyChanged: HandleStatePropertyChanged);

    public static readonly BindableProperty TextFontFamilyProperty =
        BindableProperty.Create(
            nameof(TextFontFamily),
            typeof(string),
            typeof(TextButtonView),
            "Outfit",
            propertyChanged: HandleStatePropertyChanged);

    public static readonly BindableProperty TextFontSizeProperty =
        BindableProperty.Create(
            nameof(TextFontSize),
            typeof(double),
            typeof(TextButtonView),
            14d,
            propertyChanged: HandleStatePropertyChanged);

    public static readonly BindableProperty TextFontAttributesProperty =
        BindableProperty.Create(
            nameof(TextFontAttributes),
            typeof(FontAttributes),
            typeof(TextButtonView),
            FontAttributes.None,
            propertyChanged: HandleStatePropertyChanged);

    public static readonly BindableProperty SemanticDescriptionProperty =
        BindableProperty.Create(
            nameof(SemanticDescription),
            typeof(string),
            typeof(TextButtonView),
            "Button",
            propertyChanged: HandleStatePropertyChanged);

    private readonly TapGestureRecognizer tapGestureRecognizer;

    public event EventHandler? Clicked;

    public TextButtonView()
    {
        InitializeComponent();

        tapGestureRecognizer = new TapGestureRecognizer();
        tapGestureRecognizer.Tapped += HandleTapped;
        // The tap handler is attached for the view's lifetime; the enabled check happens inside
        // the handler rather than by removing the recognizer.
        GestureRecognizers.Add(tapGestureRecognizer);
        // Applies the defaults once, since the property-changed callbacks fire only on later
        // changes.
        ApplyState();
    }

    public string Text
    {
        get => (string)GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    public string Glyph
    {
        get => (string)GetValue(GlyphProperty);
        set => SetValue(GlyphProperty, value);
    }

    public Color TextColor
    {
        get => (Color)GetValue(TextColorProperty);
        set => SetValue(TextColorProperty, value);
    }

    public string TextFontFamily
    {
        get => (string)GetValue(TextFontFamilyProperty);
        set => SetValue(TextFontFamilyProperty, value);
    }

    public double TextFontSize
    {
        get => (double)GetValue(TextFontSizeProperty);
        set => SetValue(TextFontSizeProperty, value);
    }

    public FontAttributes TextFontAttributes
    {
        get => (FontAttributes)GetValue(TextFontAttributesProperty);
        set => SetValue(TextFontAttributesProperty, value);
    }

    public string SemanticDescription
    {
        get => (string)GetValue(SemanticDescriptionProperty);
        set => SetValue(SemanticDescriptionProperty, value);
    }

    private static void HandleStatePropertyChanged(BindableObject bindable, object oldValue, object newValue)
    {
        ((TextButtonView)bindable).ApplyState();
    }

    protected override void OnPropertyChanged(string? propertyName = null)
    {
        base.OnPropertyChanged(propertyName);

        // IsEnabled belongs to the base class and has no callback here, so its change is caught in
        // this override to update opacity.
        if (propertyName == IsEnabledProperty.PropertyName)
        {
            ApplyState();
        }
    }

    private void ApplyState()
    {
        textLabel.Text = string.IsNullOrWhiteSpace(Text) ? string.Empty : Text.Trim();
        textLabel.TextColor = TextColor;
        // A blank font family falls back to the same family as the property default.
        textLabel.FontFamily = string.IsNullOrWhiteSpace(TextFontFamily) ? "Outfit" : TextFontFamily.Trim();
        // Non-positive sizes fall back to 16 for text and 18 for the glyph; otherwise the glyph is
        // 2 larger, so a size of 14 gives text 14 and glyph 16.
        textLabel.FontSize = TextFontSize <= 0 ? 16d : TextFontSize;
        textLabel.FontAttributes = TextFontAttributes;

        glyphLabel.Text = string.IsNullOrWhiteSpace(Glyph) ? string.Empty : Glyph.Trim();
        glyphLabel.TextColor = TextColor;
        glyphLabel.FontSize = TextFontSize <= 0 ? 18d : TextFontSize + 2d;
        // The glyph label is hidden when no glyph is set.
        glyphLabel.IsVisible = !string.IsNullOrWhiteSpace(Glyph);

        // A disabled button is dimmed to 0.45 opacity instead of being hidden.
        Opacity = IsEnabled ? 1d : 0.45;

        // The description uses the trimmed SemanticDescription, then the trimmed Text, then
        // "Button". Because the property defaults to "Button", the Text fallback applies only when
        // the description is set to a blank value.
        SemanticProperties.SetDescription(
            this,
            string.IsNullOrWhiteSpace(SemanticDescription)
                ? string.IsNullOrWhiteSpace(Text) ? "Button" : Text.Trim()
                : SemanticDescription.Trim());
    }

    private void HandleTapped(object? sender, TappedEventArgs e)
    {
        // Taps while disabled are ignored, because the recognizer stays attached.
        if (!IsEnabled)
        {
            return;
        }

        Clicked?.Invoke(this, EventArgs.Empty);
    }
}
