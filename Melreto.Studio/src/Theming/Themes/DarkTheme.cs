/*
 * Dark colour values, one get-only property per IColorSet member, each created once per instance.
 * The arguments are red, green and blue in hex, with alpha 255 unless a fourth argument is given.
 * ColorTheme reads these properties into Values. Color is a record, so two properties with the
 * same channels compare equal even though they are separate instances. Accent.ToHex() gives
 * "#5B8CFFFF" and Accent.ToHex(false) gives "#5B8CFF".
 */
namespace Melreto.Studio.Theming.Themes;

/// <summary>
/// The default theme: light text on near-black panels.
/// </summary>
public sealed class DarkTheme() : ColorTheme("dark", "Dark", ThemeKind.Dark), ITheme
{
    /// <summary>
    /// The same channels are reused by LogProbeFocusedBorder and, with a lower alpha, by
    /// LogProbeFocusedOverlay.
    /// </summary>
    public Color Accent { get; } = new(0x5B, 0x8C, 0xFF);
    public Color AccentLight { get; } = new(0x8F, 0xB0, 0xFF);
    public Color ActionBackground { get; } = new(0x25, 0x2A, 0x35);
    public Color ActionBorder { get; } = new(0x36, 0x3C, 0x4B);
    public Color ActionDangerBorder { get; } = new(0x6E, 0x2D, 0x35);
    public Color ActionDangerForeground { get; } = new(0xFF, 0x7A, 0x7A);
    public Color ActionInfoForeground { get; } = new(0x82, 0xA8, 0xFF);
    public Color ActionSuccessForeground { get; } = new(0x4F, 0xD1, 0x8C);
    public Color ChartAxis { get; } = new(0x5A, 0x61, 0x73);
    public Color ChartBackground { get; } = new(0x15, 0x18, 0x1F);
    public Color ChartProbe { get; } = new(0xF2, 0xB3, 0x3D);
    public Color ChartTooltipBackground { get; } = new(0x23, 0x27, 0x33);
    public Color Danger { get; } = new(0xF0, 0x54, 0x54);
    public Color DangerBackground { get; } = new(0x3A, 0x1A, 0x1E);
    /// <summary>
    /// Alpha 0x99 is 153 of 255, about 60% opaque black.
    /// </summary>
    public Color DialogScrimBackground { get; } = new(0x00, 0x00, 0x00, 0x99);
    public Color Divider { get; } = new(0x2A, 0x2F, 0x3A);
    public Color InfoBackground { get; } = new(0x16, 0x23, 0x3D);
    public Color InfoBorder { get; } = new(0x2B, 0x4A, 0x80);
    public Color InfoForeground { get; } = new(0x8F, 0xB0, 0xFF);
    public Color InfoForegroundStrong { get; } = new(0xAF, 0xC7, 0xFF);
    public Color InverseTextEnabled { get; } = new(0x0F, 0x11, 0x15);
    public Color LogProbeFocusedBorder { get; } = new(0x5B, 0x8C, 0xFF);
    /// <summary>
    /// Alpha 0x33 is 51 of 255, exactly 20% opacity over the accent blue.
    /// </summary>
    public Color LogProbeFocusedOverlay { get; } = new(0x5B, 0x8C, 0xFF, 0x33);
    public Color LogProbeRangeBorder { get; } = new(0xF2, 0xB3, 0x3D);
    /// <summary>
    /// Alpha 0x26 is 38 of 255, about 15% opacity. The RGB matches ChartProbe, LogProbeRangeBorder
    /// and Warning.
    /// </summary>
    public Color LogProbeRangeOverlay { get; } = new(0xF2, 0xB3, 0x3D, 0x26);
    public Color LogRowErrorBackground { get; } = new(0x35, 0x1B, 0x1F);
    /// <summary>
    /// Equal to ChartBackground, while odd rows use a slightly lighter tone, so alternating rows
    /// differ only a little.
    /// </summary>
    public Color LogRowEvenBackground { get; } = new(0x15, 0x18, 0x1F);
    public Color LogRowFatalBackground { get; } = new(0x4A, 0x16, 0x1B);
    public Color LogRowOddBackground { get; } = new(0x1A, 0x1D, 0x25);
    public Color LogRowWarningBackground { get; } = new(0x2F, 0x27, 0x13);
    public Color LogText { get; } = new(0xD6, 0xDA, 0xE3);
    public Color PageBackground { get; } = new(0x11, 0x13, 0x18);
    public Color PageBackgroundContrast { get; } = new(0x18, 0x1B, 0x22);
    public Color PanelBackground { get; } = new(0x1B, 0x1E, 0x26);
    public Color PanelBackgroundSubtle { get; } = new(0x22, 0x26, 0x31);
    public Color PanelBorder { get; } = new(0x2E, 0x33, 0x40);
    public Color PerformanceCritical { get; } = new(0xFF, 0x4D, 0x4F);
    public Color SelectionBackground { get; } = new(0x1F, 0x2D, 0x4D);
    public Color SelectionBorder { get; } = new(0x4A, 0x72, 0xD9);
    public Color SidebarForeground { get; } = new(0xC9, 0xCD, 0xD8);
    /// <summary>
    /// Same channels as TextMuted.
    /// </summary>
    public Color SidebarMutedForeground { get; } = new(0x7F, 0x86, 0x96);
    public Color SidebarSelectionBackground { get; } = new(0x23, 0x2A, 0x3A);
    public Color SidebarSelectionBorder { get; } = new(0x3A, 0x4A, 0x6E);
    /// <summary>
    /// Pure white is shared with SidebarToggleSelectedForeground.
    /// </summary>
    public Color SidebarSelectionForeground { get; } = new(0xFF, 0xFF, 0xFF);
    public Color SidebarToggleBackground { get; } = new(0x1E, 0x22, 0x2B);
    public Color SidebarToggleForeground { get; } = new(0x9A, 0xA1, 0xB0);
    public Color SidebarToggleSelectedBackground { get; } = new(0x2F, 0x36, 0x48);
    public Color SidebarToggleSelectedForeground { get; } = new(0xFF, 0xFF, 0xFF);
    public Color Success { get; } = new(0x3D, 0xBE, 0x7A);
    public Color SuccessBackground { get; } = new(0x16, 0x30, 0x1F);
    public Color SuccessBorder { get; } = new(0x2A, 0x5C, 0x3E);
    public Color SuccessForegroundStrong { get; } = new(0x5E, 0xE3, 0x9A);
    public Color TextEnabled { get; } = new(0xE8, 0xEA, 0xF0);
    public Color TextMuted { get; } = new(0x7F, 0x86, 0x96);
    public Color TextSecondary { get; } = new(0xB4, 0xB9, 0xC6);
    /// <summary>
    /// Black with alpha 0, so it is fully transparent.
    /// </summary>
    public Color Transparent { get; } = new(0x00, 0x00, 0x00, 0x00);
    public Color Warning { get; } = new(0xF2, 0xB3, 0x3D);
    public Color WarningBackground { get; } = new(0x33, 0x29, 0x0F);
    public Color WarningBorder { get; } = new(0x6B, 0x52, 0x20);
    public Color WarningForegroundStrong { get; } = new(0xFF, 0xCB, 0x66);
}
