using System.Text.Json;
using System.Text.Json.Serialization;

namespace Jaltedex.Model;

/// <summary>The closed set of layer kinds.</summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum LayerKind { Visualizer, Text, Lyrics, Image, Video, Shape, Sticker, Effect }

/// <summary>The content of a layer — one of a closed set of kinds. Project files carry a
/// discriminator (the "type" property name) so new kinds
/// drop in without breaking old projects, and unknown types decode as
/// <see cref="UnknownLayerContent"/> so the project still opens and
/// round-trips losslessly with the missing content preserved raw.</summary>
[JsonConverter(typeof(LayerContentConverter))]
public abstract class LayerContent
{
    /// <summary>Authoritative kind discriminator.</summary>
    [JsonIgnore]
    public abstract LayerKind Kind { get; }
}

/// <summary>Placeholder for content kinds unknown to this build (a newer build, or a
/// platform that does not implement the kind). The payload is stored verbatim and written
/// back as-is, so no projects are destroyed in their sharing.</summary>
public class UnknownLayerContent : LayerContent
{
    /// <summary>
    /// Kind is just the enum default here; use UnknownDiscriminator to identify this content.
    /// </summary>
    [JsonIgnore]
    public override LayerKind Kind => default;

    /// <summary>Raw "type" discriminator from the file.</summary>
    [JsonIgnore]
    public string? UnknownDiscriminator { get; init; }

    /// <summary>The content object verbatim, so the save preserves the layer
    /// exactly, byte for byte</summary>
    [JsonIgnore]
    public JsonElement RawPayload { get; init; }
}
