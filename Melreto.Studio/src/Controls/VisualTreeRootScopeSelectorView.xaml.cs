/*
 * A content view with three scope buttons (current page, root page, window), each paired with a
 * label, which styles the buttons and labels from four boolean bindable properties and raises one
 * event per button click. All four properties share a single change callback that reapplies the
 * whole visual state. The view only reports requests: the scope flags change only when whoever
 * owns the bindings sets them.
 */
namespace Melreto.Studio.Controls;

internal sealed partial class VisualTreeRootScopeSelectorView : ContentView
{
    /// <summary>
    /// Gates all three buttons together. The default is false, so the buttons start disabled until
    /// this is set.
    /// </summary>
    public static readonly BindableProperty CanRefreshTreeProperty = BindableProperty.Create(
        nameof(CanRefreshTree),
        typeof(bool),
        typeof(VisualTreeRootScopeSelectorView),
        false,
        BindingMode.OneWay,
        propertyChanged: HandleStatePropertyChanged);

    /// <summary>
    /// The three scope flags are independent. Nothing here keeps them mutually exclusive, so more
    /// than one button can appear selected.
    /// </summary>
    public static readonly BindableProperty IsCurrentPageRootScopeProperty = BindableProperty.Create(
        nameof(IsCurrentPageRootScope),
        typeof(bool),
        typeof(VisualTreeRootScopeSelectorView),
        false,
        BindingMode.OneWay,
        propertyChanged: HandleStatePropertyChanged);

    public static readonly BindableProperty IsRootPageRootScopeProperty = BindableProperty.Create(
        nameof(IsRootPageRootScope),
        typeof(bool),
        typeof(VisualTreeRootScopeSelectorView),
        false,
        BindingMode.OneWay,
        propertyChanged: HandleStatePropertyChanged);

    public static readonly BindableProperty IsWindowRootScopeProperty = BindableProperty.Create(
        nameof(IsWindowRootScope),
        typeof(bool),
        typeof(VisualTreeRootScopeSelectorView),
        false,
        BindingMode.OneWay,
        propertyChanged: HandleStatePropertyChanged);

    public VisualTreeRootScopeSelectorView()
    {
        InitializeComponent();
        // Property-changed callbacks do not run for default values, so without this call the
        // unselected, disabled styling would never be applied.
        ApplyState();
    }

    public event EventHandler? CurrentPageRequested;

    public event EventHandler? RootPageRequested;

    public event EventHandler? WindowRequested;

    public bool CanRefreshTree
    {
        get => (bool)GetValue(CanRefreshTreeProperty);
        set => SetValue(CanRefreshTreeProperty, value);
    }

    public bool IsCurrentPageRootScope
    {
        get => (bool)GetValue(IsCurrentPageRootScopeProperty);
        set => SetValue(IsCurrentPageRootScopeProperty, value);
    }

    public bool IsRootPageRootScope
    {
        get => (bool)GetValue(IsRootPageRootScopeProperty);
        set => SetValue(IsRootPageRootScopeProperty, value);
    }

    public bool IsWindowRootScope
    {
        get => (bool)GetValue(IsWindowRootScopeProperty);
        set => SetValue(IsWindowRootScopeProperty, value);
    }

    /// <summary>
    /// Ignores the old and new values and recomputes everything from the current properties, so
    /// changing any one flag restyles all three buttons.
    /// </summary>
    private static void HandleStatePropertyChanged(BindableObject bindable, object oldValue, object newValue)
    {
        ((VisualTreeRootScopeSelectorView)bindable).ApplyState();
    }

    private void ApplyState()
    {
        currentPageButton.IsEnabled = CanRefreshTree;
        rootPageButton.IsEnabled = CanRefreshTree;
        windowButton.IsEnabled = CanRefreshTree;
        ApplyRootScopeState(currentPageButton, currentPageLabel, IsCurrentPageRootScope);
        ApplyRootScopeState(rootPageButton, rootPageLabel, IsRootPageRootScope);
        ApplyRootScopeState(windowButton, windowLabel, IsWindowRootScope);
    }

    private static void ApplyRootScopeState(IconButtonView button, Label label, bool isSelected)
    {
        // Dynamic resources are looked up by key, so colors follow later theme changes. For
        // example, isSelected true gives SelectionBackground, SelectionBorder and an Accent glyph.
        button.SetDynamicResource(VisualElement.BackgroundColorProperty, isSelected ? "SelectionBackground" : "ActionBackground");
        button.SetDynamicResource(Border.StrokeProperty, isSelected ? "SelectionBorder" : "ActionBorder");
        button.SetDynamicResource(IconButtonView.GlyphColorProperty, isSelected ? "Accent" : "TextEnabled");
        // Setting null clears the explicit family, so an unselected label loses the Outfit font.
        label.FontFamily = isSelected ? "Outfit" : null;
        label.FontAttributes = isSelected ? FontAttributes.Bold : FontAttributes.None;
        label.SetDynamicResource(Label.TextColorProperty, isSelected ? "Accent" : "TextMuted");
    }

    private void HandleCurrentPageButtonClicked(object? sender, EventArgs e)
    {
        // The sender is this view rather than the clicked button, and the arguments are always
        // empty.
        CurrentPageRequested?.Invoke(this, EventArgs.Empty);
    }

    private void HandleRootPageButtonClicked(object? sender, EventArgs e)
    {
        RootPageRequested?.Invoke(this, EventArgs.Empty);
    }

    private void HandleWindowButtonClicked(object? sender, EventArgs e)
    {
        WindowRequested?.Invoke(this, EventArgs.Empty);
    }
}
