/*
 * Exposes a fixed set of bindable properties through which the host pushes the inspector's state
 * into this view. They cover three root-scope flags, a status text with a busy flag, the selected
 * annotation's texts and flags, the captions of the runtime-properties area, the property list
 * with its selection and search text, and three capability flags. Each property is a static
 * BindableProperty registration paired with a CLR wrapper that only calls GetValue and SetValue,
 * so the values live in the BindableObject store and not in fields. Apart from
 * InitializeComponent, the class has no behavior of its own.
 */
using Melreto.Studio.ViewModels;

namespace Melreto.Studio.Pages.WorkspacePanels;

/// <summary>
/// The dashboard's live inspector of a running app: root scope, status, the selected element and
/// its bindable properties. The dashboard binds every property to the shared visual-tree view model;
/// the search text and the selected property flow back to it.
/// </summary>
internal sealed partial class RunInspectorView : ContentView
{
    /// <summary>
    /// The three root-scope flags are separate booleans, each defaulting to false. Nothing here
    /// keeps them mutually exclusive, so whatever binds them decides which one is set.
    /// </summary>
    public static readonly BindableProperty IsCurrentPageRootScopeProperty =
        BindableProperty.Create(nameof(IsCurrentPageRootScope), typeof(bool), typeof(RunInspectorView), false);

    public static readonly BindableProperty IsRootPageRootScopeProperty =
        BindableProperty.Create(nameof(IsRootPageRootScope), typeof(bool), typeof(RunInspectorView), false);

    public static readonly BindableProperty IsWindowRootScopeProperty =
        BindableProperty.Create(nameof(IsWindowRootScope), typeof(bool), typeof(RunInspectorView), false);

    /// <summary>
    /// Text properties default to string.Empty rather than null, so their getters return an empty
    /// string until the host sets a value.
    /// </summary>
    public static readonly BindableProperty StatusProperty =
        BindableProperty.Create(nameof(Status), typeof(string), typeof(RunInspectorView), string.Empty);

    public static readonly BindableProperty IsBusyProperty =
        BindableProperty.Create(nameof(IsBusy), typeof(bool), typeof(RunInspectorView), false);

    /// <summary>
    /// The annotation-selection properties are plain values with no change callbacks. The view does
    /// not derive HasAnnotationSelection or HasElementAnnotationSelection from the texts, so the
    /// host has to set the flags and the texts together.
    /// </summary>
    public static readonly BindableProperty AnnotationSelectionDisplayNameProperty =
        BindableProperty.Create(nameof(AnnotationSelectionDisplayName), typeof(string), typeof(RunInspectorView), string.Empty);

    public static readonly BindableProperty AnnotationSelectionDetailSummaryProperty =
        BindableProperty.Create(nameof(AnnotationSelectionDetailSummary), typeof(string), typeof(RunInspectorView), string.Empty);

    public static readonly BindableProperty HasElementAnnotationSelectionProperty =
        BindableProperty.Create(nameof(HasElementAnnotationSelection), typeof(bool), typeof(RunInspectorView), false);

    public static readonly BindableProperty AnnotationSelectionTargetSummaryProperty =
        BindableProperty.Create(nameof(AnnotationSelectionTargetSummary), typeof(string), typeof(RunInspectorView), string.Empty);

    public static readonly BindableProperty HasAnnotationSelectionProperty =
        BindableProperty.Create(nameof(HasAnnotationSelection), typeof(bool), typeof(RunInspectorView), false);

    public static readonly BindableProperty EditableTargetIdentitySummaryProperty =
        BindableProperty.Create(nameof(EditableTargetIdentitySummary), typeof(string), typeof(RunInspectorView), string.Empty);

    /// <summary>
    /// These four captions are inputs like the rest and start empty; the class computes none of
    /// them.
    /// </summary>
    public static readonly BindableProperty RuntimePropertiesDetailTitleProperty =
        BindableProperty.Create(nameof(RuntimePropertiesDetailTitle), typeof(string), typeof(RunInspectorView), string.Empty);

    public static readonly BindableProperty RuntimePropertiesSearchPlaceholderProperty =
        BindableProperty.Create(nameof(RuntimePropertiesSearchPlaceholder), typeof(string), typeof(RunInspectorView), string.Empty);

    public static readonly BindableProperty RuntimePropertiesEmptyTextProperty =
        BindableProperty.Create(nameof(RuntimePropertiesEmptyText), typeof(string), typeof(RunInspectorView), string.Empty);

    public static readonly BindableProperty RuntimePropertyUnavailableTextProperty =
        BindableProperty.Create(nameof(RuntimePropertyUnavailableText), typeof(string), typeof(RunInspectorView), string.Empty);

    public static readonly BindableProperty IsRuntimePropertyInspectionAvailableProperty =
        BindableProperty.Create(nameof(IsRuntimePropertyInspectionAvailable), typeof(bool), typeof(RunInspectorView), false);

    /// <summary>
    /// Registered without a defaultBindingMode, so like every property here it uses
    /// BindingMode.OneWay. For the search text to reach the view model, the outer binding has to
    /// request TwoWay explicitly.
    /// </summary>
    public static readonly BindableProperty BindablePropertySearchTextProperty =
        BindableProperty.Create(nameof(BindablePropertySearchText), typeof(string), typeof(RunInspectorView), string.Empty);

    /// <summary>
    /// Defaults to null, so until a list is bound the getter returns null rather than an empty
    /// sequence. Any collection implementing IEnumerable of VisualTreeBindablePropertyViewModel can
    /// be assigned.
    /// </summary>
    public static readonly BindableProperty BindablePropertiesProperty =
        BindableProperty.Create(nameof(BindableProperties), typeof(IEnumerable<VisualTreeBindablePropertyViewModel>), typeof(RunInspectorView), null);

    /// <summary>
    /// Same one-way default as the search text: a selection made inside the view reaches the view
    /// model only if the outer binding is TwoWay. Null means no property is selected.
    /// </summary>
    public static readonly BindableProperty SelectedBindablePropertyProperty =
        BindableProperty.Create(nameof(SelectedBindableProperty), typeof(VisualTreeBindablePropertyViewModel), typeof(RunInspectorView), null);

    /// <summary>
    /// The three capability flags are independent booleans defaulting to false, and the view does
    /// not relate them; for example, CanSetBindableProperty can be true while
    /// CanReadBindableProperty is false.
    /// </summary>
    public static readonly BindableProperty CanInspectSelectedNodeProperty =
        BindableProperty.Create(nameof(CanInspectSelectedNode), typeof(bool), typeof(RunInspectorView), false);

    public static readonly BindableProperty CanReadBindablePropertyProperty =
        BindableProperty.Create(nameof(CanReadBindableProperty), typeof(bool), typeof(RunInspectorView), false);

    public static readonly BindableProperty CanSetBindablePropertyProperty =
        BindableProperty.Create(nameof(CanSetBindableProperty), typeof(bool), typeof(RunInspectorView), false);

    public RunInspectorView()
    {
        // Builds the XAML-declared children. The static registrations above already exist by then,
        // because static fields are initialized before the first instance is constructed.
        InitializeComponent();
    }

    /// <summary>
    /// Each wrapper only forwards to GetValue or SetValue with its registered property, and the
    /// getter's cast matches the returnType given to Create. Bindings call SetValue directly, so
    /// logic added to a setter would not run for bound values.
    /// </summary>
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

    public string Status
    {
        get => (string)GetValue(StatusProperty);
        set => SetValue(StatusProperty, value);
    }

    public bool IsBusy
    {
        get => (bool)GetValue(IsBusyProperty);
        set => SetValue(IsBusyProperty, value);
    }

    public string AnnotationSelectionDisplayName
    {
        get => (string)GetValue(AnnotationSelectionDisplayNameProperty);
        set => SetValue(AnnotationSelectionDisplayNameProperty, value);
    }

    public string AnnotationSelectionDetailSummary
    {
        get => (string)GetValue(AnnotationSelectionDetailSummaryProperty);
        set => SetValue(AnnotationSelectionDetailSummaryProperty, value);
    }

    public bool HasElementAnnotationSelection
    {
        get => (bool)GetValue(HasElementAnnotationSelectionProperty);
        set => SetValue(HasElementAnnotationSelectionProperty, value);
    }

    public string AnnotationSelectionTargetSummary
    {
        get => (string)GetValue(AnnotationSelectionTargetSummaryProperty);
        set => SetValue(AnnotationSelectionTargetSummaryProperty, value);
    }

    public bool HasAnnotationSelection
    {
        get => (bool)GetValue(HasAnnotationSelectionProperty);
        set => SetValue(HasAnnotationSelectionProperty, value);
    }

    public string EditableTargetIdentitySummary
    {
        get => (string)GetValue(EditableTargetIdentitySummaryProperty);
        set => SetValue(EditableTargetIdentitySummaryProperty, value);
    }

    public string RuntimePropertiesDetailTitle
    {
        get => (string)GetValue(RuntimePropertiesDetailTitleProperty);
        set => SetValue(RuntimePropertiesDetailTitleProperty, value);
    }

    public string RuntimePropertiesSearchPlaceholder
    {
        get => (string)GetValue(RuntimePropertiesSearchPlaceholderProperty);
        set => SetValue(RuntimePropertiesSearchPlaceholderProperty, value);
    }

    public string RuntimePropertiesEmptyText
    {
        get => (string)GetValue(RuntimePropertiesEmptyTextProperty);
        set => SetValue(RuntimePropertiesEmptyTextProperty, value);
    }

    public string RuntimePropertyUnavailableText
    {
        get => (string)GetValue(RuntimePropertyUnavailableTextProperty);
        set => SetValue(RuntimePropertyUnavailableTextProperty, value);
    }

    public bool IsRuntimePropertyInspectionAvailable
    {
        get => (bool)GetValue(IsRuntimePropertyInspectionAvailableProperty);
        set => SetValue(IsRuntimePropertyInspectionAvailableProperty, value);
    }

    public string BindablePropertySearchText
    {
        get => (string)GetValue(BindablePropertySearchTextProperty);
        set => SetValue(BindablePropertySearchTextProperty, value);
    }

    public IEnumerable<VisualTreeBindablePropertyViewModel>? BindableProperties
    {
        // The cast is nullable because the registered default is null.
        get => (IEnumerable<VisualTreeBindablePropertyViewModel>?)GetValue(BindablePropertiesProperty);
        set => SetValue(BindablePropertiesProperty, value);
    }

    public VisualTreeBindablePropertyViewModel? SelectedBindableProperty
    {
        get => (VisualTreeBindablePropertyViewModel?)GetValue(SelectedBindablePropertyProperty);
        set => SetValue(SelectedBindablePropertyProperty, value);
    }

    public bool CanInspectSelectedNode
    {
        get => (bool)GetValue(CanInspectSelectedNodeProperty);
        set => SetValue(CanInspectSelectedNodeProperty, value);
    }

    public bool CanReadBindableProperty
    {
        get => (bool)GetValue(CanReadBindablePropertyProperty);
        set => SetValue(CanReadBindablePropertyProperty, value);
    }

    public bool CanSetBindableProperty
    {
        get => (bool)GetValue(CanSetBindablePropertyProperty);
        set => SetValue(CanSetBindablePropertyProperty, value);
    }
}
