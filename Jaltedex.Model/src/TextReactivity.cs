using System.Text.Json.Serialization;

namespace Jaltedex.Model;

/// <summary>Audio reactivity for a single text layer. Same band vocabulary as the
/// visualizers, quieter motion by design. Not shared with <see cref="Reactivity"/>
/// — that one carries visualizer-specific defaults; this one is text's own.</summary>
public class TextReactivity
{
    /// <summary>
    /// Off by default; Band, Pulse, Shake and Glow have no effect until this is enabled.
    /// </summary>
    [JsonPropertyName("isEnabled")] public bool IsEnabled { get; set; }

    [JsonPropertyName("band")] public ReactiveBand Band { get; set; } = ReactiveBand.Bass;

    /// <summary>Scale bump at a full beat; 0.12 is a 12% swell on the beat.</summary>
    [JsonPropertyName("pulse")] public double Pulse { get; set; } = 0.12;

    /// <summary>Peak translation jitter, in points.</summary>
    [JsonPropertyName("shake")] public double Shake { get; set; }

    [JsonPropertyName("glow")] public double Glow { get; set; }
}
