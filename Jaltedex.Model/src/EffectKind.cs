using System.Text.Json.Serialization;

namespace Jaltedex.Model;

/// <summary>What an effect layer does to the layers below it.</summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum EffectKind { Shake, PulseZoom, Bloom, Grain, VhsGlitch, ChromaticAberration, Vignette, Mirror }
