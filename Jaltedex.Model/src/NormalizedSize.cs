using System.Text.Json.Serialization;

namespace Jaltedex.Model;

/// <summary>A size in canvas space, as a fraction of the canvas on each axis.</summary>
public readonly record struct NormalizedSize(
    [property: JsonPropertyName("width")] double Width,
    [property: JsonPropertyName("height")] double Height)
{
    public static NormalizedSize Full => new(1, 1);

    public static NormalizedSize Interpolate(NormalizedSize a, NormalizedSize b, double t) =>
        new(a.Width + (b.Width - a.Width) * t, a.Height + (b.Height - a.Height) * t);
}
