using System.Text.Json.Serialization;

namespace Jaltedex.Model;

// Exactly one content type exists on a Layer, modelled as a polymorphic
// hierarchy keyed by the JSON discriminator "contentKind". Serializing a
// subtype that is not registered here fails.
[JsonPolymorphic(TypeDiscriminatorPropertyName = "contentKind", UnknownDerivedTypeHandling = JsonUnknownDerivedTypeHandling.FailSerialization)]
[JsonDerivedType(typeof(VisualizerContent), "visualizer")]
[JsonDerivedType(typeof(TextContent), "text")]
[JsonDerivedType(typeof(LyricsContent), "lyrics")]
[JsonDerivedType(typeof(ImageContent), "image")]
[JsonDerivedType(typeof(VideoContent), "video")]
[JsonDerivedType(typeof(ShapeContent), "shape")]
[JsonDerivedType(typeof(StickerContent), "sticker")]
[JsonDerivedType(typeof(EffectContent), "effect")]
public abstract class LayerContent
{
    [JsonIgnore]
    public abstract LayerKind Kind { get; }
}
