// Stands in for MAUI's Mac Catalyst platform layer: the application and window handlers, window
// scenes with their Created/Activated/Destroying lifecycle, a handler for every view, and a layout
// pass that measures and arranges the visible pages on the main-thread loop.
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Foundation;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Handlers;
using Microsoft.Maui.Hosting;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Platform;
using Microsoft.Maui.Primitives;
using UIKit;

namespace Melreto.Stubs.Apple;

internal static class StandInPlatform
{
    /// <summary>The stand-in's screen: one window of 1280 x 800 points at 2 pixels per point.</summary>
    internal const double ScreenWidth = 1280, ScreenHeight = 800;
    internal const float Density = 2f;

    private static readonly List<SceneWindow> windows = [];
    private static readonly ConditionalWeakTable<IView, Exception> failedHandlers = [];
    private static UIApplication? uiApplication;
    private static IApplication? application;
    private static IMauiContext? applicationContext;
    private static NSRunLoop? mainLoop;
    private static bool launched;
    private static int signals;

    internal static IReadOnlyList<Window> OpenWindows => [.. windows.Select(open => open.Window).OfType<Window>()];

    internal static Window? KeyWindow => windows.FirstOrDefault(open => open.UIWindow.IsKeyWindow)?.Window as Window;

    /// <summary>Runs the delegate's launch and the main-thread loop until the last window has closed.</summary>
    internal static void Run(UIApplication app, Type delegateClass)
    {
        var loop = mainLoop = NSRunLoop.Current;
        uiApplication = app;
        StandInEssentials.Install();
        var appDelegate = (MauiUIApplicationDelegate)Activator.CreateInstance(delegateClass)!;
        using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, OnSignal);
        using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, OnSignal);
        loop.Post(() =>
        {
            launched = appDelegate.FinishedLaunching(app, null);
            if (launched)
            {
                appDelegate.OnActivated(app);
            }
        });
        StandInConsole.Start(loop);
        // A closing window may still be running its async void Destroying handler; the loop keeps
        // going until those have finished (a second signal ends it at once).
        loop.Run(
            () => signals < 2 && (!launched || windows.Count > 0 || loop.HasRunningAsyncVoidMethods),
            Layout);
    }

    internal static void Launch(MauiUIApplicationDelegate appDelegate, IApplication app, IServiceProvider services)
    {
        application = app;
        applicationContext = new MauiContext(services);
        var handler = new StandInApplicationHandler(appDelegate);
        handler.SetMauiContext(applicationContext);
        app.Handler = handler;
        OpenWindow(null);
    }

    internal static void ActivateKeyWindow()
    {
        if (windows.FirstOrDefault(open => open.UIWindow.IsKeyWindow) is { } key)
        {
            Activate(key.Window);
        }
    }

    /// <summary>Ctrl+C and SIGTERM close every window as the close button would.</summary>
    private static void OnSignal(PosixSignalContext context)
    {
        context.Cancel = true;
        Interlocked.Increment(ref signals);
        mainLoop?.Post(() =>
        {
            foreach (var open in windows.ToArray())
            {
                Close(open.Window);
            }
        });
    }

    /// <summary>Creates a window as MAUI's scene delegate does: a window scope, IApplication.CreateWindow, the handler, Created.</summary>
    private static void OpenWindow(IPersistedState? state)
    {
        var scope = applicationContext!.Services.CreateScope();
        var context = new MauiContext(new WindowServices(scope.ServiceProvider));
        foreach (var service in context.Services.GetServices<IMauiInitializeScopedService>())
        {
            service.Initialize(context.Services);
        }

        var activationState = state is null ? new ActivationState(context) : new ActivationState(context, state);
        var window = application!.CreateWindow(activationState);
        var uiWindow = new UIWindow { RootViewController = new UIViewController(), Frame = new CoreGraphics.CGRect(0, 0, ScreenWidth, ScreenHeight) };
        var scene = new UIWindowScene(uiWindow);
        windows.Add(new SceneWindow(window, uiWindow, scene, scope, context));
        uiApplication!.Connect(scene);
        var handler = new StandInWindowHandler(uiWindow);
        handler.SetMauiContext(context);
        window.Handler = handler;
        window.FrameChanged(new Rect(0, 0, ScreenWidth, ScreenHeight));
        window.Created();
        MakeKey(window);
    }

    /// <summary>Resizes the key window as a drag of its edge does: the frame changes, the next layout pass uses it.</summary>
    internal static void Resize(double width, double height)
    {
        if (windows.FirstOrDefault(open => open.UIWindow.IsKeyWindow) is { } key)
        {
            key.UIWindow.Frame = new CoreGraphics.CGRect(0, 0, width, height);
            key.Window.FrameChanged(new Rect(0, 0, width, height));
        }
    }

    private static void MakeKey(IWindow window)
    {
        foreach (var open in windows)
        {
            open.UIWindow.IsKeyWindow = ReferenceEquals(open.Window, window);
        }
    }

    private static void Activate(IWindow window)
    {
        foreach (var other in windows.Where(open => open.Window is Window { IsActivated: true } && !ReferenceEquals(open.Window, window)))
        {
            other.Window.Deactivated();
        }

        MakeKey(window);
        if (window is Window { IsActivated: false })
        {
            window.Activated();
        }
    }

    /// <summary>Closes a window as the platform does when its scene disconnects: Destroying, then the scope goes.</summary>
    internal static void Close(IWindow window)
    {
        if (windows.FirstOrDefault(open => ReferenceEquals(open.Window, window)) is not { } open)
        {
            return;
        }

        windows.Remove(open);
        uiApplication!.Disconnect(open.Scene);
        window.Destroying();
        open.Scope.Dispose();
        if (open.UIWindow.IsKeyWindow && windows.LastOrDefault() is { } next)
        {
            Activate(next.Window);
        }
    }

    /// <summary>The layout pass: every view gets a handler, then each window's pages are measured and arranged.</summary>
    private static void Layout()
    {
        foreach (var open in windows.ToArray())
        {
            foreach (var view in StandInConsole.Descendants((IVisualTreeElement)open.Window).OfType<IView>())
            {
                EnsureHandler(view, open.Context);
            }

            var bounds = new Rect(0, 0, open.UIWindow.Frame.Width, open.UIWindow.Frame.Height);
            foreach (var page in ((IVisualTreeElement)open.Window).GetVisualChildren().OfType<Page>())
            {
                Arrange(page, bounds);
            }

            foreach (var view in StandInConsole.Descendants((IVisualTreeElement)open.Window).OfType<IView>())
            {
                if (view.Handler?.PlatformView is UIView platformView && platformView is not StandInView)
                {
                    platformView.Frame = new CoreGraphics.CGRect(view.Frame.X, view.Frame.Y, view.Frame.Width, view.Frame.Height);
                    platformView.LayoutIfNeeded();
                }
            }
        }
    }

    private static void Arrange(Page page, Rect bounds)
    {
        IView view = page;
        view.Measure(bounds.Width, bounds.Height);
        view.Arrange(bounds);
        var shown = page switch
        {
            NavigationPage navigation => navigation.CurrentPage,
            TabbedPage tabbed => tabbed.CurrentPage,
            FlyoutPage flyout => flyout.IsPresented ? flyout.Flyout : flyout.Detail,
            _ => null,
        };
        if (shown is not null)
        {
            Arrange(shown, bounds);
        }
    }

    /// <summary>A view whose handler was registered by the app keeps it; MAUI's own views get the stand-in's handler.</summary>
    private static void EnsureHandler(IView view, IMauiContext context)
    {
        if (view.Handler is not null || failedHandlers.TryGetValue(view, out _))
        {
            return;
        }

        try
        {
            var registered = context.Handlers.GetHandlerType(view.GetType());
            if (registered is not null && registered.Assembly.GetName().Name?.StartsWith("Microsoft.Maui", StringComparison.Ordinal) != true)
            {
                view.ToHandler(context);
                return;
            }

            IViewHandler handler = view is ItemsView ? new StandInItemsViewHandler() : new StandInViewHandler();
            handler.SetMauiContext(context);
            view.Handler = handler;
        }
        catch (Exception ex)
        {
            failedHandlers.Add(view, ex);
            Console.Error.WriteLine($"stand-in: {view.GetType().Name} has no handler: {ex.Message}");
        }
    }

    private sealed record SceneWindow(IWindow Window, UIWindow UIWindow, UIWindowScene Scene, IServiceScope Scope, IMauiContext Context);

    /// <summary>The window scope's services, plus the platform's answers to MAUI's alerts, sheets and prompts.</summary>
    private sealed class WindowServices(IServiceProvider inner) : IKeyedServiceProvider
    {
        public object? GetService(Type serviceType) => inner.GetService(serviceType);

        public object? GetKeyedService(Type serviceType, object? serviceKey) => serviceKey switch
        {
            "Microsoft.Maui.Controls.DisplayAlert" => (Func<Page, AlertArguments, Task<bool>>)StandInConsole.DisplayAlert,
            "Microsoft.Maui.Controls.DisplayActionSheet" => (Func<Page, ActionSheetArguments, Task<string>>)StandInConsole.DisplayActionSheet,
            "Microsoft.Maui.Controls.DisplayPrompt" => (Func<Page, PromptArguments, Task<string>>)StandInConsole.DisplayPrompt,
            _ => (inner as IKeyedServiceProvider)?.GetKeyedService(serviceType, serviceKey),
        };

        public object GetRequiredKeyedService(Type serviceType, object? serviceKey)
            => GetKeyedService(serviceType, serviceKey) ?? throw new InvalidOperationException($"No service {serviceType} for key {serviceKey}.");
    }

    private sealed class StandInApplicationHandler(MauiUIApplicationDelegate appDelegate)
        : ApplicationHandler(Mapper, new CommandMapper<IApplication, ApplicationHandler>(CommandMapper)
        {
            ["OpenWindow"] = (_, _, args) => OpenWindow((args as OpenWindowRequest)?.State),
            ["CloseWindow"] = (_, _, args) => Close((IWindow)args!),
            ["ActivateWindow"] = (_, _, args) => Activate((IWindow)args!),
            ["Terminate"] = (_, _, _) => windows.ToList().ForEach(open => Close(open.Window)),
        })
    {
        protected override object CreatePlatformElement() => appDelegate;
    }

    private sealed class StandInWindowHandler(UIWindow uiWindow)
        : WindowHandler(Mapper, new CommandMapper<IWindow, IWindowHandler>(CommandMapper)
        {
            ["RequestDisplayDensity"] = (_, _, args) => (args as DisplayDensityRequest)?.SetResult(Density),
        })
    {
        protected override object CreatePlatformElement() => uiWindow;
    }
}

/// <summary>The platform view of a MAUI view that has no native control here.</summary>
internal sealed class StandInView : UIView
{
}

/// <summary>
/// The handler of MAUI's own views: layouts and content views measure and arrange their children
/// through MAUI's cross-platform layout, texts are measured with SkiaSharp, explicit sizes win.
/// </summary>
internal sealed class StandInViewHandler() : ViewHandler<IView, UIView>(ViewMapper, ViewCommandMapper)
{
    private static readonly SkiaSharp.SKFont Font = new();

    protected override UIView CreatePlatformView() => new StandInView();

    public override Size GetDesiredSize(double widthConstraint, double heightConstraint)
    {
        var view = VirtualView;
        var width = Dimension.IsExplicitSet(view.Width) ? view.Width : widthConstraint;
        var height = Dimension.IsExplicitSet(view.Height) ? view.Height : heightConstraint;
        var measured = view switch
        {
            ICrossPlatformLayout layout => layout.CrossPlatformMeasure(width, height),
            IText text => MeasureText(text, width),
            _ => Size.Zero,
        };
        return new Size(
            LayoutManager.ResolveConstraints(widthConstraint, view.Width, measured.Width, view.MinimumWidth, view.MaximumWidth),
            LayoutManager.ResolveConstraints(heightConstraint, view.Height, measured.Height, view.MinimumHeight, view.MaximumHeight));
    }

    public override void PlatformArrange(Rect frame)
    {
        PlatformView.Frame = new CoreGraphics.CGRect(frame.X, frame.Y, frame.Width, frame.Height);
        (VirtualView as ICrossPlatformLayout)?.CrossPlatformArrange(new Rect(0, 0, frame.Width, frame.Height));
    }

    /// <summary>One line of the text in its font size, wrapped to the width when longer.</summary>
    private static Size MeasureText(IText text, double widthConstraint)
    {
        var size = text.Font.Size > 0 ? text.Font.Size : 14;
        float width;
        lock (Font)
        {
            Font.Size = (float)size;
            width = Font.MeasureText(text.Text ?? string.Empty);
        }

        var lineHeight = size * 1.25;
        var lines = double.IsInfinity(widthConstraint) || width <= widthConstraint ? 1 : Math.Ceiling(width / widthConstraint);
        return new Size(Math.Min(width, widthConstraint), lines * lineHeight);
    }
}
