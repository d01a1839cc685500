/*
 * Light colour values, one get-only property per IColorSet member, each created once per instance.
 * The channels are given as red, green, blue and an optional alpha, defaulting to 255. Several
 * roles share channels with Accent (0x2F, 0x6B, 0xEA): ActionInfoForeground, InfoForeground,
 * LogProbeFocusedBorder and SelectionBorder. Because Color is a record, those properties compare
 * equal to Accent. ColorTheme reads them all into Values under their property names.
 */
namespace Melreto.Studio.Theming.Themes;

/// <summary>
/// Dark text on white panels.
/// </summary>
public sealed class LightTheme() : ColorTheme("light", "Light", ThemeKind.Light), ITheme
{
    public Color Accent { get; } = new(0x2F, 0x6B, 0xEA);
    public Color AccentLight { get; } = new(0x6E, 0x97, 0xF2);
    public Color ActionBackground { get; } = new(0xF3, 0xF5, 0xF9);
    public Color ActionBorder { get; } = new(0xD4, 0xD9, 0xE3);
    public Color ActionDangerBorder { get; } = new(0xF1, 0xB8, 0xBC);
    public Color ActionDangerForeground { get; } = new(0xC6, 0x2F, 0x3A);
    public Color ActionInfoForeground { get; } = new(0x2F, 0x6B, 0xEA);
    public Color ActionSuccessForeground { get; } = new(0x1E, 0x8E, 0x55);
    public Color ChartAxis { get; } = new(0x9A, 0xA1, 0xB0);
    public Color ChartBackground { get; } = new(0xFA, 0xFB, 0xFD);
    public Color ChartProbe { get; } = new(0xC9, 0x8A, 0x0E);
    public Color ChartTooltipBackground { get; } = new(0xFF, 0xFF, 0xFF);
    public Color Danger { get; } = new(0xD9, 0x3A, 0x45);
    public Color DangerBackground { get; } = new(0xFD, 0xEC, 0xEE);
    /// <summary>
    /// Alpha 0x66 is 102 of 255, 40% opacity, over a dark blue rather than pure black.
    /// </summary>
    public Color DialogScrimBackground { get; } = new(0x0F, 0x17, 0x2A, 0x66);
    public Color Divider { get; } = new(0xE3, 0xE6, 0xEC);
    public Color InfoBackground { get; } = new(0xEA, 0xF1, 0xFE);
    public Color InfoBorder { get; } = new(0xB7, 0xCC, 0xF7);
    public Color InfoForeground { get; } = new(0x2F, 0x6B, 0xEA);
    /// <summary>
    /// Same channels as SidebarSelectionForeground.
    /// </summary>
    public Color InfoForegroundStrong { get; } = new(0x1D, 0x4F, 0xBF);
    public Color InverseTextEnabled { get; } = new(0xFF, 0xFF, 0xFF);
    public Color LogProbeFocusedBorder { get; } = new(0x2F, 0x6B, 0xEA);
    /// <summary>
    /// Alpha 0x26 is 38 of 255, about 15% opacity.
    /// </summary>
    public Color LogProbeFocusedOverlay { get; } = new(0x2F, 0x6B, 0xEA, 0x26);
    public Color LogProbeRangeBorder { get; } = new(0xC9, 0x8A, 0x0E);
    public Color LogProbeRangeOverlay { get; } = new(0xF2, 0xB3, 0x3D, 0x26);
    public Color LogRowErrorBackground { get; } = new(0xFC, 0xEB, 0xEC);
    public Color LogRowEvenBackground { get; } = new(0xFF, 0xFF, 0xFF);
    public Color LogRowFatalBackground { get; } = new(0xF8, 0xD4, 0xD7);
    public Color LogRowOddBackground { get; } = new(0xF7, 0xF8, 0xFA);
    public Color LogRowWarningBackground { get; } = new(0xFF, 0xF6, 0xE0);
    /// <summary>
    /// Same channels as TextEnabled and SidebarToggleSelectedForeground.
    /// </summary>
    public Color LogText { get; } = new(0x1F, 0x24, 0x30);
    public Color PageBackground { get; } = new(0xF5, 0xF6, 0xF8);
    /// <summary>
    /// White, like PanelBackground, set against the slightly grey PageBackground above it.
    /// </summary>
    public Color PageBackgroundContrast { get; } = new(0xFF, 0xFF, 0xFF);
    public Color PanelBackground { get; } = new(0xFF, 0xFF, 0xFF);
    public Color PanelBackgroundSubtle { get; } = new(0xF8, 0xF9, 0xFB);
    public Color PanelBorder { get; } = new(0xE1, 0xE4, 0xEA);
    public Color PerformanceCritical { get; } = new(0xE5, 0x38, 0x3B);
    public Color SelectionBackground { get; } = new(0xE7, 0xEE, 0xFD);
    public Color SelectionBorder { get; } = new(0x2F, 0x6B, 0xEA);
    public Color SidebarForeground { get; } = new(0x3A, 0x41, 0x50);
    public Color SidebarMutedForeground { get; } = new(0x8A, 0x91, 0xA0);
    /// <summary>
    /// Same channels as SelectionBackground; the border below matches InfoBorder.
    /// </summary>
    public Color SidebarSelectionBackground { get; } = new(0xE7, 0xEE, 0xFD);
    public Color SidebarSelectionBorder { get; } = new(0xB7, 0xCC, 0xF7);
    public Color SidebarSelectionForeground { get; } = new(0x1D, 0x4F, 0xBF);
    public Color SidebarToggleBackground { get; } = new(0xEE, 0xF0, 0xF4);
    public Color SidebarToggleForeground { get; } = new(0x5F, 0x66, 0x75);
    public Color SidebarToggleSelectedBackground { get; } = new(0xFF, 0xFF, 0xFF);
    public Color SidebarToggleSelectedForeground { get; } = new(0x1F, 0x24, 0x30);
    public Color Success { get; } = new(0x23, 0xA0, 0x64);
    public Color SuccessBackground { get; } = new(0xE6, 0xF6, 0xEE);
    public Color SuccessBorder { get; } = new(0xA8, 0xDD, 0xC0);
    public Color SuccessForegroundStrong { get; } = new(0x16, 0x79, 0x4A);
    public Color TextEnabled { get; } = new(0x1F, 0x24, 0x30);
    /// <summary>
    /// Same channels as SidebarMutedForeground.
    /// </summary>
    public Color TextMuted { get; } = new(0x8A, 0x91, 0xA0);
    public Color TextSecondary { get; } = new(0x4E, 0x55, 0x64);
    /// <summary>
    /// White with alpha 0, so it is fully transparent.
    /// </summary>
    public Color Transparent { get; } = new(0xFF, 0xFF, 0xFF, 0x00);
    public Color Warning { get; } = new(0xE0, 0x9B, 0x12);
    public Color WarningBackground { get; } = new(0xFF, 0xF4, 0xDC);
    public Color WarningBorder { get; } = new(0xF0, 0xD0, 0x8A);
    public Color WarningForegroundStrong { get; } = new(0xA8, 0x6F, 0x00);
}
