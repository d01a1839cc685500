/*
 * Shows a captured screenshot scaled to fit inside a padded, rounded panel, draws the last overlay
 * rectangle and any freeform draft on top, and turns pointer input into node selection, hover and
 * region-selection events. Node overlay rectangles use 0–1 ratios of the image. They are indexed
 * into a 32×32 grid of buckets so that a pointer position, once converted from view units to
 * canvas pixels and then to image ratios, is checked only against nodes in one cell. Bindable
 * property changes reload the bitmap, rebind collection listeners, rebuild the index and repaint.
 * When freeform mode is on, touches build a point or rectangle draft instead of selecting nodes.
 */
using Melreto.Studio.Theming;
using Melreto.Studio.ViewModels;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using SkiaSharp;
using SkiaSharp.Views.Maui;
using SkiaSharp.Views.Maui.Controls;
using System.Collections.Specialized;

namespace Melreto.Studio.Controls;

internal sealed class VisualTreeScreenshotView : SKCanvasView
{
    private const float SurfacePadding = 10f;
    private const float SurfaceCornerRadius = 14f;
    private const float ImageCornerRadius = 10f;
    private const float EmptyTextSize = 13f;
    private const float DraftDragThreshold = 8f;
    private const float DraftPointRadius = 8f;
    private const float DraftRectangleCornerRadius = 10f;
    private const int HitTestGridSize = 32;
    /// <summary>
    /// Resolved once in the constructor. Its ThemeApplied event is unsubscribed on handler detach
    /// and resubscribed on attach.
    /// </summary>
    private readonly IMutableThemingService themingService;
    /// <summary>
    /// The OverlayRects value, kept only when it raises change notifications, so that its listener
    /// can be removed when the property changes or the handler detaches.
    /// </summary>
    private INotifyCollectionChanged? overlayRectsCollection;
    private INotifyCollectionChanged? nodesCollection;
    private SKBitmap? screenshotBitmap;
    /// <summary>
    /// Flattened 32×32 grid, indexed by row * 32 + column. Each cell holds the hit-test entries
    /// whose rectangle overlaps it, in priority order. No cell is ever null, and a rebuild swaps in
    /// a whole new array.
    /// </summary>
    private IReadOnlyList<VisualTreeHitTestEntry>[] hitTestBuckets = CreateEmptyHitTestBuckets();
    /// <summary>
    /// The path that was last attempted, even if loading failed. ApplyState compares against it so
    /// the same path is not decoded again.
    /// </summary>
    private string loadedScreenshotPath = string.Empty;
    private VisualTreeNodeViewModel? hoveredNode;
    /// <summary>
    /// Gates the Moved and Released touch actions, so that a drag which started outside the image
    /// does nothing.
    /// </summary>
    private bool isFreeformPointerPressed;
    /// <summary>
    /// Draft points are stored in canvas pixel coordinates and are null when no draft is in
    /// progress.
    /// </summary>
    private SKPoint? freeformDraftStartPoint;
    private SKPoint? freeformDraftCurrentPoint;
    private readonly PointerGestureRecognizer nodePointerRecognizer;

    public static readonly BindableProperty ScreenshotPathProperty =
        BindableProperty.Create(
            nameof(ScreenshotPath),
            typeof(string),
            typeof(VisualTreeScreenshotView),
            string.Empty,
            BindingMode.OneWay,
            propertyChanged: HandleVisualPropertyChanged);

    public static readonly BindableProperty OverlayRectsProperty =
        BindableProperty.Create(
            nameof(OverlayRects),
            typeof(IEnumerable<VisualTreeOverlayRectViewModel>),
            typeof(VisualTreeScreenshotView),
            Array.Empty<VisualTreeOverlayRectViewModel>(),
            BindingMode.OneWay,
            propertyChanged: HandleOverlayRectsPropertyChanged);

    public static readonly BindableProperty NodesProperty =
        BindableProperty.Create(
            nameof(Nodes),
            typeof(IEnumerable<VisualTreeNodeViewModel>),
            typeof(VisualTreeScreenshotView),
            Array.Empty<VisualTreeNodeViewModel>(),
            BindingMode.OneWay,
            propertyChanged: HandleNodesPropertyChanged);

    public static readonly BindableProperty IsFreeformSelectionEnabledProperty =
        BindableProperty.Create(
            nameof(IsFreeformSelectionEnabled),
            typeof(bool),
            typeof(VisualTreeScreenshotView),
            false,
            BindingMode.OneWay,
            propertyChanged: HandleFreeformSelectionPropertyChanged);

    public event EventHandler<VisualTreeNodeSelectionRequestedEventArgs>? NodeSelectionRequested;

    public event EventHandler<VisualTreeNodeHoverChangedEventArgs>? NodeHoverChanged;

    public event EventHandler<VisualTreeRegionSelectionRequestedEventArgs>? RegionSelectionRequested;

    public string ScreenshotPath
    {
        get => (string)GetValue(ScreenshotPathProperty);
        set => SetValue(ScreenshotPathProperty, value);
    }

    public IEnumerable<VisualTreeOverlayRectViewModel>? OverlayRects
    {
        get => (IEnumerable<VisualTreeOverlayRectViewModel>?)GetValue(OverlayRectsProperty);
        set => SetValue(OverlayRectsProperty, value);
    }

    public IEnumerable<VisualTreeNodeViewModel>? Nodes
    {
        get => (IEnumerable<VisualTreeNodeViewModel>?)GetValue(NodesProperty);
        set => SetValue(NodesProperty, value);
    }

    public bool IsFreeformSelectionEnabled
    {
        get => (bool)GetValue(IsFreeformSelectionEnabledProperty);
        set => SetValue(IsFreeformSelectionEnabledProperty, value);
    }

    /// <summary>
    /// Event handlers are attached here and again in OnHandlerChanging. The closing ApplyState
    /// makes the first paint match the default property values.
    /// </summary>
    public VisualTreeScreenshotView()
    {
        themingService = Infrastructure.IOC.Resolver.Resolve<IMutableThemingService>();
        IgnorePixelScaling = false;
        EnableTouchEvents = true;
        Touch += HandleTouch;
        themingService.ThemeApplied += HandleThemeApplied;
        nodePointerRecognizer = new PointerGestureRecognizer();
        nodePointerRecognizer.PointerPressed += HandleMacCatalystPointerPressed;
        nodePointerRecognizer.PointerMoved += HandleMacCatalystPointerMoved;
        nodePointerRecognizer.PointerExited += HandleMacCatalystPointerExited;
        GestureRecognizers.Add(nodePointerRecognizer);
        ApplyState();
    }

    /// <summary>
    /// Paints in canvas pixels (e.Info), not in view units. The same padding and aspect-fit math
    /// appears in TryResolveImageBounds, so hit testing lines up with what is drawn.
    /// </summary>
    protected override void OnPaintSurface(SKPaintSurfaceEventArgs e)
    {
        base.OnPaintSurface(e);

        var theme = themingService.CurrentTheme;
        var canvas = e.Surface.Canvas;
        canvas.Clear(theme.Transparent.ToSkColor());

        var bounds = new SKRect(SurfacePadding, SurfacePadding, e.Info.Width - SurfacePadding, e.Info.Height - SurfacePadding);
        // A surface 21 pixels or smaller on either side leaves no room for the panel, so nothing
        // is drawn beyond the clear.
        if (bounds.Width <= 1f || bounds.Height <= 1f)
        {
            return;
        }

        using var fillPaint = new SKPaint
        {
            Style = SKPaintStyle.Fill,
            IsAntialias = true,
            Color = theme.PanelBackgroundSubtle.ToSkColor(),
        };

        using var borderPaint = new SKPaint
        {
            Style = SKPaintStyle.Stroke,
            StrokeWidth = 1f,
            IsAntialias = true,
            Color = theme.PanelBorder.ToSkColor(),
        };

        var panelRect = new SKRoundRect(bounds, SurfaceCornerRadius, SurfaceCornerRadius);
        canvas.DrawRoundRect(panelRect, fillPaint);
        canvas.DrawRoundRect(panelRect, borderPaint);

        if (screenshotBitmap is null)
        {
            DrawEmptyState(canvas, bounds, theme.TextMuted.ToSkColor());
            return;
        }

        var imageBounds = CreateAspectFitRect(screenshotBitmap.Width, screenshotBitmap.Height, bounds);
        if (imageBounds.Width <= 1f || imageBounds.Height <= 1f)
        {
            return;
        }

        var imageClip = new SKRoundRect(imageBounds, ImageCornerRadius, ImageCornerRadius);
        // The clip only rounds the bitmap corners. Restore comes before the overlays, so highlight
        // strokes can reach past the rounded corners.
        canvas.Save();
        canvas.ClipRoundRect(imageClip, SKClipOperation.Intersect, true);
        canvas.DrawBitmap(screenshotBitmap, imageBounds, null);
        canvas.Restore();

        DrawOverlayRects(canvas, imageBounds, theme);
        DrawFreeformDraft(canvas, imageBounds, theme);
    }

    /// <summary>
    /// On detach (NewHandler null) every subscription is dropped and the bitmap is disposed.
    /// Clearing loadedScreenshotPath makes the next ApplyState decode the file again. On attach,
    /// each handler is removed before it is added so repeated attaches never stack duplicates.
    /// Calling the property-changed handlers again rebinds both collections, rebuilds the hit-test
    /// index and, through ApplyState, reloads the screenshot.
    /// </summary>
    protected override void OnHandlerChanging(HandlerChangingEventArgs args)
    {
        if (args.NewHandler is null)
        {
            Touch -= HandleTouch;
            themingService.ThemeApplied -= HandleThemeApplied;
            UnbindOverlayRectsCollection();
            UnbindNodesCollection();
            nodePointerRecognizer.PointerPressed -= HandleMacCatalystPointerPressed;
            nodePointerRecognizer.PointerMoved -= HandleMacCatalystPointerMoved;
            nodePointerRecognizer.PointerExited -= HandleMacCatalystPointerExited;
            screenshotBitmap?.Dispose();
            screenshotBitmap = null;
            loadedScreenshotPath = string.Empty;
        }
        else
        {
            Touch -= HandleTouch;
            Touch += HandleTouch;
            themingService.ThemeApplied -= HandleThemeApplied;
            themingService.ThemeApplied += HandleThemeApplied;
            nodePointerRecognizer.PointerPressed -= HandleMacCatalystPointerPressed;
            nodePointerRecognizer.PointerPressed += HandleMacCatalystPointerPressed;
            nodePointerRecognizer.PointerMoved -= HandleMacCatalystPointerMoved;
            nodePointerRecognizer.PointerMoved += HandleMacCatalystPointerMoved;
            nodePointerRecognizer.PointerExited -= HandleMacCatalystPointerExited;
            nodePointerRecognizer.PointerExited += HandleMacCatalystPointerExited;
            HandleOverlayRectsPropertyChanged(this, null!, OverlayRects!);
            HandleNodesPropertyChanged(this, null!, Nodes!);
        }

        base.OnHandlerChanging(args);
    }

    private static void HandleVisualPropertyChanged(BindableObject bindable, object oldValue, object newValue)
    {
        if (bindable is not VisualTreeScreenshotView view)
        {
            return;
        }

        view.ApplyState();
    }

    /// <summary>
    /// Moves the CollectionChanged listener from the old collection to the new one. A plain
    /// enumerable without notifications is still drawn, but later edits to it do not trigger a
    /// repaint.
    /// </summary>
    private static void HandleOverlayRectsPropertyChanged(BindableObject bindable, object oldValue, object newValue)
    {
        if (bindable is not VisualTreeScreenshotView view)
        {
            return;
        }

        view.UnbindOverlayRectsCollection();
        view.overlayRectsCollection = newValue as INotifyCollectionChanged;
        if (view.overlayRectsCollection is not null)
        {
            view.overlayRectsCollection.CollectionChanged += view.HandleOverlayRectsCollectionChanged;
        }

        view.ApplyState();
    }

    private static void HandleNodesPropertyChanged(BindableObject bindable, object oldValue, object newValue)
    {
        if (bindable is not VisualTreeScreenshotView view)
        {
            return;
        }

        view.UnbindNodesCollection();
        view.nodesCollection = newValue as INotifyCollectionChanged;
        if (view.nodesCollection is not null)
        {
            view.nodesCollection.CollectionChanged += view.HandleNodesCollectionChanged;
        }

        // A new node set makes the old hover target stale, so hover is cleared after the index is
        // rebuilt.
        view.RebuildHitTestIndex();
        view.UpdateHoveredNode(null);
    }

    private static void HandleFreeformSelectionPropertyChanged(BindableObject bindable, object oldValue, object newValue)
    {
        if (bindable is not VisualTreeScreenshotView view)
        {
            return;
        }

        // Turning freeform mode off drops any half-drawn draft and hover. Turning it on keeps the
        // state as it is and only repaints.
        if (!(newValue is bool enabled) || !enabled)
        {
            view.CancelFreeformDraft();
            view.UpdateHoveredNode(null);
        }

        view.ApplyState();
    }

    /// <summary>
    /// In freeform mode every touch goes to the draft logic. Otherwise right-button events are left
    /// unhandled here and only Pressed starts a selection. Setting Handled to the result of the
    /// selection lets presses that miss every node pass through.
    /// </summary>
    private void HandleTouch(object? sender, SKTouchEventArgs e)
    {
        if (IsFreeformSelectionEnabled)
        {
            e.Handled = HandleFreeformTouch(e);
            return;
        }

        if (e.MouseButton == SKMouseButton.Right)
        {
            e.Handled = false;
            return;
        }

        if (e.ActionType != SKTouchAction.Pressed)
        {
            return;
        }

        var showContextActions = e.MouseButton == SKMouseButton.Right;
        e.Handled = RequestNodeSelection(e.Location, showContextActions, showContextActions);
    }

    /// <summary>
    /// Secondary-button presses from the pointer recognizer open the node chooser together with the
    /// context actions. Primary presses arrive through HandleTouch instead.
    /// </summary>
    private void HandleMacCatalystPointerPressed(object? sender, PointerEventArgs e)
    {
        if (IsFreeformSelectionEnabled)
        {
            return;
        }

        if (!HasSecondaryButton(e) || !TryMapPointerPositionToCanvas(e, out var canvasPoint))
        {
            return;
        }

        RequestNodeSelection(canvasPoint, showChooser: true, showContextActions: true);
    }

    /// <summary>
    /// Hover reports the first hit, which is the highest-priority node because the buckets keep
    /// their sorted order. Leaving the image, or being in freeform mode, reports null.
    /// </summary>
    private void HandleMacCatalystPointerMoved(object? sender, PointerEventArgs e)
    {
        if (IsFreeformSelectionEnabled)
        {
            UpdateHoveredNode(null);
            return;
        }

        if (!TryMapPointerPositionToCanvas(e, out var canvasPoint) || !TryCreateNormalizedImagePoint(canvasPoint, out var xRatio, out var yRatio))
        {
            UpdateHoveredNode(null);
            return;
        }

        UpdateHoveredNode(FindNodesAt(xRatio, yRatio).FirstOrDefault());
    }

    private void HandleMacCatalystPointerExited(object? sender, PointerEventArgs e)
    {
        if (IsFreeformSelectionEnabled)
        {
            CancelFreeformDraft();
            InvalidateOnMainThread();
            return;
        }

        UpdateHoveredNode(null);
    }

    /// <summary>
    /// Converts view units to canvas pixels by the ratio CanvasSize / Width. For example, Width 200
    /// with CanvasSize.Width 400 maps x = 50 to 100. Zero sizes return false to avoid dividing by
    /// zero.
    /// </summary>
    private bool TryMapPointerPositionToCanvas(PointerEventArgs e, out SKPoint canvasPoint)
    {
        canvasPoint = SKPoint.Empty;
        var position = e.GetPosition(this);
        if (position is null || Width <= 0d || Height <= 0d || CanvasSize.Width <= 0f || CanvasSize.Height <= 0f)
        {
            return false;
        }

        canvasPoint = new SKPoint(
            (float)(position.Value.X * CanvasSize.Width / Width),
            (float)(position.Value.Y * CanvasSize.Height / Height));
        return true;
    }

    /// <summary>
    /// Tests the bit with value 2 of the platform ButtonMask. Missing platform args count as 0, so
    /// the result is false.
    /// </summary>
    private static bool HasSecondaryButton(PointerEventArgs e)
    {
        const long SecondaryButtonMask = 1L << 1;
        return (((long?)e.PlatformArgs?.GestureRecognizer?.ButtonMask ?? 0L) & SecondaryButtonMask) == SecondaryButtonMask;
    }

    /// <summary>
    /// Image bounds are recomputed from the current canvas size on each event. A press outside the
    /// image is rejected and starts no draft. Later points are clamped to the image edges, so
    /// dragging past them still sizes the rectangle.
    /// </summary>
    private bool HandleFreeformTouch(SKTouchEventArgs e)
    {
        if (!TryResolveImageBounds((int)CanvasSize.Width, (int)CanvasSize.Height, out var imageBounds))
        {
            return false;
        }

        switch (e.ActionType)
        {
            case SKTouchAction.Pressed:
                if (!TryClampToImageBounds(e.Location, imageBounds, out var startPoint))
                {
                    return false;
                }

                BeginFreeformDraft(startPoint);
                InvalidateOnMainThread();
                return true;

            case SKTouchAction.Moved:
                if (!isFreeformPointerPressed)
                {
                    break;
                }

                UpdateFreeformDraft(ClampToImageBounds(e.Location, imageBounds));
                InvalidateOnMainThread();
                return true;

            case SKTouchAction.Released:
                if (!isFreeformPointerPressed)
                {
                    break;
                }

                CompleteFreeformDraft(ClampToImageBounds(e.Location, imageBounds), imageBounds);
                InvalidateOnMainThread();
                return true;

            // Cancelled and Exited discard the draft even when no press is active, and report the
            // event as handled.
            case SKTouchAction.Cancelled:
            case SKTouchAction.Exited:
                CancelFreeformDraft();
                InvalidateOnMainThread();
                return true;
        }

        return false;
    }

    /// <summary>
    /// Returns false when the location is outside the image or hits no node, so the caller can
    /// leave the touch unhandled. The hits list is passed to the event in priority order.
    /// </summary>
    private bool RequestNodeSelection(SKPoint location, bool showChooser, bool showContextActions = false)
    {
        if (!TryCreateNormalizedImagePoint(location, out var xRatio, out var yRatio))
        {
            return false;
        }

        var hits = FindNodesAt(xRatio, yRatio);
        if (hits.Count == 0)
        {
            return false;
        }

        NodeSelectionRequested?.Invoke(this, new VisualTreeNodeSelectionRequestedEventArgs(hits, showChooser, showContextActions));
        return true;
    }

    private void BeginFreeformDraft(SKPoint startPoint)
    {
        isFreeformPointerPressed = true;
        freeformDraftStartPoint = startPoint;
        freeformDraftCurrentPoint = startPoint;
        UpdateHoveredNode(null);
    }

    private void UpdateFreeformDraft(SKPoint currentPoint)
    {
        freeformDraftCurrentPoint = currentPoint;
    }

    /// <summary>
    /// The draft is cleared after the event is raised, whether or not a request could be built.
    /// </summary>
    private void CompleteFreeformDraft(SKPoint endPoint, SKRect imageBounds)
    {
        freeformDraftCurrentPoint = endPoint;
        if (TryBuildFreeformRequest(imageBounds, out var request) && request is not null)
        {
            RegionSelectionRequested?.Invoke(this, request);
        }

        CancelFreeformDraft();
    }

    private void CancelFreeformDraft()
    {
        isFreeformPointerPressed = false;
        freeformDraftStartPoint = null;
        freeformDraftCurrentPoint = null;
    }

    /// <summary>
    /// Both points are clamped again because the image bounds may differ from those used while
    /// dragging. A movement under 8 pixels becomes a point at the start position. A longer one
    /// becomes a rectangle. For example, with an image at left 10, top 10, 400×200, dragging from
    /// (10,10) to (110,60) gives left 0, top 0, width 100/400 = 0.25 and height 50/200 = 0.25.
    /// </summary>
    private bool TryBuildFreeformRequest(SKRect imageBounds, out VisualTreeRegionSelectionRequestedEventArgs? request)
    {
        request = null;
        if (freeformDraftStartPoint is not SKPoint startPoint || freeformDraftCurrentPoint is not SKPoint currentPoint)
        {
            return false;
        }

        var clampedStart = ClampToImageBounds(startPoint, imageBounds);
        var clampedCurrent = ClampToImageBounds(currentPoint, imageBounds);
        if (SKPoint.Distance(clampedStart, clampedCurrent) < DraftDragThreshold)
        {
            request = new VisualTreeRegionSelectionRequestedEventArgs(
                SessionAnnotationGeometryKind.Point,
                NormalizeX(clampedStart.X, imageBounds),
                NormalizeY(clampedStart.Y, imageBounds));
            return true;
        }

        var left = Math.Min(clampedStart.X, clampedCurrent.X);
        var top = Math.Min(clampedStart.Y, clampedCurrent.Y);
        var width = Math.Abs(clampedCurrent.X - clampedStart.X);
        var height = Math.Abs(clampedCurrent.Y - clampedStart.Y);

        request = new VisualTreeRegionSelectionRequestedEventArgs(
            SessionAnnotationGeometryKind.Rectangle,
            NormalizeX(left, imageBounds),
            NormalizeY(top, imageBounds),
            widthRatio: Math.Clamp(width / imageBounds.Width, 0d, 1d),
            heightRatio: Math.Clamp(height / imageBounds.Height, 0d, 1d));
        return true;
    }

    /// <summary>
    /// Compares by reference, so the event is raised only when the hovered node actually changes,
    /// including a change to null.
    /// </summary>
    private void UpdateHoveredNode(VisualTreeNodeViewModel? node)
    {
        if (ReferenceEquals(hoveredNode, node))
        {
            return;
        }

        hoveredNode = node;
        NodeHoverChanged?.Invoke(this, new VisualTreeNodeHoverChangedEventArgs(node));
    }

    /// <summary>
    /// Only the single cell that contains the point is scanned. Since each node was added to every
    /// cell its rectangle overlaps, this finds all nodes containing the point. Returns a shared
    /// empty array when the cell is empty.
    /// </summary>
    private IReadOnlyList<VisualTreeNodeViewModel> FindNodesAt(double xRatio, double yRatio)
    {
        var bucketIndex = GetHitTestBucketIndex(xRatio, yRatio);
        var candidates = hitTestBuckets[bucketIndex];
        if (candidates.Count == 0)
        {
            return Array.Empty<VisualTreeNodeViewModel>();
        }

        var hits = new List<VisualTreeNodeViewModel>();
        foreach (var entry in candidates)
        {
            if (ContainsPoint(entry.Rect, xRatio, yRatio))
            {
                hits.Add(entry.Node);
            }
        }

        return hits;
    }

    /// <summary>
    /// Hidden nodes and nodes with zero or negative size are skipped. The rest are ordered so that
    /// nodes in the active page come first, then deeper nodes, then smaller areas, then higher
    /// TreeIndex. That order is kept in every cell. For example, LeftRatio 0.1 with WidthRatio 0.2
    /// covers columns floor(3.2) = 3 through floor(9.6) = 9.
    /// </summary>
    private void RebuildHitTestIndex()
    {
        var buckets = new List<VisualTreeHitTestEntry>?[HitTestGridSize * HitTestGridSize];

        foreach (var node in (Nodes ?? Array.Empty<VisualTreeNodeViewModel>())
            .Where(node => !node.IsHidden && IsHitTestable(node.OverlayRect))
            .OrderByDescending(node => node.IsInActivePage)
            .ThenByDescending(node => node.Depth)
            .ThenBy(node => node.OverlayRect.WidthRatio * node.OverlayRect.HeightRatio)
            .ThenByDescending(node => node.TreeIndex))
        {
            var rect = node.OverlayRect;
            var entry = new VisualTreeHitTestEntry(node, rect);
            var leftCell = GetHitTestCell(rect.LeftRatio);
            var rightCell = GetHitTestCell(rect.LeftRatio + rect.WidthRatio);
            var topCell = GetHitTestCell(rect.TopRatio);
            var bottomCell = GetHitTestCell(rect.TopRatio + rect.HeightRatio);

            for (var row = topCell; row <= bottomCell; row++)
            {
                for (var column = leftCell; column <= rightCell; column++)
                {
                    var bucketIndex = GetHitTestBucketIndex(column, row);
                    // Cells are allocated lazily, so that cells no rectangle touches can share the
                    // empty array after freezing.
                    buckets[bucketIndex] ??= [];
                    buckets[bucketIndex]!.Add(entry);
                }
            }
        }

        // Copies each list into an array before publishing, so that FindNodesAt never sees a list
        // still being filled.
        var frozenBuckets = new IReadOnlyList<VisualTreeHitTestEntry>[buckets.Length];
        for (var i = 0; i < buckets.Length; i++)
        {
            frozenBuckets[i] = buckets[i]?.ToArray() ?? Array.Empty<VisualTreeHitTestEntry>();
        }

        hitTestBuckets = frozenBuckets;
    }

    /// <summary>
    /// Edges are inclusive, so a point on a border shared by adjacent rectangles hits both.
    /// </summary>
    private static bool ContainsPoint(VisualTreeOverlayRectViewModel rect, double xRatio, double yRatio)
    {
        if (rect is null || rect.WidthRatio <= 0d || rect.HeightRatio <= 0d)
        {
            return false;
        }

        return xRatio >= rect.LeftRatio
            && xRatio <= rect.LeftRatio + rect.WidthRatio
            && yRatio >= rect.TopRatio
            && yRatio <= rect.TopRatio + rect.HeightRatio;
    }

    private static bool IsHitTestable(VisualTreeOverlayRectViewModel rect)
    {
        return rect is not null && rect.WidthRatio > 0d && rect.HeightRatio > 0d;
    }

    /// <summary>
    /// For example, (0.5, 0.25) gives column 16 and row 8, which is index 8 * 32 + 16 = 272.
    /// </summary>
    private static int GetHitTestBucketIndex(double xRatio, double yRatio)
    {
        return GetHitTestBucketIndex(GetHitTestCell(xRatio), GetHitTestCell(yRatio));
    }

    private static int GetHitTestBucketIndex(int column, int row)
    {
        return (row * HitTestGridSize) + column;
    }

    /// <summary>
    /// Ratios of 1.0 or more map to cell 31 and negative ratios map to cell 0. A rectangle that
    /// touches the right or bottom edge therefore stays inside the grid.
    /// </summary>
    private static int GetHitTestCell(double ratio)
    {
        var cell = (int)Math.Floor(ratio * HitTestGridSize);
        return Math.Clamp(cell, 0, HitTestGridSize - 1);
    }

    private static IReadOnlyList<VisualTreeHitTestEntry>[] CreateEmptyHitTestBuckets()
    {
        var buckets = new IReadOnlyList<VisualTreeHitTestEntry>[HitTestGridSize * HitTestGridSize];
        for (var i = 0; i < buckets.Length; i++)
        {
            buckets[i] = Array.Empty<VisualTreeHitTestEntry>();
        }

        return buckets;
    }

    /// <summary>
    /// Points outside the aspect-fitted image return false, including those in the padding or
    /// letterbox bands. With an image at left 10 and width 400, x = 210 gives xRatio 0.5.
    /// </summary>
    private bool TryCreateNormalizedImagePoint(SKPoint location, out double xRatio, out double yRatio)
    {
        xRatio = 0d;
        yRatio = 0d;

        if (!TryResolveImageBounds((int)CanvasSize.Width, (int)CanvasSize.Height, out var imageBounds) ||
            !imageBounds.Contains(location))
        {
            return false;
        }

        xRatio = imageBounds.Width <= 0f
            ? 0d
            : Math.Clamp((location.X - imageBounds.Left) / imageBounds.Width, 0d, 1d);
        yRatio = imageBounds.Height <= 0f
            ? 0d
            : Math.Clamp((location.Y - imageBounds.Top) / imageBounds.Height, 0d, 1d);
        return true;
    }

    /// <summary>
    /// Repeats the paint-time layout for a canvas of the given size. It fails when there is no
    /// bitmap or when the padded area or the fitted image is 1 pixel or smaller.
    /// </summary>
    private bool TryResolveImageBounds(int width, int height, out SKRect imageBounds)
    {
        imageBounds = SKRect.Empty;
        if (screenshotBitmap is null)
        {
            return false;
        }

        var bounds = new SKRect(SurfacePadding, SurfacePadding, width - SurfacePadding, height - SurfacePadding);
        if (bounds.Width <= 1f || bounds.Height <= 1f)
        {
            return false;
        }

        imageBounds = CreateAspectFitRect(screenshotBitmap.Width, screenshotBitmap.Height, bounds);
        return imageBounds.Width > 1f && imageBounds.Height > 1f;
    }

    /// <summary>
    /// Always returns the clamped point, but reports whether the original point was inside the
    /// image. The press handler uses that to reject presses that start outside.
    /// </summary>
    private static bool TryClampToImageBounds(SKPoint point, SKRect imageBounds, out SKPoint clampedPoint)
    {
        clampedPoint = ClampToImageBounds(point, imageBounds);
        return imageBounds.Contains(point);
    }

    private static SKPoint ClampToImageBounds(SKPoint point, SKRect imageBounds)
    {
        return new SKPoint(
            Math.Clamp(point.X, imageBounds.Left, imageBounds.Right),
            Math.Clamp(point.Y, imageBounds.Top, imageBounds.Bottom));
    }

    private static double NormalizeX(float x, SKRect imageBounds)
    {
        return imageBounds.Width <= 0f
            ? 0d
            : Math.Clamp((x - imageBounds.Left) / imageBounds.Width, 0d, 1d);
    }

    private static double NormalizeY(float y, SKRect imageBounds)
    {
        return imageBounds.Height <= 0f
            ? 0d
            : Math.Clamp((y - imageBounds.Top) / imageBounds.Height, 0d, 1d);
    }

    /// <summary>
    /// Decodes the screenshot only when the path differs from the one last attempted. Every call
    /// repaints, so overlay and mode changes show up without a reload.
    /// </summary>
    private void ApplyState()
    {
        var screenshotPath = ScreenshotPath ?? string.Empty;
        if (!string.Equals(loadedScreenshotPath, screenshotPath, StringComparison.Ordinal))
        {
            LoadScreenshot(screenshotPath);
        }

        InvalidateOnMainThread();
    }

    /// <summary>
    /// Disposes the previous bitmap and records the path first, so a missing or unreadable file
    /// leaves an empty state that is not retried until the path changes. Any exception during open
    /// or decode also leaves the bitmap null.
    /// </summary>
    private void LoadScreenshot(string screenshotPath)
    {
        screenshotBitmap?.Dispose();
        screenshotBitmap = null;
        loadedScreenshotPath = screenshotPath;

        if (string.IsNullOrWhiteSpace(screenshotPath) || !File.Exists(screenshotPath))
        {
            return;
        }

        try
        {
            using var stream = File.OpenRead(screenshotPath);
            screenshotBitmap = SKBitmap.Decode(stream);
        }
        catch
        {
            screenshotBitmap = null;
        }
    }

    /// <summary>
    /// Only the last overlay rectangle in the sequence is drawn. Its ratios are scaled into the
    /// fitted image bounds, and a result 1 pixel or smaller on either side is skipped.
    /// </summary>
    private void DrawOverlayRects(SKCanvas canvas, SKRect imageBounds, IColorSet theme)
    {
        var highlight = OverlayRects?.LastOrDefault();
        if (highlight is null)
        {
            return;
        }

        using var fillPaint = new SKPaint
        {
            Style = SKPaintStyle.Fill,
            IsAntialias = true,
        };

        using var strokePaint = new SKPaint
        {
            Style = SKPaintStyle.Stroke,
            IsAntialias = true,
        };

        var left = imageBounds.Left + (float)(highlight.LeftRatio * imageBounds.Width);
        var top = imageBounds.Top + (float)(highlight.TopRatio * imageBounds.Height);
        var right = left + (float)(highlight.WidthRatio * imageBounds.Width);
        var bottom = top + (float)(highlight.HeightRatio * imageBounds.Height);

        if ((right - left) <= 1f || (bottom - top) <= 1f)
        {
            return;
        }

        var accent = theme.Accent.ToSkColor();
        fillPaint.Color = accent.WithAlpha(54);
        strokePaint.Color = accent;
        strokePaint.StrokeWidth = 4f;

        var overlayRect = new SKRect(left, top, right, bottom);
        canvas.DrawRect(overlayRect, fillPaint);
        canvas.DrawRect(overlayRect, strokePaint);
    }

    private void DrawFreeformDraft(SKCanvas canvas, SKRect imageBounds, IColorSet theme)
    {
        // Drawing stops when freeform mode is off, even if draft points remain.
        if (!IsFreeformSelectionEnabled || freeformDraftStartPoint is not SKPoint startPoint || freeformDraftCurrentPoint is not SKPoint currentPoint)
        {
            return;
        }

        var clampedStart = ClampToImageBounds(startPoint, imageBounds);
        var clampedCurrent = ClampToImageBounds(currentPoint, imageBounds);
        using var fillPaint = new SKPaint
        {
            Style = SKPaintStyle.Fill,
            IsAntialias = true,
            Color = theme.Accent.ToSkColor().WithAlpha(58),
        };
        using var strokePaint = new SKPaint
        {
            Style = SKPaintStyle.Stroke,
            StrokeWidth = 3f,
            IsAntialias = true,
            Color = theme.Accent.ToSkColor(),
        };

        // Uses the same 8-pixel threshold as TryBuildFreeformRequest, so the preview shows a dot
        // exactly when a release would produce a point request.
        if (SKPoint.Distance(clampedStart, clampedCurrent) < DraftDragThreshold)
        {
            canvas.DrawCircle(clampedCurrent.X, clampedCurrent.Y, DraftPointRadius, fillPaint);
            canvas.DrawCircle(clampedCurrent.X, clampedCurrent.Y, DraftPointRadius, strokePaint);
            return;
        }

        var rect = SKRect.Create(
            Math.Min(clampedStart.X, clampedCurrent.X),
            Math.Min(clampedStart.Y, clampedCurrent.Y),
            Math.Abs(clampedCurrent.X - clampedStart.X),
            Math.Abs(clampedCurrent.Y - clampedStart.Y));
        var roundRect = new SKRoundRect(rect, DraftRectangleCornerRadius, DraftRectangleCornerRadius);
        canvas.DrawRoundRect(roundRect, fillPaint);
        canvas.DrawRoundRect(roundRect, strokePaint);
    }

    /// <summary>
    /// Centres the text horizontally by its measured width. Adding half the font size to MidY sets
    /// the baseline so the text sits near the vertical centre.
    /// </summary>
    private static void DrawEmptyState(SKCanvas canvas, SKRect bounds, SKColor textColor)
    {
        const string text = "No screenshot captured.";
        using var textPaint = new SKPaint
        {
            IsAntialias = true,
            Color = textColor,
        };

        using var font = new SKFont
        {
            Size = EmptyTextSize,
        };

        var width = font.MeasureText(text, textPaint);
        canvas.DrawText(
            text,
            bounds.MidX - (width / 2f),
            bounds.MidY + (EmptyTextSize / 2f),
            font,
            textPaint);
    }

    /// <summary>
    /// Scales by the smaller of the two axis ratios and centres the result. For example, a
    /// 2000×1000 bitmap in a 400×400 area gives scale 0.2, a 400×200 image and a 100-pixel offset
    /// at the top. A non-positive pixel size returns an empty rect, which the callers reject.
    /// </summary>
    private static SKRect CreateAspectFitRect(int pixelWidth, int pixelHeight, SKRect bounds)
    {
        if (pixelWidth <= 0 || pixelHeight <= 0)
        {
            return SKRect.Empty;
        }

        var scale = Math.Min(bounds.Width / pixelWidth, bounds.Height / pixelHeight);
        var width = pixelWidth * scale;
        var height = pixelHeight * scale;
        var left = bounds.Left + ((bounds.Width - width) / 2f);
        var top = bounds.Top + ((bounds.Height - height) / 2f);
        return new SKRect(left, top, left + width, top + height);
    }

    private void HandleOverlayRectsCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        InvalidateOnMainThread();
    }

    /// <summary>
    /// Rebuilds the whole index on any change, because a single add or remove can affect many
    /// cells.
    /// </summary>
    private void HandleNodesCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        RebuildHitTestIndex();
        UpdateHoveredNode(null);
    }

    private void HandleThemeApplied(object? sender, ThemeAppliedEventArgs e)
    {
        InvalidateOnMainThread();
    }

    private void UnbindOverlayRectsCollection()
    {
        if (overlayRectsCollection is not null)
        {
            overlayRectsCollection.CollectionChanged -= HandleOverlayRectsCollectionChanged;
            overlayRectsCollection = null;
        }
    }

    private void UnbindNodesCollection()
    {
        if (nodesCollection is not null)
        {
            nodesCollection.CollectionChanged -= HandleNodesCollectionChanged;
            nodesCollection = null;
        }
    }

    /// <summary>
    /// Collection and theme events may arrive off the UI thread, and the surface is invalidated
    /// only on the main thread.
    /// </summary>
    private void InvalidateOnMainThread()
    {
        if (MainThread.IsMainThread)
        {
            InvalidateSurface();
            return;
        }

        MainThread.BeginInvokeOnMainThread(InvalidateSurface);
    }
}
