using System.Text.Json;
using System.Text.Json.Serialization;

namespace Jaltedex.Model;

/// <summary>One layer of the scene tree. Every layer shares this transform; the
/// content provides the kind-specific behavior.</summary>
public class Layer
{
    /// <summary>
    /// A new id on construction, replaced on load.
    /// </summary>
    [JsonPropertyName("id")] public Guid Id { get; set; } = Guid.NewGuid();

    [JsonPropertyName("name")] public string Name { get; set; } = "";

    /// <summary>Layer order; the last layer renders on top.</summary>
    [JsonPropertyName("zIndex")] public int ZIndex { get; set; }

    /// <summary>
    /// Hidden overrides the time window entirely.
    /// </summary>
    [JsonPropertyName("isVisible")] public bool IsVisible { get; set; } = true;

    /// <summary>Locks the layer against editing — not content.</summary>
    [JsonPropertyName("isLocked")] public bool IsLocked { get; set; }

    /// <summary>
    /// Opacity is a multiplier: 1.0 is fully opaque.
    /// </summary>
    [JsonPropertyName("opacity")] public double Opacity { get; set; } = 1.0;

    [JsonPropertyName("blendMode")] public BlendMode BlendMode { get; set; } = BlendMode.Normal;

    /// <summary>Normalized canvas space: center, 0…1 on both axes.</summary>
    [JsonPropertyName("position")] public NormalizedPoint Position { get; set; } = NormalizedPoint.Center;

    /// <summary>1.0 = the layer's natural size, for the kind's natural sizing.</summary>
    [JsonPropertyName("scale")] public double Scale { get; set; } = 1.0;

    /// <summary>Degrees.</summary>
    [JsonPropertyName("rotation")] public double Rotation { get; set; }

    /// <summary>null = visible from the start of the video.</summary>
    [JsonPropertyName("startTime")] public double? StartTime { get; set; }

    /// <summary>null = stays on until the video ends.</summary>
    [JsonPropertyName("endTime")] public double? EndTime { get; set; }

    /// <summary>null = visible across the whole project.</summary>
    [JsonPropertyName("sceneID")] public Guid? SceneId { get; set; }

    /// <summary>The kind of content this layer holds.</summary>
    [JsonPropertyName("content")]
    public LayerContent Content { get; set; } = new VisualizerContent();

    /// <summary>Duck-type access: the content, viewed as its generic variant, whenever the
    /// layer is an effect. Null on every non-effect layer.</summary>
    [JsonIgnore] public EffectContent? Effect => Content as EffectContent;

    /// <summary>Duck-type access: the content, viewed as its generic variant, whenever the
    /// layer is a visualizer. Null on every non-visualizer layer.</summary>
    [JsonIgnore] public VisualizerContent? Visualizer => Content as VisualizerContent;

    /// <summary>True for the layer carrying an <see cref="ImageContent"/> flagged
    /// <see cref="ImageContent.IsArtwork"/>.</summary>
    [JsonIgnore] public bool IsArtwork => Content is ImageContent { IsArtwork: true };

    /// <summary>True when the layer should render now, ignoring per-kind content limits.</summary>
    public bool IsVisibleAt(double time) {
        // Checks run in order; a hidden layer returns false before the times are read.
        if (!IsVisible) return false;
        // Inclusive start: time == StartTime is visible.
        if (StartTime is { } start && time < start) return false;
        // Inclusive end: time == EndTime is still visible.
        if (EndTime is { } end && time > end) return false;
        return true;
    }
}
