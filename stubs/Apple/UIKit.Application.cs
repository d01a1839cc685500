// Stands in for UIKit's application, scenes, view controllers and the document picker.
// UIApplication.Main runs the stand-in platform (Maui/StandInPlatform.cs) on this thread.
using Foundation;
using Melreto.Stubs.Apple;
using UniformTypeIdentifiers;

namespace UIKit;

public enum UIModalPresentationStyle
{
    Automatic = -2,
    FullScreen = 0,
    PageSheet,
    FormSheet,
}

public class UIApplication : UIResponder
{
    private static UIApplication? sharedApplication;
    private readonly List<UIScene> scenes = [];

    internal UIApplication()
    {
    }

    public static UIApplication SharedApplication => sharedApplication ?? throw new InvalidOperationException("UIApplication.Main has not run.");

    public IReadOnlyCollection<UIScene> ConnectedScenes => [.. scenes];

    /// <summary>
    /// Makes the delegate, launches it and runs the main-thread loop until the last window is
    /// closed (or the process gets Ctrl+C or SIGTERM, which close the windows).
    /// </summary>
    public static void Main(string[]? args, Type? principalClass, Type? delegateClass)
    {
        ArgumentNullException.ThrowIfNull(delegateClass);
        // UIKit's UIApplicationMain makes an instance of principalClass when one is given; this
        // stub ignores principalClass and args and always makes a plain UIApplication.
        sharedApplication = new UIApplication();
        StandInPlatform.Run(sharedApplication, delegateClass);
    }

    internal void Connect(UIScene scene) => scenes.Add(scene);

    internal void Disconnect(UIScene scene) => scenes.Remove(scene);
}

public class UIScene : UIResponder
{
}

public class UIWindowScene : UIScene
{
    internal UIWindowScene(UIWindow window) => Windows = [window];

    public UIWindow[] Windows { get; }
}

public class UIViewController : UIResponder
{
    /// <summary>The stand-in embeds no child controllers.</summary>
    public UIViewController[] ChildViewControllers => [];

    public UIViewController? PresentedViewController { get; private set; }

    public UIViewController? PresentingViewController { get; private set; }

    public UIModalPresentationStyle ModalPresentationStyle { get; set; }

    public UIUserInterfaceStyle OverrideUserInterfaceStyle { get; set; }

    /// <summary>A Mac window has no status bar to update.</summary>
    public void SetNeedsStatusBarAppearanceUpdate()
    {
    }

    public void PresentViewController(UIViewController viewController, bool animated, Action? completionHandler)
    {
        // Presenting from a controller that is already presenting throws here; UIKit logs a
        // warning and leaves the request undone.
        if (PresentedViewController is not null)
        {
            throw new InvalidOperationException("A controller that is already presenting cannot present another.");
        }

        PresentedViewController = viewController;
        viewController.PresentingViewController = this;
        // The completion runs at once, before DidPresent, rather than after a presentation has
        // finished on screen as in UIKit.
        completionHandler?.Invoke();
        viewController.DidPresent();
    }

    public void DismissViewController(bool animated, Action? completionHandler)
    {
        var presented = PresentedViewController ?? this;
        if (presented.PresentingViewController is { } presenting)
        {
            presenting.PresentedViewController = null;
            presented.PresentingViewController = null;
        }

        completionHandler?.Invoke();
    }

    private protected virtual void DidPresent()
    {
    }
}

public class UIDocumentPickerDelegate : NSObject
{
    public virtual void DidPickDocument(UIDocumentPickerViewController controller, NSUrl[] urls)
    {
    }

    public virtual void WasCancelled(UIDocumentPickerViewController controller)
    {
    }
}

/// <summary>
/// Opens a folder picker (content types) or an export sheet (urls). The person at the stand-in's
/// console answers with a path, or cancels.
/// </summary>
public class UIDocumentPickerViewController : UIViewController
{
    private readonly UTType[]? contentTypes;
    private readonly NSUrl[]? exportUrls;
    private readonly bool asCopy;

    public UIDocumentPickerViewController(UTType[] contentTypes, bool asCopy)
    {
        this.contentTypes = contentTypes;
        this.asCopy = asCopy;
    }

    public UIDocumentPickerViewController(NSUrl[] urls, bool asCopy)
    {
        exportUrls = urls;
        this.asCopy = asCopy;
    }

    public UIDocumentPickerDelegate? Delegate { get; set; }

    public bool AllowsMultipleSelection { get; set; }

    public bool ShouldShowFileExtensions { get; set; }

    private protected override void DidPresent()
    {
        var question = exportUrls is null
            ? $"[picker] Pick a {string.Join(" or ", contentTypes!.Select(type => type.Identifier))}: answer a path, or cancel"
            : $"[picker] Save {string.Join(", ", exportUrls.Select(url => Path.GetFileName(url.Path)))} to: answer a folder or file path, or cancel";
        StandInConsole.Ask(question, answer =>
        {
            var path = answer is null ? null : Path.GetFullPath(answer);
            if (path is not null && !(exportUrls is null ? Directory.Exists(path) : Directory.Exists(Path.GetDirectoryName(path))))
            {
                return false;
            }

            DismissViewController(false, null);
            if (path is null)
            {
                Delegate?.WasCancelled(this);
            }
            else
            {
                Delegate?.DidPickDocument(this, exportUrls is null ? [NSUrl.FromFilename(path)] : [.. exportUrls.Select(url => Export(url, path))]);
            }

            return true;
        });
    }

    /// <summary>Copies (asCopy) or moves the exported file to the chosen folder or file path.</summary>
    private NSUrl Export(NSUrl source, string target)
    {
        var destination = Directory.Exists(target) ? Path.Combine(target, Path.GetFileName(source.Path)) : target;
        if (asCopy)
        {
            File.Copy(source.Path, destination, overwrite: true);
        }
        else
        {
            File.Move(source.Path, destination, overwrite: true);
        }

        return NSUrl.FromFilename(destination);
    }
}
