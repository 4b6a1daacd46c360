/*
 * Maps each image filter to a fixed color matrix of three rows, each holding three channel weights
 * and an offset for one output channel. The matrices are readonly structs built on each call, and
 * None or any unlisted filter yields the identity.
 */
using System.Numerics;
using Jaltedex.Model;

namespace Jaltedex.Core.Rendering;

/// <summary>
/// One row of a color matrix: three channel weights plus a constant offset.
/// </summary>
public readonly struct ColorMatrixRow
{
    public readonly float X, Y, Z, W;
    public ColorMatrixRow(float x, float y, float z, float w) { X = x; Y = y; Z = z; W = w; }
}

/// <summary>
/// Rows R, G and B each produce one output channel from the input red, green and blue.
/// </summary>
public readonly struct ColorMatrix
{
    public readonly ColorMatrixRow R, G, B;
    public ColorMatrix(ColorMatrixRow r, ColorMatrixRow g, ColorMatrixRow b) { R = r; G = g; B = b; }

    /// <summary>
    /// Each row weights only its own channel by 1 and adds no offset, so every color passes through
    /// unchanged.
    /// </summary>
    public static readonly ColorMatrix Identity = new(
        new ColorMatrixRow(1, 0, 0, 0),
        new ColorMatrixRow(0, 1, 0, 0),
        new ColorMatrixRow(0, 0, 1, 0));
}

public static class ColorGrading
{
    /// <summary>
    /// These three weights sum to 1.0, so under Mono white (1,1,1) stays 1 in every channel, and
    /// because all three Mono rows are identical every output channel gets the same gray.
    /// </summary>
    private const float LumaR = 0.2126f;
    private const float LumaG = 0.7152f;
    private const float LumaB = 0.0722f;

    /// <summary>
    /// In Vivid each row sums to 1.0 (1.18 - 0.09 - 0.09), so a gray of 0.5 stays 0.5 while
    /// differences between channels grow: pure red (1,0,0) becomes (1.18, -0.09, -0.09). In Matte,
    /// black (0,0,0) comes out as just the offsets, (0.08, 0.08, 0.07), which lifts the shadows.
    /// </summary>
    public static ColorMatrix Matrix(ImageFilter filter) => filter switch
    {
        ImageFilter.None => ColorMatrix.Identity,

        ImageFilter.Mono => new(
            new(LumaR, LumaG, LumaB, 0),
            new(LumaR, LumaG, LumaB, 0),
            new(LumaR, LumaG, LumaB, 0)),

        ImageFilter.CrossProcess => new(
            new(0.24448998f, 0.82247996f, 0.08303f, -0.06f),
            new(0.24448998f, 0.82247996f, 0.08303f, -0.06f),
            new(0.25512f, 0.85824007f, 0.08664f, -0.04f)),

        ImageFilter.Sepia => new(
            new(0.393f, 0.769f, 0.189f, 0.0f),
            new(0.349f, 0.686f, 0.168f, 0.0f),
            new(0.272f, 0.534f, 0.131f, 0.0f)),

        // Faded blacks, slightly desaturated.
        ImageFilter.Vintage => new(
            new(0.62f, 0.32f, 0.12f, 0.06f),
            new(0.22f, 0.68f, 0.12f, 0.04f),
            new(0.18f, 0.26f, 0.58f, 0.06f)),

        ImageFilter.Warm => new(
            new(1.08f, 0.05f, 0.0f, 0.02f),
            new(0.0f, 1.02f, 0.0f, 0.0f),
            new(0.0f, 0.0f, 0.92f, -0.01f)),

        ImageFilter.Cool => new(
            new(0.92f, 0.0f, 0.0f, -0.01f),
            new(0.0f, 1.0f, 0.03f, 0.0f),
            new(0.0f, 0.04f, 1.1f, 0.02f)),

        ImageFilter.Noir => new(
            new(0.86f, 0.06f, 0.06f, 0.09f),
            new(0.06f, 0.86f, 0.06f, 0.09f),
            new(0.06f, 0.06f, 0.86f, 0.10f)),

        ImageFilter.Vivid => new(
            new(1.18f, -0.09f, -0.09f, 0.0f),
            new(-0.09f, 1.18f, -0.09f, 0.0f),
            new(-0.09f, -0.09f, 1.18f, 0.0f)),

        ImageFilter.Dreamy => new(
            new(1.05f, 0.0f, 0.28f, -0.02f),
            new(0.0f, 0.86f, 0.16f, 0.0f),
            new(0.22f, 0.06f, 1.15f, 0.03f)),

        ImageFilter.Sunset => new(
            new(1.15f, 0.12f, 0.0f, 0.03f),
            new(0.04f, 0.94f, 0.02f, 0.0f),
            new(0.0f, 0.02f, 0.82f, 0.0f)),

        ImageFilter.Forest => new(
            new(0.84f, 0.08f, 0.0f, 0.0f),
            new(0.02f, 1.12f, 0.04f, 0.01f),
            new(0.0f, 0.06f, 0.88f, 0.0f)),

        // Faded, warm-lifted shadows.
        ImageFilter.Fade => new(
            new(0.96f, 0.12f, 0.08f, 0.05f),
            new(0.06f, 0.94f, 0.12f, 0.05f),
            new(0.10f, 0.10f, 1.02f, 0.06f)),

        ImageFilter.Matte => new(
            new(0.88f, 0.04f, 0.04f, 0.08f),
            new(0.04f, 0.88f, 0.04f, 0.08f),
            new(0.04f, 0.04f, 0.90f, 0.07f)),

        // Push red toward magenta, pull green.
        ImageFilter.Cyberpunk => new(
            new(1.12f, -0.06f, 0.06f, -0.02f),
            new(-0.04f, 1.06f, 0.10f, 0.01f),
            new(0.12f, -0.08f, 0.94f, 0.04f)),

        // Mostly-opposite hue swap.
        ImageFilter.Infrared => new(
            new(0.10f, 1.05f, 0.10f, 0.0f),
            new(0.30f, 0.30f, 0.55f, 0.0f),
            new(0.95f, 0.10f, 0.10f, 0.0f)),

        _ => ColorMatrix.Identity,
    };
}
