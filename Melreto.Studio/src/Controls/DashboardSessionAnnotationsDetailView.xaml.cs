using Melreto.Studio.ViewModels;

namespace Melreto.Studio.Controls;

/// <summary>
/// Session annotation detail and row actions for the workspace metadata card.
/// </summary>
internal sealed partial class DashboardSessionAnnotationsDetailView : ContentView
{
    /// <summary>
    /// Gets or sets the session whose annotations are displayed.
    /// </summary>
    public static readonly BindableProperty SessionProperty = BindableProperty.Create(
        nameof(Session),
        typeof(SessionViewModel),
        typeof(DashboardSessionAnnotationsDetailView),
        propertyChanged: static (bindable, _, _) =>
            ((DashboardSessionAnnotationsDetailView)bindable).ApplyState());

    /// <summary>
    /// Initializes a new <see cref="DashboardSessionAnnotationsDetailView"/> instance.
    /// </summary>
    public DashboardSessionAnnotationsDetailView()
    {
        InitializeComponent();
        // The property-changed callback only fires when Session changes, so the host is bound once
        // here, before any value is assigned.
        ApplyState();
    }

    /// <summary>
    /// Raised when a row is selected from the annotation list.
    /// </summary>
    public event EventHandler<DashboardSessionAnnotationRequestedEventArgs>? AnnotationSelected;

    /// <summary>
    /// Raised when a row requests annotation context selection on the visible bracket.
    /// </summary>
    public event EventHandler<DashboardSessionAnnotationRequestedEventArgs>? AnnotationContextSelectionRequested;

    /// <summary>
    /// Raised when the persisted annotation id should be copied.
    /// </summary>
    public event EventHandler<DashboardSessionAnnotationRequestedEventArgs>? AnnotationIdCopyRequested;

    /// <summary>
    /// Raised when the persisted agent prompt should be copied.
    /// </summary>
    public event EventHandler<DashboardSessionAnnotationRequestedEventArgs>? AnnotationPromptCopyRequested;

    /// <summary>
    /// Raised when a new session should be extracted from the selected annotation.
    /// </summary>
    public event EventHandler<DashboardSessionAnnotationRequestedEventArgs>? AnnotationExtractRequested;

    /// <summary>
    /// Raised when the selected annotation should be deleted.
    /// </summary>
    public event EventHandler<DashboardSessionAnnotationRequestedEventArgs>? AnnotationDeleteRequested;

    /// <summary>
    /// Raised when the selected annotation prompt should be copied from the detail card.
    /// </summary>
    public event EventHandler? SelectedAnnotationPromptCopyRequested;

    /// <summary>
    /// Raised when a new session should be extracted from the selected annotation.
    /// </summary>
    public event EventHandler? SelectedAnnotationExtractRequested;

    /// <summary>
    /// Raised when the selected annotation should be edited in place on the video.
    /// </summary>
    public event EventHandler? SelectedAnnotationEditRequested;

    /// <summary>
    /// Raised when the selected annotation should be deleted from the detail card.
    /// </summary>
    public event EventHandler? SelectedAnnotationDeleteRequested;

    /// <summary>
    /// Gets or sets the session whose annotations are displayed.
    /// </summary>
    public SessionViewModel? Session
    {
        get => (SessionViewModel?)GetValue(SessionProperty);
        set => SetValue(SessionProperty, value);
    }

    /// <summary>
    /// Scrolls the selected annotation row into view when the section is visible.
    /// </summary>
    /// <param name="animated"><see langword="true"/> to animate.</param>
    public void ScrollSelectedAnnotationIntoView(bool animated)
    {
        var session = Session;
        if (session is null
            || session.SelectedAnnotationIndex < 0
            || session.SelectedAnnotationIndex >= session.AnnotationTabs.Count
            || !IsVisible
            || annotationTabsView.Handler is null)
        {
            return;
        }

        // The index is captured here, so the queued scroll targets the row selected at request
        // time, not whatever is selected when it runs.
        var annotationIndex = session.SelectedAnnotationIndex;
        // The scroll is queued rather than run now, so the selection, visibility and handler may
        // all change before it executes. The checks are repeated inside for that reason.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            // Comparing by reference drops the scroll if another session was assigned in the
            // meantime, even though the captured one is still alive.
            if (!ReferenceEquals(Session, session)
                || !IsVisible
                || annotationTabsView.Handler is null
                || annotationIndex < 0
                || annotationIndex >= session.AnnotationTabs.Count)
            {
                return;
            }

            annotationTabsView.ScrollTo(
                annotationIndex,
                position: ScrollToPosition.Center,
                animate: animated);
        });
    }

    /// <summary>
    /// Only the inner host is rebound, so the view's own BindingContext stays as the parent set it.
    /// The Delete menu item reaches the session through this host by x:Reference, because inside
    /// the item template the context is the annotation. A null Session leaves every binding empty.
    /// </summary>
    private void ApplyState() =>
        annotationsDetailHost.BindingContext = Session;

    private void HandleAnnotationTabTapped(object? sender, TappedEventArgs e)
    {
        if (ResolveAnnotationFromSender(sender) is { } annotation)
        {
            AnnotationSelected?.Invoke(this, new DashboardSessionAnnotationRequestedEventArgs(annotation));
        }
    }

    /// <summary>
    /// A right-click raises this as well as opening the context flyout. It is kept separate from
    /// AnnotationSelected.
    /// </summary>
    private void HandleAnnotationTabSecondaryTapped(object? sender, TappedEventArgs e)
    {
        if (ResolveAnnotationFromSender(sender) is { } annotation)
        {
            AnnotationContextSelectionRequested?.Invoke(
                this,
                new DashboardSessionAnnotationRequestedEventArgs(annotation));
        }
    }

    private void HandleCopyAnnotationIdMenuItemClicked(object? sender, EventArgs e)
    {
        if (ResolveAnnotationFromSender(sender) is { } annotation)
        {
            AnnotationIdCopyRequested?.Invoke(this, new DashboardSessionAnnotationRequestedEventArgs(annotation));
        }
    }

    private void HandleCopyAnnotationPromptMenuItemClicked(object? sender, EventArgs e)
    {
        if (ResolveAnnotationFromSender(sender) is { } annotation)
        {
            AnnotationPromptCopyRequested?.Invoke(this, new DashboardSessionAnnotationRequestedEventArgs(annotation));
        }
    }

    private void HandleExtractAnnotationMenuItemClicked(object? sender, EventArgs e)
    {
        if (ResolveAnnotationFromSender(sender) is { } annotation)
        {
            AnnotationExtractRequested?.Invoke(this, new DashboardSessionAnnotationRequestedEventArgs(annotation));
        }
    }

    private void HandleDeleteAnnotationMenuItemClicked(object? sender, EventArgs e)
    {
        if (ResolveAnnotationFromSender(sender) is { } annotation)
        {
            AnnotationDeleteRequested?.Invoke(this, new DashboardSessionAnnotationRequestedEventArgs(annotation));
        }
    }

    /// <summary>
    /// The detail-card events carry no annotation, so receivers have to resolve the current
    /// selection themselves.
    /// </summary>
    private void HandleCopySelectedAnnotationPromptButtonClicked(object? sender, EventArgs e) =>
        SelectedAnnotationPromptCopyRequested?.Invoke(this, EventArgs.Empty);

    private void HandleExtractSelectedAnnotationButtonClicked(object? sender, EventArgs e) =>
        SelectedAnnotationExtractRequested?.Invoke(this, EventArgs.Empty);

    private void HandleEditSelectedAnnotationButtonClicked(object? sender, EventArgs e) =>
        SelectedAnnotationEditRequested?.Invoke(this, EventArgs.Empty);

    private void HandleDeleteSelectedAnnotationButtonClicked(object? sender, EventArgs e) =>
        SelectedAnnotationDeleteRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Menu items carry their annotation in CommandParameter, bound to the card's item. Tap
    /// recognizers resolve it from their BindingContext instead. Any other sender yields null, so
    /// the handler raises nothing.
    /// </summary>
    private static SessionAnnotationViewModel? ResolveAnnotationFromSender(object? sender) =>
        sender is MenuFlyoutItem { CommandParameter: SessionAnnotationViewModel annotation }
            ? annotation
            : (sender as BindableObject)?.BindingContext as SessionAnnotationViewModel;
}
