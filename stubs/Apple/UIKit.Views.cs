// Stands in for UIKit's views, colours, fonts and gesture recognizers: a view tree that holds
// frames, subviews and texts, laid out by the stand-in's layout pass instead of a screen.
using CoreAnimation;
using CoreGraphics;
using Foundation;
using ObjCRuntime;
using SkiaSharp;

namespace UIKit;

public enum UIUserInterfaceStyle
{
    Unspecified,
    Light,
    Dark,
}

public enum UITextAlignment
{
    Left,
    Center,
    Right,
}

public enum UILineBreakMode
{
    WordWrap,
    CharacterWrap,
    Clip,
    HeadTruncation,
    TailTruncation,
    MiddleTruncation,
    ClippingTruncation = Clip,
}

[Flags]
public enum UIEventButtonMask : long
{
    Primary = 1,
    Secondary = 2,
}

public readonly record struct UIEdgeInsets(nfloat Top, nfloat Left, nfloat Bottom, nfloat Right);

public class UIResponder : NSObject
{
    public UIResponder()
    {
    }

    public UIResponder(NativeHandle handle)
        : base(handle)
    {
    }
}

public class UIView : UIResponder
{
    private readonly List<UIView> subviews = [];
    private readonly List<UIGestureRecognizer> gestureRecognizers = [];
    private CGRect frame;
    private bool needsLayout = true;

    public UIView()
    {
    }

    public UIView(NativeHandle handle)
        : base(handle)
    {
    }

    public UIView[] Subviews => [.. subviews];

    public UIView? Superview { get; private set; }

    public UIGestureRecognizer[] GestureRecognizers => [.. gestureRecognizers];

    public CGRect Frame
    {
        get => frame;
        set
        {
            frame = value;
            // Bounds is always rebuilt at origin 0,0 and can't be set; in UIKit bounds is settable
            // and a scroll view's bounds origin is its content offset, which this stub keeps apart
            // in ContentOffset.
            Bounds = new CGRect(0, 0, value.Width, value.Height);
            SetNeedsLayout();
        }
    }

    public CGRect Bounds { get; private set; }

    public UIColor? BackgroundColor { get; set; }

    public bool ClipsToBounds { get; set; }

    public CALayer Layer { get; } = new();

    public UIUserInterfaceStyle OverrideUserInterfaceStyle { get; set; }

    public void AddSubview(UIView view)
    {
        view.RemoveFromSuperview();
        subviews.Add(view);
        view.Superview = this;
        SetNeedsLayout();
    }

    public void RemoveFromSuperview()
    {
        Superview?.subviews.Remove(this);
        Superview = null;
    }

    public void AddGestureRecognizer(UIGestureRecognizer recognizer)
    {
        // A recognizer already on another view stays in that view's list too; in UIKit adding it
        // to a new view takes it off the old one.
        recognizer.View = this;
        gestureRecognizers.Add(recognizer);
    }

    public void SetNeedsLayout() => needsLayout = true;

    /// <summary>Runs LayoutSubviews where a layout was requested, then down the tree, as UIKit's layout cycle does.</summary>
    public void LayoutIfNeeded()
    {
        if (needsLayout)
        {
            needsLayout = false;
            LayoutSubviews();
        }

        foreach (var subview in Subviews)
        {
            subview.LayoutIfNeeded();
        }
    }

    public virtual void LayoutSubviews()
    {
    }
}

public class UIWindow : UIView
{
    public UIViewController? RootViewController { get; set; }

    public bool IsKeyWindow { get; internal set; }
}

public class UILabel : UIView
{
    public string? Text { get; set; }

    public UIColor? TextColor { get; set; }

    public UIFont Font { get; set; } = UIFont.SystemFontOfSize(17);

    public UITextAlignment TextAlignment { get; set; }

    public nint Lines { get; set; } = 1;

    public UILineBreakMode LineBreakMode { get; set; } = UILineBreakMode.TailTruncation;
}

public class UIScrollView : UIView
{
    public CGPoint ContentOffset { get; set; }

    public CGSize ContentSize { get; set; }

    public bool ShowsHorizontalScrollIndicator { get; set; } = true;

    public bool ShowsVerticalScrollIndicator { get; set; } = true;
}

public sealed class UIColor : NSObject
{
    private UIColor(nfloat red, nfloat green, nfloat blue, nfloat alpha) => CGColor = new CGColor(red, green, blue, alpha);

    public static UIColor Clear { get; } = new(0, 0, 0, 0);

    public CGColor CGColor { get; }

    /// <summary>Components from 0 to 255.</summary>
    public static UIColor FromRGBA(int red, int green, int blue, int alpha) => new(red / 255f, green / 255f, blue / 255f, alpha / 255f);

    /// <summary>Components from 0 to 1.</summary>
    public static UIColor FromRGBA(nfloat red, nfloat green, nfloat blue, nfloat alpha) => new(red, green, blue, alpha);

    public void GetRGBA(out nfloat red, out nfloat green, out nfloat blue, out nfloat alpha)
    {
        (red, green, blue, alpha) = (CGColor.Red, CGColor.Green, CGColor.Blue, CGColor.Alpha);
    }
}

/// <summary>A font of this machine, found through SkiaSharp's font manager.</summary>
public sealed class UIFont : NSObject
{
    private UIFont(SKTypeface typeface, nfloat pointSize)
    {
        Typeface = typeface;
        PointSize = pointSize;
    }

    public nfloat PointSize { get; }

    internal SKTypeface Typeface { get; }

    /// <summary>A PostScript name such as "Menlo-Bold"; null when this machine lacks the family.</summary>
    public static UIFont? FromName(string name, nfloat size)
    {
        // Only the family before the first dash and whether the rest contains Bold are used, so
        // styles such as Italic are dropped; UIKit matches the whole PostScript name.
        var parts = name.Split('-', 2);
        var bold = parts.Length > 1 && parts[1].Contains("Bold", StringComparison.OrdinalIgnoreCase);
        var typeface = SKFontManager.Default.MatchFamily(parts[0], bold ? SKFontStyle.Bold : SKFontStyle.Normal);
        return typeface is null ? null : new UIFont(typeface, size);
    }

    public static UIFont SystemFontOfSize(nfloat size) => new(SKTypeface.Default, size);

    public static UIFont BoldSystemFontOfSize(nfloat size) => new(SKTypeface.FromFamilyName(null, SKFontStyle.Bold) ?? SKTypeface.Default, size);
}

public sealed class UIStringAttributes
{
    public UIFont? Font { get; set; }
}

public static class UIStringDrawing
{
    /// <summary>Measures the text in the given font on one line.</summary>
    public static CGSize GetSizeUsingAttributes(this NSString text, UIStringAttributes attributes)
    {
        var font = attributes.Font ?? UIFont.SystemFontOfSize(17);
        using var skFont = new SKFont(font.Typeface, (float)font.PointSize);
        return new CGSize(skFont.MeasureText(text.ToString()), skFont.Spacing);
    }
}

public class UIGestureRecognizer : NSObject
{
    private readonly List<UIGestureRecognizer> mustFail = [];

    public UIView? View { get; internal set; }

    /// <summary>The mouse buttons of the event being recognized.</summary>
    public UIEventButtonMask ButtonMask { get; internal set; }

    public void RequireGestureRecognizerToFail(UIGestureRecognizer other) => mustFail.Add(other);
}

public class UITapGestureRecognizer(Action action) : UIGestureRecognizer
{
    public Action Action { get; } = action;

    public nint NumberOfTapsRequired { get; set; } = 1;
}
