// Stands in for Apple's CoreGraphics: geometry, colours and the keyboard modifier state.
namespace CoreGraphics;

public struct CGPoint(nfloat x, nfloat y)
{
    public static readonly CGPoint Empty;

    public nfloat X { get; set; } = x;

    public nfloat Y { get; set; } = y;
}

public struct CGSize(nfloat width, nfloat height)
{
    public nfloat Width { get; set; } = width;

    public nfloat Height { get; set; } = height;
}

public struct CGRect
{
    public CGRect(nfloat x, nfloat y, nfloat width, nfloat height)
    {
        X = x;
        Y = y;
        Width = width;
        Height = height;
    }

    public CGRect(double x, double y, double width, double height)
        : this((nfloat)x, (nfloat)y, (nfloat)width, (nfloat)height)
    {
    }

    public nfloat X { get; set; }

    public nfloat Y { get; set; }

    public nfloat Width { get; set; }

    public nfloat Height { get; set; }
}

/// <summary>An RGBA colour with components from 0 to 1.</summary>
public sealed record CGColor(nfloat Red, nfloat Green, nfloat Blue, nfloat Alpha);

[Flags]
public enum CGEventFlags : ulong
{
    None = 0,
    Shift = 0x20000,
    Control = 0x40000,
    Alternate = 0x80000,
    Command = 0x100000,
}

public enum CGEventSourceStateID
{
    Private = -1,
    CombinedSession = 0,
    HidSystem = 1,
}

public static class CGEventSource
{
    private static long flags;

    /// <summary>The modifier keys held right now; the stand-in's console holds them during a tap.</summary>
    public static CGEventFlags GetFlagsState(CGEventSourceStateID stateId) => (CGEventFlags)Interlocked.Read(ref flags);

    internal static void SetFlagsState(CGEventFlags value) => Interlocked.Exchange(ref flags, (long)value);
}
