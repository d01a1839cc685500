// Stands in for Apple's ObjCRuntime: the handle a native object is created from.
namespace ObjCRuntime;

public readonly record struct NativeHandle(IntPtr Handle)
{
    public static readonly NativeHandle Zero = default;
}
