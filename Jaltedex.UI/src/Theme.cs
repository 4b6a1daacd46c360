/*
 * Holds the app's fixed palette as opaque colour tokens, with shared toolbar and status-strip
 * heights. It also wraps any colour in a SolidColorBrush, optionally with opacity, so UI code can
 * build brushes from these tokens.
 */
using Windows.UI;
using Microsoft.UI.Xaml.Media;

namespace Jaltedex.UI;

/// <summary>Shared colour tokens.</summary>
public static class Theme
{
    public const double ToolbarHeight = 44;
    public const double StatusStripHeight = 24;

    /// <summary>
    /// Each call returns a new brush, so a caller can change its instance without affecting brushes
    /// built elsewhere.
    /// </summary>
    public static SolidColorBrush Brush(Color color) => new(color);
    /// <summary>
    /// Opacity is set on the brush, not the colour, so Brush(Accent, 0.5) draws Accent at half
    /// strength while the stored token stays unchanged.
    /// </summary>
    public static SolidColorBrush Brush(Color color, double opacity) => new(color) { Opacity = opacity };

    /// <summary>
    /// Alpha is fixed at 255, so every token below is fully opaque, and translucency comes only
    /// from the brush overload.
    /// </summary>
    private static Color FromHex(byte r, byte g, byte b) => Color.FromArgb(255, r, g, b);

    public static readonly Color Window = FromHex(0x14, 0x14, 0x1C);
    public static readonly Color Deep = FromHex(0x0F, 0x0F, 0x14);
    public static readonly Color Panel = FromHex(0x19, 0x19, 0x22);
    public static readonly Color Surface = FromHex(0x1E, 0x1E, 0x26);
    public static readonly Color SurfaceHigh = FromHex(0x24, 0x24, 0x2E);
    public static readonly Color Selected = FromHex(0x28, 0x46, 0x6E);
    public static readonly Color Dialog = FromHex(0x20, 0x20, 0x28);
    public static readonly Color ControlFill = FromHex(0x2A, 0x2A, 0x33);
    public static readonly Color ControlBorder = FromHex(0x3A, 0x3A, 0x44);

    /// <summary>
    /// Text tones step down in brightness from Text (0xF3) to TextDisabled (0x5C).
    /// </summary>
    public static readonly Color Text = FromHex(0xF3, 0xF3, 0xF7);
    public static readonly Color TextSecondary = FromHex(0xA9, 0xA9, 0xB3);
    public static readonly Color TextTertiary = FromHex(0x8A, 0x8A, 0x96);
    public static readonly Color TextDisabled = FromHex(0x5C, 0x5C, 0x66);

    public static readonly Color Accent = FromHex(0x2F, 0x6D, 0xBF);
    public static readonly Color AccentHover = FromHex(0x3A, 0x7B, 0xD0);
    public static readonly Color Bright = FromHex(0x3A, 0xA0, 0xFF);
    public static readonly Color Link = FromHex(0x5B, 0xB0, 0xFF);
    public static readonly Color Pink = FromHex(0xFF, 0x5F, 0xBF);
    public static readonly Color Error = FromHex(0xFF, 0x78, 0x78);

    public static readonly Color Playhead = FromHex(0xE5, 0x48, 0x4D);
    public static readonly Color Track = FromHex(0x37, 0x37, 0x3F);
    public static readonly Color Locked = FromHex(0xFF, 0xA5, 0x3A);
}
