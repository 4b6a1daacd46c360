using System;
using System.Text.Json.Serialization;

namespace Jaltedex.Model;

public class Layer
{
    [JsonPropertyName("id")]
    public Guid Id { get; set; } = Guid.NewGuid();

    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("content")]
    // Polymorphic (per LayerContent's [JsonDerivedType]), so the base type is
    // declared here and each subtype carries its own kind-specific settings.
    public LayerContent Content { get; set; } = new VisualizerContent();

    [JsonPropertyName("transform")]
    public LayerTransform Transform { get; set; } = LayerTransform.FullCanvas();

    [JsonPropertyName("opacity")]
    public double Opacity { get; set; } = 1.0;

    /// <summary>
    /// Left at the enum's default value when absent from JSON.
    /// </summary>
    [JsonPropertyName("blendMode")]
    public BlendMode BlendMode { get; set; }

    [JsonPropertyName("timeRange")]
    public LayerTimeRange TimeRange { get; set; } = LayerTimeRange.Whole();

    [JsonPropertyName("keyframes")]
    public KeyframeTrackSet Keyframes { get; set; } = new();

    [JsonPropertyName("isHidden")]
    public bool IsHidden { get; set; }

    [JsonPropertyName("isLocked")]
    public bool IsLocked { get; set; }

    // The scene this layer belongs to; null means visible across the whole project.
    [JsonPropertyName("sceneID")]
    public Guid? SceneId { get; set; }

    [JsonIgnore]
    public LayerKind Kind => Content.Kind;

    public LayerTransform ResolvedTransform(double time) => Keyframes.ResolvedTransform(time, Transform);

    /// <summary>
    /// Keyframed opacity is clamped before the time-range fade is applied, so out-of-range
    /// keyframes cannot undo a fade.
    /// </summary>
    public double ResolvedOpacity(double time) =>
        Math.Clamp(Keyframes.ResolvedOpacity(time, Opacity), 0, 1) * TimeRange.OpacityMultiplier(time);

    /// <summary>
    /// The small threshold treats an almost invisible fade as hidden.
    /// </summary>
    public bool IsVisibleAt(double time) => !IsHidden && ResolvedOpacity(time) > 0.001;
}
