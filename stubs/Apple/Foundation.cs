// Stands in for Apple's Foundation framework: only the members the Studio's Mac files use.
namespace Foundation;

/// <summary>Base of every platform object; disposing releases what the object holds.</summary>
public class NSObject : IDisposable
{
    public NSObject()
    {
    }

    public NSObject(ObjCRuntime.NativeHandle handle)
    {
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
    }
}

/// <summary>Registers a managed class under a native class name.</summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class RegisterAttribute(string name) : Attribute
{
    public string Name { get; } = name;
}

/// <summary>Exports a method under a native selector.</summary>
[AttributeUsage(AttributeTargets.Method | AttributeTargets.Property)]
public sealed class ExportAttribute(string selector) : Attribute
{
    public string Selector { get; } = selector;
}

public class NSDictionary : NSObject
{
}

public sealed class NSError(string localizedDescription) : NSObject
{
    public string LocalizedDescription { get; } = localizedDescription;
}

public sealed class NSIndexPath : NSObject
{
    private NSIndexPath(int row, int section)
    {
        Row = row;
        Section = section;
    }

    public int Row { get; }

    public int Section { get; }

    public static NSIndexPath FromRowSection(int row, int section) => new(row, section);
}

public sealed class NSString(string value) : NSObject
{
    public override string ToString() => value;
}

public sealed class NSUrl : NSObject
{
    private NSUrl(string path) => Path = path;

    public string Path { get; }

    public static NSUrl FromFilename(string path) => new(System.IO.Path.GetFullPath(path));

    /// <summary>Plain files need no security scope here, so access always starts.</summary>
    public bool StartAccessingSecurityScopedResource() => File.Exists(Path) || Directory.Exists(Path);

    public void StopAccessingSecurityScopedResource()
    {
    }
}
