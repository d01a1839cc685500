/*
 * Renders a dialog header in .NET MAUI with a title, an optional subtitle, an optional leading
 * icon glyph, an optional view supplied by the caller and a close button. Every bindable property
 * routes its changes into ApplyState, which rebuilds all child elements from the current values.
 * The result therefore does not depend on which property changed or on the order of sets. Clicking
 * the close button only raises CloseRequested, and any closing is left to subscribers.
 */
using Microsoft.Maui.Controls;

namespace Melreto.Studio.Controls;

internal sealed partial class DialogHeaderView : ContentView
{
    public static readonly BindableProperty TitleProperty = BindableProperty.Create(
        nameof(Title),
        typeof(string),
        typeof(DialogHeaderView),
        string.Empty,
        propertyChanged: HandleStatePropertyChanged);

    public static readonly BindableProperty SubtitleProperty = BindableProperty.Create(
        nameof(Subtitle),
        typeof(string),
        typeof(DialogHeaderView),
        string.Empty,
        propertyChanged: HandleStatePropertyChanged);

    public static readonly BindableProperty LeadingIconGlyphProperty = BindableProperty.Create(
        nameof(LeadingIconGlyph),
        typeof(string),
        typeof(DialogHeaderView),
        string.Empty,
        propertyChanged: HandleStatePropertyChanged);

    public static readonly BindableProperty ActionContentProperty = BindableProperty.Create(
        nameof(ActionContent),
        typeof(View),
        typeof(DialogHeaderView),
        default(View),
        propertyChanged: HandleStatePropertyChanged);

    public static readonly BindableProperty ShowCloseButtonProperty = BindableProperty.Create(
        nameof(ShowCloseButton),
        typeof(bool),
        typeof(DialogHeaderView),
        true,
        propertyChanged: HandleStatePropertyChanged);

    /// <summary>
    /// The default text here is repeated as the fallback in ApplyState, so a blank value still
    /// gives the close button a description.
    /// </summary>
    public static readonly BindableProperty CloseButtonSemanticDescriptionProperty = BindableProperty.Create(
        nameof(CloseButtonSemanticDescription),
        typeof(string),
        typeof(DialogHeaderView),
        "Close dialog",
        propertyChanged: HandleStatePropertyChanged);

    public DialogHeaderView()
    {
        // ApplyState writes to elements named in the XAML, which exist only after
        // InitializeComponent, so this order must hold.
        InitializeComponent();
        // Property-changed callbacks do not fire for default values, so this call applies the
        // initial state.
        ApplyState();
    }

    public event EventHandler? CloseRequested;

    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public string Subtitle
    {
        get => (string)GetValue(SubtitleProperty);
        set => SetValue(SubtitleProperty, value);
    }

    public string LeadingIconGlyph
    {
        get => (string)GetValue(LeadingIconGlyphProperty);
        set => SetValue(LeadingIconGlyphProperty, value);
    }

    public View? ActionContent
    {
        get => (View?)GetValue(ActionContentProperty);
        set => SetValue(ActionContentProperty, value);
    }

    public bool ShowCloseButton
    {
        get => (bool)GetValue(ShowCloseButtonProperty);
        set => SetValue(ShowCloseButtonProperty, value);
    }

    public string CloseButtonSemanticDescription
    {
        get => (string)GetValue(CloseButtonSemanticDescriptionProperty);
        set => SetValue(CloseButtonSemanticDescriptionProperty, value);
    }

    /// <summary>
    /// The cast holds because all six properties register this sealed type as the declaring type.
    /// </summary>
    private static void HandleStatePropertyChanged(BindableObject bindable, object oldValue, object newValue)
    {
        ((DialogHeaderView)bindable).ApplyState();
    }

    private void ApplyState()
    {
        // An explicit null Title becomes an empty string rather than null text.
        titleLabel.Text = Title?.Trim() ?? string.Empty;
        // A whitespace-only subtitle hides the label: "  " hides it, while " Draft " shows
        // "Draft".
        var hasSubtitle = !string.IsNullOrWhiteSpace(Subtitle);
        subtitleLabel.Text = hasSubtitle ? Subtitle.Trim() : string.Empty;
        subtitleLabel.IsVisible = hasSubtitle;

        var hasLeadingIcon = !string.IsNullOrWhiteSpace(LeadingIconGlyph);
        leadingIconLabel.Text = hasLeadingIcon ? LeadingIconGlyph.Trim() : string.Empty;
        leadingIconBorder.IsVisible = hasLeadingIcon;

        // ApplyState runs on every property change, so the content is reassigned only when a
        // different instance arrives.
        if (!ReferenceEquals(actionContentHost.Content, ActionContent))
        {
            actionContentHost.Content = ActionContent;
        }

        actionContentHost.IsVisible = ActionContent is not null;
        closeButton.IsVisible = ShowCloseButton;
        // A blank description such as " " falls back to "Close dialog".
        SemanticProperties.SetDescription(
            closeButton,
            string.IsNullOrWhiteSpace(CloseButtonSemanticDescription) ? "Close dialog" : CloseButtonSemanticDescription.Trim());
    }

    private void CloseButtonOnClicked(object? sender, EventArgs e)
    {
        // Nothing happens when no handler is attached.
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }
}
