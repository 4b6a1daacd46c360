/*
 * An immutable point in canvas space, written to JSON as "x" and "y", with fixed centre and origin
 * values, shifting, and linear blending between two points.
 */
using System.Text.Json.Serialization;

namespace Jaltedex.Model;

/// <summary>A point in canvas space: 0…1 on both axes, origin top-left.</summary>
public readonly record struct NormalizedPoint(
    [property: JsonPropertyName("x")] double X,
    [property: JsonPropertyName("y")] double Y)
{
    public static NormalizedPoint Center => new(0.5, 0.5);

    public static NormalizedPoint Zero => new(0, 0);

    public NormalizedPoint Offset(double dx, double dy) => new(X + dx, Y + dy);

    /// <summary>
    /// t is not clamped: t = 0 gives a, t = 1 gives b, and t = 1.5 from (0, 0) to (1, 0) gives
    /// (1.5, 0).
    /// </summary>
    public static NormalizedPoint Interpolate(NormalizedPoint a, NormalizedPoint b, double t) =>
        new(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t);
}
