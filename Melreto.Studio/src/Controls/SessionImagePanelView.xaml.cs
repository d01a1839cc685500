/*
 * Shows a session's current image in a viewport with a settable minimum height, with touch and
 * annotation overlays, an empty-state label and a background status card layered over it. Changes
 * to the bindable properties and the session's PropertyChanged event all lead to ApplyState, which
 * re-reads the whole session and pushes values into the named XAML elements. The session
 * subscription depends on both the Session property and the handler: it is attached only while a
 * handler exists and dropped when the handler is cleared. Geometry requests are re-raised as the
 * panel's own GeometryRequested event.
 */
using Melreto.Studio.ViewModels;
using Microsoft.Maui.Controls;

namespace Melreto.Studio.Controls;

/// <summary>
/// Renders the current session image snapshot with its touch and annotation overlays over a stable viewport.
/// </summary>
internal sealed partial class SessionImagePanelView : ContentView
{
    /// <summary>
    /// Unlike the other bindable properties, changing Session first moves the PropertyChanged
    /// subscription from the old session to the new one, then re-applies state.
    /// </summary>
    public static readonly BindableProperty SessionProperty =
        BindableProperty.Create(nameof(Session), typeof(SessionViewModel), typeof(SessionImagePanelView),
            propertyChanged: HandleSessionPropertyChanged);

    /// <summary>
    /// This default is repeated in ApplyState, which also uses it when the bound title is blank or
    /// whitespace.
    /// </summary>
    public static readonly BindableProperty TitleTextProperty =
        BindableProperty.Create(nameof(TitleText), typeof(string), typeof(SessionImagePanelView),
            "Session Image", propertyChanged: HandleStatePropertyChanged);

    public static readonly BindableProperty EmptyStateTextProperty =
        BindableProperty.Create(nameof(EmptyStateText), typeof(string), typeof(SessionImagePanelView),
            "No session images captured for this session.", propertyChanged: HandleStatePropertyChanged);

    public static readonly BindableProperty ShowHeaderProperty =
        BindableProperty.Create(nameof(ShowHeader), typeof(bool), typeof(SessionImagePanelView), defaultValue: true,
            propertyChanged: HandleStatePropertyChanged);

    /// <summary>
    /// Off by default, and even when true the annotation overlay stays hidden unless the session
    /// reports an image.
    /// </summary>
    public static readonly BindableProperty ShowAnnotationOverlayProperty =
        BindableProperty.Create(nameof(ShowAnnotationOverlay), typeof(bool), typeof(SessionImagePanelView),
            defaultValue: false, propertyChanged: HandleStatePropertyChanged);

    /// <summary>
    /// Copied to the viewport's MinimumHeightRequest on every ApplyState call.
    /// </summary>
    public static readonly BindableProperty MinimumViewportHeightProperty =
        BindableProperty.Create(nameof(MinimumViewportHeight), typeof(double), typeof(SessionImagePanelView),
            defaultValue: 0d, propertyChanged: HandleStatePropertyChanged);

    /// <summary>
    /// Kept even while unsubscribed, so that OnHandlerChanged can attach to it again when a new
    /// handler arrives.
    /// </summary>
    private SessionViewModel? observedSession;
    /// <summary>
    /// Prevents attaching the same handler twice, since SubscribeToObservedSession is reached from
    /// both OnHandlerChanged and UpdateObservedSession.
    /// </summary>
    private bool isObservedSessionSubscribed;
    /// <summary>
    /// The path last given to the image control, so the image source is rebuilt only when the path
    /// actually changes, not on every session property change.
    /// </summary>
    private string? appliedImagePath;

    public SessionImagePanelView()
    {
        InitializeComponent();
        // Runs once with the default property values so the header, labels and visibility are set
        // before any session is bound.
        ApplyState();
    }

    /// <summary>
    /// Raised by HandleGeometryRequested with this panel as the sender.
    /// </summary>
    public event EventHandler<SessionImageGeometryRequestedEventArgs>? GeometryRequested;

    public SessionViewModel? Session
    {
        get => (SessionViewModel?)GetValue(SessionProperty);
        set => SetValue(SessionProperty, value);
    }

    public string TitleText
    {
        get => (string)GetValue(TitleTextProperty)!;
        set => SetValue(TitleTextProperty, value);
    }

    public string EmptyStateText
    {
        get => (string)GetValue(EmptyStateTextProperty)!;
        set => SetValue(EmptyStateTextProperty, value);
    }

    public bool ShowHeader
    {
        get => (bool)GetValue(ShowHeaderProperty);
        set => SetValue(ShowHeaderProperty, value);
    }

    public bool ShowAnnotationOverlay
    {
        get => (bool)GetValue(ShowAnnotationOverlayProperty);
        set => SetValue(ShowAnnotationOverlayProperty, value);
    }

    public double MinimumViewportHeight
    {
        get => (double)GetValue(MinimumViewportHeightProperty);
        set => SetValue(MinimumViewportHeightProperty, value);
    }

    private static void HandleSessionPropertyChanged(BindableObject bindable, object? oldValue, object? newValue)
    {
        var panelView = (SessionImagePanelView)bindable;
        panelView.UpdateObservedSession(oldValue as SessionViewModel, newValue as SessionViewModel);
        panelView.ApplyState();
    }

    private static void HandleStatePropertyChanged(BindableObject bindable, object? oldValue, object? newValue)
    {
        ((SessionImagePanelView)bindable).ApplyState();
    }

    protected override void OnHandlerChanged()
    {
        base.OnHandlerChanged();

        // A null handler means the platform view is gone, so the session stops calling into this
        // panel until a handler is set again.
        if (Handler is null)
        {
            UnsubscribeFromObservedSession();
            return;
        }

        SubscribeToObservedSession();
    }

    /// <summary>
    /// The old session is unhooked whether or not it was subscribed; removing a handler that is not
    /// attached leaves a .NET event unchanged.
    /// </summary>
    private void UpdateObservedSession(SessionViewModel? previousSession, SessionViewModel? currentSession)
    {
        if (previousSession is not null)
        {
            previousSession.PropertyChanged -= HandleObservedSessionPropertyChanged;
        }

        // The flag is reset before subscribing so the new session is attached even if the old one
        // was, but only when a handler exists.
        isObservedSessionSubscribed = false;
        observedSession = currentSession;
        SubscribeToObservedSession();
    }

    private void SubscribeToObservedSession()
    {
        if (Handler is null || observedSession is null || isObservedSessionSubscribed)
        {
            return;
        }

        observedSession.PropertyChanged += HandleObservedSessionPropertyChanged;
        isObservedSessionSubscribed = true;
    }

    private void UnsubscribeFromObservedSession()
    {
        if (!isObservedSessionSubscribed || observedSession is null)
        {
            return;
        }

        observedSession.PropertyChanged -= HandleObservedSessionPropertyChanged;
        isObservedSessionSubscribed = false;
    }

    private void HandleObservedSessionPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        ApplyState();
    }

    private void ApplyState()
    {
        var session = Session;
        var imagePath = session?.CurrentSessionImagePath;
        var hasSessionImage = session?.HasSessionImage == true;
        // A blank value falls back to the default text and any other value is trimmed, so "
        // Nothing yet " becomes "Nothing yet".
        var emptyStateText = string.IsNullOrWhiteSpace(EmptyStateText)
            ? "No session images captured for this session."
            : EmptyStateText.Trim();
        var showAnnotationOverlay = ShowAnnotationOverlay && hasSessionImage;

        headerHost.IsVisible = ShowHeader;
        titleLabel.Text = string.IsNullOrWhiteSpace(TitleText) ? "Session Image" : TitleText.Trim();
        summaryLabel.Text = session?.SessionImageSummary ?? string.Empty;
        viewportHost.MinimumHeightRequest = MinimumViewportHeight;

        // Paths are compared ignoring case, and two nulls count as equal; a blank new path clears
        // the source instead of loading a file.
        if (!string.Equals(appliedImagePath, imagePath, StringComparison.OrdinalIgnoreCase))
        {
            sessionImage.Source = string.IsNullOrWhiteSpace(imagePath) ? null : ImageSource.FromFile(imagePath);
            appliedImagePath = imagePath;
        }

        // From here on, each target is written only when its value differs, so a session event
        // that changes nothing leaves the controls untouched.
        if (sessionImage.IsVisible != hasSessionImage)
        {
            sessionImage.IsVisible = hasSessionImage;
        }

        // The overlays are given an empty array rather than null when there is no session or no
        // records.
        var annotations = session?.AnnotationRecords ?? Array.Empty<SessionAnnotation>();
        // Compared by reference, so a new collection with the same items is still assigned, while
        // items changed inside the same instance are not picked up here.
        if (!ReferenceEquals(annotationOverlay.Annotations, annotations))
        {
            annotationOverlay.Annotations = annotations;
        }

        // A missing session or id becomes the empty string, compared ignoring case.
        var selectedAnnotationId = session?.SelectedAnnotationId ?? string.Empty;
        if (!string.Equals(annotationOverlay.SelectedAnnotationId, selectedAnnotationId, StringComparison.OrdinalIgnoreCase))
        {
            annotationOverlay.SelectedAnnotationId = selectedAnnotationId;
        }

        var frameId = session?.CurrentSessionImageFrameId ?? string.Empty;
        if (!string.Equals(annotationOverlay.CurrentFrameId, frameId, StringComparison.OrdinalIgnoreCase))
        {
            annotationOverlay.CurrentFrameId = frameId;
        }

        var currentCapturedAtUtc = session?.CurrentSessionImageCapturedAtUtc;
        if (annotationOverlay.CurrentFrameCapturedAtUtc != currentCapturedAtUtc)
        {
            annotationOverlay.CurrentFrameCapturedAtUtc = currentCapturedAtUtc;
        }

        var currentPlaybackUtc = session?.CurrentSessionImagePlaybackUtc;
        if (annotationOverlay.CurrentPlaybackUtc != currentPlaybackUtc)
        {
            annotationOverlay.CurrentPlaybackUtc = currentPlaybackUtc;
        }

        // Both overlays receive the same pixel size, which is 0 when there is no session.
        var imagePixelWidth = session?.CurrentSessionImageWidth ?? 0;
        if (annotationOverlay.ImagePixelWidth != imagePixelWidth)
        {
            annotationOverlay.ImagePixelWidth = imagePixelWidth;
        }

        var imagePixelHeight = session?.CurrentSessionImageHeight ?? 0;
        if (annotationOverlay.ImagePixelHeight != imagePixelHeight)
        {
            annotationOverlay.ImagePixelHeight = imagePixelHeight;
        }

        var touches = session?.CurrentSessionImageTouches ?? Array.Empty<SessionTouchInputRecord>();
        if (!ReferenceEquals(touchOverlay.Touches, touches))
        {
            touchOverlay.Touches = touches;
        }

        // The touch overlay shares the playback time given to the annotation overlay.
        if (touchOverlay.CurrentPlaybackUtc != currentPlaybackUtc)
        {
            touchOverlay.CurrentPlaybackUtc = currentPlaybackUtc;
        }

        // Live only when the session is live and no timeline probe time is set; a live session
        // with a probe value counts as not live here.
        var isLiveTouchSurface = session?.IsLive == true && !session.TimelineProbeUtc.HasValue;
        if (touchOverlay.IsLive != isLiveTouchSurface)
        {
            touchOverlay.IsLive = isLiveTouchSurface;
        }

        if (touchOverlay.ImagePixelWidth != imagePixelWidth)
        {
            touchOverlay.ImagePixelWidth = imagePixelWidth;
        }

        if (touchOverlay.ImagePixelHeight != imagePixelHeight)
        {
            touchOverlay.ImagePixelHeight = imagePixelHeight;
        }

        // Requires both an image and at least one touch, so an empty touch list hides the overlay.
        var showTouchOverlay = hasSessionImage && touches.Count > 0;
        if (touchOverlay.IsVisible != showTouchOverlay)
        {
            touchOverlay.IsVisible = showTouchOverlay;
        }

        if (annotationOverlay.IsVisible != showAnnotationOverlay)
        {
            annotationOverlay.IsVisible = showAnnotationOverlay;
        }

        emptyStateLabel.Text = emptyStateText;
        // Follows HasNoSessionImage rather than the negation of HasSessionImage, and a null
        // session hides the label.
        emptyStateLabel.IsVisible = session?.HasNoSessionImage == true;

        backgroundOverlayHost.IsVisible = session?.ShowSessionImageBackgroundOverlay == true;
        // With no session the overlay texts are cleared and the card colors keep their last
        // values; returning early skips the property reads on the null session.
        if (session is null)
        {
            backgroundOverlayGlyphLabel.Text = string.Empty;
            backgroundOverlayTitleLabel.Text = string.Empty;
            backgroundOverlayMessageLabel.Text = string.Empty;
            return;
        }

        // The glyph, title and message labels all share the session's foreground color.
        backgroundOverlayCard.BackgroundColor = session.SessionImageStateBackgroundColor;
        backgroundOverlayGlyphLabel.Text = session.SessionImageStateGlyph;
        backgroundOverlayGlyphLabel.TextColor = session.SessionImageStateForegroundColor;
        backgroundOverlayTitleLabel.Text = session.SessionImageStateLabel;
        backgroundOverlayTitleLabel.TextColor = session.SessionImageStateForegroundColor;
        backgroundOverlayMessageLabel.Text = session.SessionImageBackgroundOverlayMessage;
        backgroundOverlayMessageLabel.TextColor = session.SessionImageStateForegroundColor;
    }

    /// <summary>
    /// Passes the arguments on unchanged, but with this panel as the sender instead of the original
    /// source.
    /// </summary>
    private void HandleGeometryRequested(object? sender, SessionImageGeometryRequestedEventArgs e)
    {
        GeometryRequested?.Invoke(this, e);
    }
}
