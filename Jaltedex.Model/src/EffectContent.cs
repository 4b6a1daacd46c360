using System.Text.Json.Serialization;

namespace Jaltedex.Model;

/// <summary>An effect LayerContent. Timeline-scoped; applies to layers below it.</summary>
public class EffectContent : LayerContent
{
    /// <summary>
    /// Not serialized; the "contentKind" discriminator records the layer kind instead.
    /// </summary>
    [JsonIgnore]
    public override LayerKind Kind => LayerKind.Effect;

    /// <summary>What the effect does.</summary>
    [JsonPropertyName("kind")]
    public EffectKind EffectKind { get; set; } = EffectKind.Vignette;

    /// <summary>0 = off, 1 = full effect.</summary>
    [JsonPropertyName("intensity")]
    public float Intensity { get; set; } = 0.5f;

    /// <summary>Which analyzer band drives this effect (reuses the visualizer reactivity type).</summary>
    [JsonPropertyName("reactivity")]
    public Reactivity Reactivity { get; set; } = new() { Band = ReactiveBand.Bass };

}
