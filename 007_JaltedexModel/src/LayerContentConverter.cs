using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Jaltedex.Model;

/// <summary>
/// Reads and writes <see cref="LayerContent"/> with the "type" discriminator Jaltedex's
/// project files carry, and decodes unrecognized discriminators as
/// <see cref="UnknownLayerContent"/> instead of throwing, so a project from a newer
/// build opens with the unknown layer's payload preserved verbatim.
/// </summary>
public sealed class LayerContentConverter : JsonConverter<LayerContent>
{
    public override LayerContent Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // ParseValue consumes the whole object, leaving the reader just past it as the serializer
        // expects.
        using var doc = JsonDocument.ParseValue(ref reader);
        var root = doc.RootElement;
        if (!root.TryGetProperty("type", out var typeProp))
            throw new JsonException("LayerContent is missing a \"type\" discriminator.");

        // A null string discriminator falls through to UnknownLayerContent; a non-string value
        // makes GetString throw.
        var discriminator = typeProp.GetString();
        // Clone is required because the document is disposed on return, which would invalidate
        // elements taken from it.
        var payload = root.Clone();

        // Matching is on class names, so renaming a content class turns its saved layers into
        // unknown content.
        var instance = discriminator switch
        {
            nameof(ImageContent) => payload.Deserialize<ImageContent>(options)!,
            nameof(VisualizerContent) => payload.Deserialize<VisualizerContent>(options)!,
            nameof(TextContent) => payload.Deserialize<TextContent>(options)!,
            nameof(LyricsContent) => payload.Deserialize<LyricsContent>(options)!,
            nameof(ShapeContent) => payload.Deserialize<ShapeContent>(options)!,
            nameof(StickerContent) => payload.Deserialize<StickerContent>(options)!,
            nameof(EffectContent) => payload.Deserialize<EffectContent>(options)!,
            _ => (LayerContent)new UnknownLayerContent
            {
                UnknownDiscriminator = discriminator,
                RawPayload = payload,
            },
        };
        return instance;
    }

    public override void Write(Utf8JsonWriter writer, LayerContent value, JsonSerializerOptions options)
    {
        // A raw payload that is not an object falls through to normal serialization.
        if (value is UnknownLayerContent { RawPayload.ValueKind: JsonValueKind.Object } unknown)
        {
            // Round-trip the raw payload exactly; rewrite only the discriminator,
            // which is kept first in the object.
            var node = JsonNode.Parse(unknown.RawPayload.GetRawText())!.AsObject();
            // Remove then insert at index 0 keeps "type" as the first property.
            node.Remove("type");
            node.Insert(0, "type", JsonValue.Create(unknown.UnknownDiscriminator));
            node.WriteTo(writer, options);
            return;
        }

        // Passing the runtime type serializes the subclass's own properties rather than only the
        // abstract base.
        JsonSerializer.Serialize(writer, value, value.GetType(), options);
    }
}
