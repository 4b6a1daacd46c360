/*
 * Places a layer by center point, size and rotation in normalized canvas units. Bounds converts
 * the center and size into a top-left rectangle, and the defaults are centered and full-size.
 */
using System.Text.Json.Serialization;

namespace Jaltedex.Model;

public class LayerTransform
{
    [JsonPropertyName("position")]
    public NormalizedPoint Position { get; set; } = NormalizedPoint.Center;

    [JsonPropertyName("size")]
    public NormalizedSize Size { get; set; } = NormalizedSize.Full;

    [JsonPropertyName("rotation")]
    public double Rotation { get; set; }

    public static LayerTransform FullCanvas() => new();

    [JsonIgnore]
    public NormalizedRect Bounds => new(
        Position.X - Size.Width / 2.0,
        Position.Y - Size.Height / 2.0,
        Size.Width,
        Size.Height);
}
