/*
 * Describes a color scheme of up to three colors and a mode, and samples it along a 0-to-1
 * position. Solid returns the primary color. Gradient2 and AutoFromArtwork both blend primary into
 * secondary. Gradient3 splits the range in half, with secondary at the midpoint. The static
 * presets set only some of the colors and leave the rest at the defaults.
 */
using System;
using System.Text.Json.Serialization;

namespace Jaltedex.Model;

public class Palette
{
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum PaletteMode
    {
        Solid,
        Gradient2,
        Gradient3,
        AutoFromArtwork
    }

    [JsonPropertyName("mode")]
    public PaletteMode Mode { get; set; } = PaletteMode.Gradient2;

    [JsonPropertyName("primary")]
    public RGBA Primary { get; set; } = RGBA.FromHex("#3AA0FF");

    [JsonPropertyName("secondary")]
    public RGBA Secondary { get; set; } = RGBA.FromHex("#FF5FBF");

    [JsonPropertyName("tertiary")]
    public RGBA Tertiary { get; set; } = RGBA.FromHex("#FFD166");

    // Color at position t across the spectrum, 0...1.
    public RGBA ColorAt(float t)
    {
        float clamped = Math.Clamp(t, 0f, 1f);
        return Mode switch
        {
            PaletteMode.Solid => Primary,
            PaletteMode.Gradient2 or PaletteMode.AutoFromArtwork => Primary.Mixed(Secondary, clamped),
            PaletteMode.Gradient3 => clamped < 0.5f
                ? Primary.Mixed(Secondary, clamped * 2f)
                : Secondary.Mixed(Tertiary, (clamped - 0.5f) * 2f),
            _ => Primary
        };
    }

    public static Palette Sunset() => new()
    {
        Mode = PaletteMode.Gradient2,
        Primary = RGBA.FromHex("#FF7A00"),
        Secondary = RGBA.FromHex("#FF2D95"),
    };

    public static Palette Ocean() => new()
    {
        Mode = PaletteMode.Gradient2,
        Primary = RGBA.FromHex("#00C6FB"),
        Secondary = RGBA.FromHex("#005BEA"),
    };

    public static Palette Mono() => new()
    {
        Mode = PaletteMode.Solid,
        Primary = RGBA.White,
        Secondary = RGBA.White,
    };
}
