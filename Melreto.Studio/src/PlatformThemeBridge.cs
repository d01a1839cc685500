using Melreto.Studio.Theming;
using Microsoft.Maui.ApplicationModel;
using UIKit;

namespace Melreto.Studio;

/// <summary>
/// Aligns the native Mac Catalyst trait collection with the Studio theme selected by the user.
/// </summary>
internal static class PlatformThemeBridge
{
    /// <summary>
    /// Must run on the main thread, because UIKit windows and controllers are touched here. It
    /// covers every window of every connected scene, not just the key window.
    /// </summary>
    private static void ApplyThemeOnMainThread(UIUserInterfaceStyle userInterfaceStyle)
    {
        foreach (var scene in UIApplication.SharedApplication.ConnectedScenes.OfType<UIWindowScene>())
        {
            foreach (var window in scene.Windows)
            {
                window.OverrideUserInterfaceStyle = userInterfaceStyle;
                // Setting the window alone does not reach controllers that carry their own
                // override, so the tree is walked as well.
                ApplyThemeToViewController(window.RootViewController, userInterfaceStyle);
            }
        }
    }

    /// <summary>
    /// Recurses through child and presented controllers; a null controller ends that branch.
    /// </summary>
    private static void ApplyThemeToViewController(UIViewController? viewController, UIUserInterfaceStyle userInterfaceStyle)
    {
        if (viewController is null)
        {
            return;
        }

        viewController.OverrideUserInterfaceStyle = userInterfaceStyle;
        viewController.SetNeedsStatusBarAppearanceUpdate();

        foreach (var child in viewController.ChildViewControllers)
        {
            ApplyThemeToViewController(child, userInterfaceStyle);
        }

        // Presented controllers are not among ChildViewControllers, so sheets and modals need
        // their own walk.
        ApplyThemeToViewController(viewController.PresentedViewController, userInterfaceStyle);
    }

    /// <summary>
    /// Updates the native window chrome to match the selected Studio theme.
    /// </summary>
    /// <param name="themeKind">The Studio theme selected by the user.</param>
    public static void ApplyTheme(ThemeKind themeKind)
    {
        ApplyThemeCore(themeKind);
    }

    private static void ApplyThemeCore(ThemeKind themeKind)
    {
        // Any kind other than Dark maps to Light, so no theme kind ever leaves the system style
        // unspecified.
        var userInterfaceStyle = themeKind == ThemeKind.Dark
            ? UIUserInterfaceStyle.Dark
            : UIUserInterfaceStyle.Light;

        // The native work is queued rather than run inline, so callers on any thread return at
        // once, before the style has changed.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            ApplyThemeOnMainThread(userInterfaceStyle);
        });
    }
}
