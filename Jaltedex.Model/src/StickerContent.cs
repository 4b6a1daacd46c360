using System.Text.Json.Serialization;

namespace Jaltedex.Model;

/// <summary>Emoji or catalog symbol.</summary>
public class StickerContent : LayerContent
{
    /// <summary>
    /// Computed from the class and never written to JSON.
    /// </summary>
    [JsonIgnore]
    public override LayerKind Kind => LayerKind.Sticker;

    /// <summary>Catalog id (emoji string or symbol token); rendering lives in the runtime.</summary>
    [JsonPropertyName("catalogID")]
    public string CatalogId { get; set; } = "music.note";

    [JsonPropertyName("tint")]
    public RGBA Tint { get; set; } = RGBA.White;

    /// <summary>
    /// Stickers share text's reactivity type, which is disabled by default.
    /// </summary>
    [JsonPropertyName("reactivity")]
    public TextReactivity Reactivity { get; set; } = new();
}
