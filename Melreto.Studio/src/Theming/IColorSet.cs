/*
 * Read-only Color properties that DarkTheme and LightTheme both implement. ColorTheme enumerates
 * this interface's properties by reflection to build Values, so adding one here adds a resource
 * key for every theme, and each theme class must then define it to compile.
 */
namespace Melreto.Studio.Theming;

/// <summary>
/// The colours the views and resources ask a theme for; each property name is also a resource key.
/// </summary>
public interface IColorSet
{
    Color Accent { get; }

    Color AccentLight { get; }

    Color ActionBackground { get; }

    Color ActionBorder { get; }

    Color ActionDangerBorder { get; }

    Color ActionDangerForeground { get; }

    Color ActionInfoForeground { get; }

    Color ActionSuccessForeground { get; }

    Color ChartAxis { get; }

    Color ChartBackground { get; }

    Color ChartProbe { get; }

    Color ChartTooltipBackground { get; }

    Color Danger { get; }

    Color DangerBackground { get; }

    /// <summary>
    /// Both shown themes give this colour a partial alpha, so the content beneath it stays visible.
    /// </summary>
    Color DialogScrimBackground { get; }

    Color Divider { get; }

    Color InfoBackground { get; }

    Color InfoBorder { get; }

    Color InfoForeground { get; }

    Color InfoForegroundStrong { get; }

    Color InverseTextEnabled { get; }

    /// <summary>
    /// Each LogProbe overlay is translucent in both themes, while the matching border next to it is
    /// opaque.
    /// </summary>
    Color LogProbeFocusedBorder { get; }

    Color LogProbeFocusedOverlay { get; }

    Color LogProbeRangeBorder { get; }

    Color LogProbeRangeOverlay { get; }

    Color LogRowErrorBackground { get; }

    Color LogRowEvenBackground { get; }

    Color LogRowFatalBackground { get; }

    Color LogRowOddBackground { get; }

    Color LogRowWarningBackground { get; }

    Color LogText { get; }

    Color PageBackground { get; }

    Color PageBackgroundContrast { get; }

    Color PanelBackground { get; }

    Color PanelBackgroundSubtle { get; }

    Color PanelBorder { get; }

    Color PerformanceCritical { get; }

    Color SelectionBackground { get; }

    Color SelectionBorder { get; }

    Color SidebarForeground { get; }

    Color SidebarMutedForeground { get; }

    Color SidebarSelectionBackground { get; }

    Color SidebarSelectionBorder { get; }

    Color SidebarSelectionForeground { get; }

    Color SidebarToggleBackground { get; }

    Color SidebarToggleForeground { get; }

    Color SidebarToggleSelectedBackground { get; }

    Color SidebarToggleSelectedForeground { get; }

    Color Success { get; }

    Color SuccessBackground { get; }

    Color SuccessBorder { get; }

    Color SuccessForegroundStrong { get; }

    Color TextEnabled { get; }

    Color TextMuted { get; }

    Color TextSecondary { get; }

    /// <summary>
    /// Both themes set alpha 0 here but differ in RGB: black in DarkTheme and white in LightTheme.
    /// </summary>
    Color Transparent { get; }

    Color Warning { get; }

    Color WarningBackground { get; }

    Color WarningBorder { get; }

    Color WarningForegroundStrong { get; }
}
