/*
 * Represents a straight-alpha color as four float channels that serialize as r, g, b and a. It
 * provides hex parsing and formatting, alpha changes, linear mixing and exact value equality, and
 * each operation returns a new value rather than changing the receiver.
 */
#nullable enable
using System;
using System.Globalization;
using System.Text.Json.Serialization;

namespace Jaltedex.Model;

// Color plus alpha with straight (non-premultiplied) alpha, each channel 0...1.
public struct RGBA : IEquatable<RGBA>
{
    [JsonPropertyName("r")]
    public float R { get; set; }

    [JsonPropertyName("g")]
    public float G { get; set; }

    [JsonPropertyName("b")]
    public float B { get; set; }

    [JsonPropertyName("a")]
    public float A { get; set; }

    public RGBA(float r, float g, float b, float a = 1f)
    {
        R = r;
        G = g;
        B = b;
        A = a;
    }

    public static readonly RGBA Black = new(0f, 0f, 0f, 1f);
    public static readonly RGBA White = new(1f, 1f, 1f, 1f);
    public static readonly RGBA Clear = new(0f, 0f, 0f, 0f);

    // Accepts "#RRGGBB", "RRGGBB", "#RRGGBBAA", "RRGGBBAA".
    // Anything that cannot be parsed yields opaque black rather than throwing,
    // because a malformed project file must still open.
    public static RGBA FromHex(string hex)
    {
        string s = hex.Trim();
        if (s.StartsWith("#"))
            s = s.Substring(1);
        // Whitespace is trimmed and a single leading '#' is removed first; any length other than
        // six or eight, or any non-hex digit, yields Black.
        if ((s.Length != 6 && s.Length != 8) ||
            !uint.TryParse(s, NumberStyles.HexNumber, null, out uint value))
        {
            return Black;
        }

        if (s.Length == 6)
        {
            // Six digits pack red, green and blue from the high byte to the low byte, each divided
            // by 255, with alpha fixed at 1.
            return new RGBA(
                ((value >> 16) & 0xFF) / 255f,
                ((value >> 8) & 0xFF) / 255f,
                (value & 0xFF) / 255f,
                1f);
        }

        // Eight digits carry alpha in the lowest byte, so a final 80 gives 128/255, about 0.502.
        return new RGBA(
            ((value >> 24) & 0xFF) / 255f,
            ((value >> 16) & 0xFF) / 255f,
            ((value >> 8) & 0xFF) / 255f,
            (value & 0xFF) / 255f);
    }

    public readonly string ToHex()
    {
        static int Channel(float value) =>
            (int)Math.Round(Math.Clamp(value, 0f, 1f) * 255f);
        // Channels are clamped, then rounded to two hex digits each, and alpha is not written, so
        // FromHex of this output always returns an opaque color.
        return $"#{Channel(R):X2}{Channel(G):X2}{Channel(B):X2}";
    }

    public readonly RGBA WithAlpha(float alpha) => new(R, G, B, alpha);

    public readonly RGBA MultiplyingAlpha(float factor) => new(R, G, B, A * factor);

    // Linear interpolation between two colors, both in straight-alpha space.
    public readonly RGBA Mixed(RGBA other, float t)
    {
        // Clamping t keeps the result between the two colors, never beyond either one.
        float u = Math.Clamp(t, 0f, 1f);
        return new RGBA(
            R + (other.R - R) * u,
            G + (other.G - G) * u,
            B + (other.B - B) * u,
            A + (other.A - A) * u);
    }

    /// <summary>
    /// Channels are compared exactly, so colors that differ only by rounding error are unequal;
    /// float.Equals treats NaN as equal to NaN.
    /// </summary>
    public bool Equals(RGBA other) =>
        R.Equals(other.R) && G.Equals(other.G) && B.Equals(other.B) && A.Equals(other.A);

    public override bool Equals(object? obj) => obj is RGBA other && Equals(other);

    public override int GetHashCode() => HashCode.Combine(R, G, B, A);
}
