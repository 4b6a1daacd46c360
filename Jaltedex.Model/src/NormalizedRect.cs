using System.Text.Json.Serialization;

namespace Jaltedex.Model;

/// <summary>A rectangle in canvas space: origin top-left, 0…1 on both axes.</summary>
public readonly record struct NormalizedRect(
    [property: JsonPropertyName("x")] double X,
    [property: JsonPropertyName("y")] double Y,
    [property: JsonPropertyName("width")] double Width,
    [property: JsonPropertyName("height")] double Height)
{
    /// <summary>True when the point lies in the rectangle grown on every side by
    /// <paramref name="inset"/> × the larger edge.</summary>
    public bool Contains(NormalizedPoint p, double inset)
    {
        double grow = inset * Math.Max(Width, Height);
        return p.X >= X - grow && p.X <= X + Width + grow
            && p.Y >= Y - grow && p.Y <= Y + Height + grow;
    }
}
