/*
 * Entry point: hands AppStartup.Execute a call that starts UIKit with AppDelegate.
 */
using UIKit;
using UIApp = UIKit.UIApplication;

namespace Melreto.Studio;

public class Program
{
    private static void Main(string[] args)
    {
        AppStartup.Execute(() => UIApp.Main(args, null, typeof(AppDelegate)));
    }
}
