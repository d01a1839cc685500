/*
 * Connects the cross-platform LogView control to the Mac Catalyst LogTableView. The mapper ties
 * each of the five LogView properties to a matching setter on the native view, so a property
 * change is pushed to the platform control. The native view is created with the virtual view, and
 * it is disposed when the handler disconnects.
 */
using Melreto.Studio.Controls;
using Melreto.Studio.Platforms.MacCatalyst.Views.LogViewer;
using Microsoft.Maui.Handlers;

namespace Melreto.Studio.Handlers;

internal sealed class LogViewHandler : ViewHandler<LogView, LogTableView>
{
    private static readonly PropertyMapper<LogView, LogViewHandler> Mapper = new(ViewMapper)
    {
        [nameof(LogView.LogSource)] = MapLogSource,
        [nameof(LogView.Position)] = MapPosition,
        [nameof(LogView.ProbeRange)] = MapProbeRange,
        [nameof(LogView.LogEntryScrollMode)] = MapLogEntryScrollMode,
        [nameof(LogView.LogTimeFormat)] = MapLogTimeFormat
    };

    public LogViewHandler()
        : base(Mapper)
    {
    }

    protected override LogTableView CreatePlatformView()
        => new(VirtualView);

    /// <summary>
    /// The native view is disposed before base disconnection, so it must not be used again after
    /// this point.
    /// </summary>
    protected override void DisconnectHandler(LogTableView platformView)
    {
        platformView.Dispose();
        base.DisconnectHandler(platformView);
    }

    /// <summary>
    /// The null-conditional skips the update while no platform view exists yet.
    /// </summary>
    private static void MapLogSource(LogViewHandler handler, LogView view)
        => handler.PlatformView?.SetLogSource(view.LogSource);

    private static void MapPosition(LogViewHandler handler, LogView view)
        => handler.PlatformView?.SetPosition(view.Position);

    private static void MapProbeRange(LogViewHandler handler, LogView view)
        => handler.PlatformView?.SetProbeRange(view.ProbeRange);

    private static void MapLogEntryScrollMode(LogViewHandler handler, LogView view)
        => handler.PlatformView?.SetScrollMode(view.LogEntryScrollMode);

    private static void MapLogTimeFormat(LogViewHandler handler, LogView view)
        => handler.PlatformView?.SetTimeFormat(view.LogTimeFormat);
}
