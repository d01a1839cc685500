// Stands in for MAUI's Mac Catalyst application delegate: launching builds the MAUI app and hands
// it to the stand-in platform, which creates its window.
using Foundation;
using Melreto.Stubs.Apple;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Hosting;
using UIKit;

namespace Microsoft.Maui;

public abstract class MauiUIApplicationDelegate : UIResponder, IPlatformApplication
{
    protected MauiUIApplicationDelegate()
    {
        Current = this;
        IPlatformApplication.Current = this;
    }

    public static MauiUIApplicationDelegate Current { get; private set; } = null!;

    public IServiceProvider Services { get; protected set; } = null!;

    public IApplication Application { get; protected set; } = null!;

    protected abstract MauiApp CreateMauiApp();

    public virtual bool FinishedLaunching(UIApplication application, NSDictionary? launchOptions)
    {
        var mauiApp = CreateMauiApp();
        Services = mauiApp.Services;
        Application = Services.GetRequiredService<IApplication>();
        StandInPlatform.Launch(this, Application, Services);
        return true;
    }

    /// <summary>The app came to the front: its key window is activated.</summary>
    public virtual void OnActivated(UIApplication application) => StandInPlatform.ActivateKeyWindow();

    /// <summary>The stand-in's windows never leave the front, so nothing calls this.</summary>
    public virtual void DidEnterBackground(UIApplication application)
    {
    }
}
