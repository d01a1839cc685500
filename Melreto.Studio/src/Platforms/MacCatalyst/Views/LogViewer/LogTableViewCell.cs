/*
 * Renders one log entry as a row with a time column, a centered level badge and a horizontally
 * scrollable message, and forwards single and double taps on the row to an events sink. The table
 * source sets LogTableEvents and calls Update for each dequeued row. Update stores the entry,
 * measures the message width and picks colors from the current theme, then SetNeedsLayout makes
 * LayoutSubviews place the columns using that measured width. PrepareForReuse clears the entry,
 * scroll offset and border, so a recycled cell starts neutral until its next Update.
 */
using Melreto.Infrastructure.IOC;
using Melreto.Studio.Controls;
using Melreto.Studio.Logs;
using Melreto.Studio.Theming;
using UIKit;

namespace Melreto.Studio.Platforms.MacCatalyst.Views.LogViewer;

internal sealed class LogTableViewCell : UITableViewCell
{
    public const string CellIdentifier = "logTableViewCell";
    /// <summary>
    /// Layout sizes in points. HorizontalPadding is applied on both sides, the time and level
    /// columns have fixed widths, and the message column takes whatever width is left.
    /// </summary>
    private static readonly nfloat HorizontalPadding = 16;
    private static readonly nfloat TimeColumnWidth = 130;
    private static readonly nfloat LevelColumnWidth = 70;
    /// <summary>
    /// The badge is narrower than its 70-point column, and LayoutSubviews centers it in that
    /// column, leaving 8 points on each side ((70 - 54) / 2).
    /// </summary>
    private static readonly nfloat LevelBadgeWidth = 54;
    private static readonly nfloat LevelBadgeHeight = 18;

    private readonly UILabel levelLabel;
    private readonly UILabel timeLabel;
    private readonly UIScrollView messageScrollView;
    private readonly UILabel messageLabel;
    private ILogTableEvents? tableEvents;
    private LogDisplayEntry? currentEntry;
    /// <summary>
    /// Holds the message text width plus 16 points. Update sets it and LayoutSubviews reads it; an
    /// Update with a null entry leaves the previous value in place.
    /// </summary>
    private nfloat messageWidth;

    public LogTableViewCell(ObjCRuntime.NativeHandle handle) : base(handle)
    {
        SelectionStyle = UITableViewCellSelectionStyle.None;
        BackgroundColor = UIColor.Clear;
        ContentView.BackgroundColor = UIColor.Clear;

        levelLabel = CreateLabel(isBold: true);
        levelLabel.TextAlignment = UITextAlignment.Center;
        levelLabel.ClipsToBounds = true;
        levelLabel.Layer.CornerRadius = 4;
        timeLabel = CreateLabel();
        messageLabel = CreateLabel();
        messageLabel.LineBreakMode = UILineBreakMode.TailTruncation;
        messageScrollView = new UIScrollView
        {
            BackgroundColor = UIColor.Clear,
            ShowsHorizontalScrollIndicator = true,
            ShowsVerticalScrollIndicator = false
        };
        // The message label sits inside a scroll view, so text wider than the column can be
        // scrolled sideways.
        messageScrollView.AddSubview(messageLabel);

        ContentView.AddSubview(levelLabel);
        ContentView.AddSubview(timeLabel);
        ContentView.AddSubview(messageScrollView);

        var doubleTapRecognizer = new UITapGestureRecognizer(OnDoubleTapped)
        {
            NumberOfTapsRequired = 2
        };

        var tapRecognizer = new UITapGestureRecognizer(OnTapped)
        {
            NumberOfTapsRequired = 1
        };
        // The single tap waits until the double-tap recognizer fails. Because of this, a double
        // tap reports only OnLogEntryDoubleClicked and not a click first.
        tapRecognizer.RequireGestureRecognizerToFail(doubleTapRecognizer);

        AddGestureRecognizer(doubleTapRecognizer);
        AddGestureRecognizer(tapRecognizer);
    }

    public ILogTableEvents? LogTableEvents
    {
        get => tableEvents;
        set => tableEvents = value;
    }

    public override void LayoutSubviews()
    {
        base.LayoutSubviews();

        var contentBounds = ContentView.Bounds;
        // Example: a 600-point content view gives a 568-point viewport and a 368-point message
        // column (568 - 130 - 70). On rows too narrow for that, the column stays at a minimum of
        // 20 points.
        var messageViewportWidth = Math.Max(contentBounds.Width - (HorizontalPadding * 2), 0);
        var messageColumnWidth = Math.Max(messageViewportWidth - TimeColumnWidth - LevelColumnWidth, 20);
        var timeX = contentBounds.X + HorizontalPadding;
        var levelX = contentBounds.X + HorizontalPadding + TimeColumnWidth + ((LevelColumnWidth - LevelBadgeWidth) / 2);
        // Centers the 18-point badge vertically; in a 30-point row its top is 6 points down.
        var levelY = contentBounds.Y + ((contentBounds.Height - LevelBadgeHeight) / 2);
        var messageX = contentBounds.X + HorizontalPadding + TimeColumnWidth + LevelColumnWidth;

        timeLabel.Frame = new CoreGraphics.CGRect(timeX, contentBounds.Y, TimeColumnWidth, contentBounds.Height);
        levelLabel.Frame = new CoreGraphics.CGRect(levelX, levelY, LevelBadgeWidth, LevelBadgeHeight);
        messageScrollView.Frame = new CoreGraphics.CGRect(messageX, contentBounds.Y, messageColumnWidth, contentBounds.Height);
        // The label width is the larger of the measured text width and the visible column width.
        // Short messages therefore fill the column, and long ones extend past it. Setting
        // ContentSize to that width is what lets the scroll view scroll horizontally.
        messageLabel.Frame = new CoreGraphics.CGRect(0,
            0,
            Math.Max((double)messageWidth, messageScrollView.Frame.Width),
            messageScrollView.Frame.Height);
        messageScrollView.ContentSize = new CoreGraphics.CGSize(messageLabel.Frame.Width, messageScrollView.Frame.Height);
    }

    public override void PrepareForReuse()
    {
        base.PrepareForReuse();
        // Resets the scroll offset so a recycled cell does not show another row's offset. Clearing
        // currentEntry keeps taps from reporting the old entry before Update runs again.
        messageScrollView.ContentOffset = CoreGraphics.CGPoint.Empty;
        currentEntry = null;
        ContentView.Layer.BorderWidth = 0;
    }

    public void Update(LogDisplayEntry? entry, LogTimeFormat timeFormat, DateTimeOffset startUtc, LogProbeRange? probeRange, bool isSelected)
    {
        // The theme is resolved on every Update, so a theme change shows up as rows are
        // reconfigured.
        var theme = Resolver.Resolve<IThemingService>().CurrentTheme;
        currentEntry = entry;

        // For a null entry, only the three texts and the cell background are cleared. Label
        // colors, border, ContentView background and messageWidth keep their earlier values.
        if (entry is null)
        {
            levelLabel.Text = string.Empty;
            timeLabel.Text = string.Empty;
            messageLabel.Text = string.Empty;
            BackgroundColor = UIColor.Clear;
            return;
        }

        levelLabel.Text = entry.LevelText;
        timeLabel.Text = entry.GetTimestampText(timeFormat, startUtc);
        messageLabel.Text = entry.Message;
        using var nsMessage = new Foundation.NSString(messageLabel.Text ?? string.Empty);
        var attributes = new UIStringAttributes
        {
            Font = messageLabel.Font
        };
        // Measures the message with the label's font. The extra 16 points become trailing space in
        // the scrollable content.
        messageWidth = nsMessage.GetSizeUsingAttributes(attributes).Width + 16;

        // With no probe range, both probe comparisons are false, so only isSelected can make the
        // row focused.
        var isHighlighted = probeRange?.Contains(entry.Index) == true;
        var isFocused = isSelected || probeRange?.FocusIndex == entry.Index;
        var backgroundColor = ResolveBackgroundColor(entry, isHighlighted, isFocused, theme);
        levelLabel.TextColor = ResolveLevelForegroundColor(entry.Priority, theme);
        levelLabel.BackgroundColor = ResolveLevelBackgroundColor(entry.Priority, theme);
        timeLabel.TextColor = theme.TextMuted.ToUiColor();
        messageLabel.TextColor = theme.LogText.ToUiColor();
        BackgroundColor = backgroundColor;
        ContentView.BackgroundColor = BackgroundColor;
        ContentView.Layer.CornerRadius = 0;
        // Focus takes precedence over highlight: focused rows get a 1.5-point border, highlighted
        // rows 1 point, and other rows none. ResolveBorderColor uses the same order.
        ContentView.Layer.BorderWidth = isFocused ? 1.5f : isHighlighted ? 1 : 0;
        ContentView.Layer.BorderColor = ResolveBorderColor(isFocused, isHighlighted, theme).CGColor;
        // Layout has to run again because messageWidth may have changed for the new entry.
        SetNeedsLayout();
    }

    private void OnTapped()
    {
        if (currentEntry is not null)
        {
            // Nothing is reported when no events sink has been assigned.
            LogTableEvents?.OnLogEntryClicked(currentEntry);
        }
    }

    private void OnDoubleTapped()
    {
        if (currentEntry is not null)
        {
            LogTableEvents?.OnLogEntryDoubleClicked(currentEntry);
        }
    }

    private static UILabel CreateLabel(bool isBold = false)
    {
        var font = CreateLabelFont(isBold);
        return new UILabel
        {
            BackgroundColor = UIColor.Clear,
            Font = font,
            TextColor = UIColor.Clear,
            Lines = 1,
            LineBreakMode = UILineBreakMode.ClippingTruncation
        };
    }

    private static UIFont CreateLabelFont(bool isBold)
    {
        // Uses the Menlo monospaced face at 13 points and falls back to the system font of the
        // same size if Menlo cannot be loaded.
        var font = isBold
            ? UIFont.FromName("Menlo-Bold", 13) ?? UIFont.BoldSystemFontOfSize(13)
            : UIFont.FromName("Menlo-Regular", 13) ?? UIFont.SystemFontOfSize(13);
        return font ?? throw new InvalidOperationException("Unable to resolve log table font.");
    }

    private static UIColor ResolveBackgroundColor(LogDisplayEntry entry, bool isHighlighted, bool isFocused, IColorSet theme)
    {
        // Warn, Error and Fatal rows get their own tints. All other rows alternate by the entry's
        // Index rather than by row position: index 4 uses the even color and index 5 the odd one.
        var baseColor = entry.Priority switch
        {
            LogPriority.Warn => theme.LogRowWarningBackground.ToUiColor(),
            LogPriority.Error => theme.LogRowErrorBackground.ToUiColor(),
            LogPriority.Fatal => theme.LogRowFatalBackground.ToUiColor(),
            _ => entry.Index % 2 == 0
                ? theme.LogRowEvenBackground.ToUiColor()
                : theme.LogRowOddBackground.ToUiColor()
        };

        // A focused row blends 78% of the focus overlay into the base color. A highlighted row
        // blends 42% of the range overlay. Focus is checked first.
        if (isFocused)
        {
            return Blend(baseColor, theme.LogProbeFocusedOverlay.ToUiColor(), 0.78f);
        }

        if (isHighlighted)
        {
            return Blend(baseColor, theme.LogProbeRangeOverlay.ToUiColor(), 0.42f);
        }

        return baseColor;
    }

    private static UIColor ResolveBorderColor(bool isFocused, bool isHighlighted, IColorSet theme)
    {
        if (isFocused)
        {
            return theme.LogProbeFocusedBorder.ToUiColor();
        }

        return isHighlighted ? theme.LogProbeRangeBorder.ToUiColor() : UIColor.Clear;
    }

    /// <summary>
    /// Error and Fatal share the danger color. Priorities other than Warn, Error, Fatal and Info
    /// get muted text.
    /// </summary>
    private static UIColor ResolveLevelForegroundColor(LogPriority priority, IColorSet theme)
    {
        return priority switch
        {
            LogPriority.Warn => theme.Warning.ToUiColor(),
            LogPriority.Error or LogPriority.Fatal => theme.Danger.ToUiColor(),
            LogPriority.Info => theme.Success.ToUiColor(),
            _ => theme.TextMuted.ToUiColor()
        };
    }

    /// <summary>
    /// Info uses the success background, while unlisted priorities fall back to the info
    /// background.
    /// </summary>
    private static UIColor ResolveLevelBackgroundColor(LogPriority priority, IColorSet theme)
    {
        return priority switch
        {
            LogPriority.Warn => theme.WarningBackground.ToUiColor(),
            LogPriority.Error or LogPriority.Fatal => theme.DangerBackground.ToUiColor(),
            LogPriority.Info => theme.SuccessBackground.ToUiColor(),
            _ => theme.InfoBackground.ToUiColor()
        };
    }

    /// <summary>
    /// Interpolates each RGB channel linearly and ignores both alphas, so the result is always
    /// opaque. Example: weight 0.42 with base red 1.0 and overlay red 0.0 gives 0.58 × 255 = 147.9,
    /// which rounds to 148.
    /// </summary>
    private static UIColor Blend(UIColor baseColor, UIColor overlayColor, nfloat overlayWeight)
    {
        baseColor.GetRGBA(out var baseRed, out var baseGreen, out var baseBlue, out _);
        overlayColor.GetRGBA(out var overlayRed, out var overlayGreen, out var overlayBlue, out _);

        // Weights outside 0 to 1 are clamped, so the channel values stay within 0 to 255 before
        // the byte cast.
        var weight = (nfloat)Math.Clamp((double)overlayWeight, 0d, 1d);
        var baseWeight = 1f - weight;
        return UIColor.FromRGBA(
            (byte)Math.Round((baseRed * baseWeight + overlayRed * weight) * 255f),
            (byte)Math.Round((baseGreen * baseWeight + overlayGreen * weight) * 255f),
            (byte)Math.Round((baseBlue * baseWeight + overlayBlue * weight) * 255f),
            255);
    }
}
