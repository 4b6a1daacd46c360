using System.Text.Json.Serialization;

namespace Jaltedex.Model;

/// <summary>Geometric primitive filled with the shared <see cref="Palette"/>.</summary>
public class ShapeContent : LayerContent
{
    /// <summary>
    /// Not serialized; the "contentKind" discriminator records the layer kind instead.
    /// </summary>
    [JsonIgnore]
    public override LayerKind Kind => LayerKind.Shape;

    /// <summary>
    /// The JSON name "kind" here holds the shape primitive, not the layer kind.
    /// </summary>
    [JsonPropertyName("kind")]
    public ShapeKind ShapeKind { get; set; } = ShapeKind.Rectangle;

    /// <summary>Layer size is in normalized canvas space; the corner radius likewise.</summary>
    [JsonPropertyName("cornerRadius")]
    public float CornerRadius { get; set; }

    [JsonPropertyName("fill")]
    public Palette Fill { get; set; } = new() { Mode = Palette.PaletteMode.Solid, Primary = RGBA.White };

    [JsonPropertyName("strokeColor")]
    public RGBA StrokeColor { get; set; } = RGBA.Clear;

    [JsonPropertyName("strokeWidth")]
    public float StrokeWidth { get; set; }

    /// <summary>
    /// Shapes reuse text's reactivity type, so pulse, shake and glow stay off until IsEnabled is
    /// set.
    /// </summary>
    [JsonPropertyName("reactivity")]
    public TextReactivity Reactivity { get; set; } = new();
}
