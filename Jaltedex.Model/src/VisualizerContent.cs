using System.Text.Json.Serialization;

namespace Jaltedex.Model;

/// <summary>Audio reactivity. All threshold values are normalized 0…1 magnitudes,
/// so they are portable across aspect ratios and projects.</summary>
public class Reactivity
{
    /// <summary>
    /// Full range by default; effects override this to Bass.
    /// </summary>
    [JsonPropertyName("band")] public ReactiveBand Band { get; set; } = ReactiveBand.FullRange;

    /// <summary>Multiplier applied to the analyzer output before rendering.</summary>
    [JsonPropertyName("sensitivity")] public float Sensitivity { get; set; } = 1f;

    /// <summary>0 = snap to the current frame, 1 = heavily smoothed.</summary>
    [JsonPropertyName("smoothing")] public float Smoothing { get; set; } = 0.35f;
}

/// <summary>Parameters for the bar spectrum: one preset type, a handful of direct knobs.</summary>
public class SpectrumParams
{
    [JsonPropertyName("direction")] public SpectrumDirection Direction { get; set; } = SpectrumDirection.Up;

    /// <summary>
    /// One bar per analyzer bucket drawn; the gap applies between each pair.
    /// </summary>
    [JsonPropertyName("barCount")] public int BarCount { get; set; } = 64;

    /// <summary>Space between bars as a fraction of bar pitch, 0…1.</summary>
    [JsonPropertyName("gap")] public float Gap { get; set; } = 0.25f;

    [JsonPropertyName("style")] public SpectrumBarStyle Style { get; set; } = SpectrumBarStyle.Solid;

    /// <summary>0 = square corners, 1 = fully rounded caps.</summary>
    [JsonPropertyName("cornerRadius")] public float CornerRadius { get; set; } = 0.5f;

    /// <summary>Resting height of a bar at zero amplitude, as a fraction of
    /// the layer height.</summary>
    [JsonPropertyName("floorHeight")] public float FloorHeight { get; set; } = 0.02f;
}

/// <summary>
/// Width and smoothing are normalized, so the waveform looks the same across resolutions.
/// </summary>
public class WaveformParams
{
    /// <summary>Stroke width as a fraction of layer height.</summary>
    [JsonPropertyName("thickness")] public float Thickness { get; set; } = 0.06f;

    /// <summary>0 = raw spikes, 1 = fully smoothed curve.</summary>
    [JsonPropertyName("smoothness")] public float Smoothness { get; set; } = 0.5f;

    [JsonPropertyName("style")] public WaveformStyle Style { get; set; } = WaveformStyle.Mirrored;

    /// <summary>
    /// Number of samples along the curve; higher means finer detail.
    /// </summary>
    [JsonPropertyName("pointCount")] public int PointCount { get; set; } = 160;
}

/// <summary>
/// Both radius and ray length are fractions of the layer's shorter side, so the total reach at full
/// amplitude is 0.45 + 0.35 = 0.8.
/// </summary>
public class CircleParams
{
    [JsonPropertyName("showsArtwork")] public bool ShowsArtwork { get; set; }

    /// <summary>Circle radius as a fraction of the layer's shorter side.</summary>
    [JsonPropertyName("innerRadius")] public float InnerRadius { get; set; } = 0.45f;

    /// <summary>Maximum extra ray length at full amplitude, same units.</summary>
    [JsonPropertyName("rayLength")] public float RayLength { get; set; } = 0.35f;

    [JsonPropertyName("rayCount")] public int RayCount { get; set; } = 96;

    [JsonPropertyName("rayThickness")] public float RayThickness { get; set; } = 0.6f;

    [JsonPropertyName("rotationSpeed")] public float RotationSpeed { get; set; } = 6f;
}

/// <summary>
/// Density is a particle count; ParticleSize is normalized like the other sizes.
/// </summary>
public class SphericalParams
{
    [JsonPropertyName("density")] public int Density { get; set; } = 900;

    [JsonPropertyName("rotationSpeed")] public float RotationSpeed { get; set; } = 12f;

    [JsonPropertyName("displacement")] public float Displacement { get; set; } = 0.28f;

    [JsonPropertyName("particleSize")] public float ParticleSize { get; set; } = 0.006f;
}

public class ProgressParams
{
    [JsonPropertyName("style")] public ProgressBarStyle Style { get; set; } = ProgressBarStyle.Rounded;

    [JsonPropertyName("thickness")] public float Thickness { get; set; } = 0.18f;

    [JsonPropertyName("showsElapsed")] public bool ShowsElapsed { get; set; } = true;

    [JsonPropertyName("showsRemaining")] public bool ShowsRemaining { get; set; } = true;

    /// <summary>
    /// White track at 22% alpha, so the filled progress reads over it.
    /// </summary>
    [JsonPropertyName("trackColor")] public RGBA TrackColor { get; set; } = new(1f, 1f, 1f, 0.22f);

    /// <summary>Size of the elapsed/remaining labels, as a fraction of canvas height.</summary>
    [JsonPropertyName("labelSize")] public float LabelSize { get; set; } = 0.035f;
}

/// <summary>An audio-reactive visualizer. One class with a <see cref="Type"/> switch
/// over per-type parameter blocks: it keeps projects one uniform shape and avoids
/// type-discrimination in the serializer. Inactive blocks keep their defaults.</summary>
public class VisualizerContent : LayerContent
{
    [JsonIgnore]
    public override LayerKind Kind => LayerKind.Visualizer;

    /// <summary>
    /// Defaults to the enum's first member and selects which parameter block below is read.
    /// </summary>
    [JsonPropertyName("type")] public VisualizerType Type { get; set; }

    [JsonPropertyName("reactivity")] public Reactivity Reactivity { get; set; } = new();

    [JsonPropertyName("palette")] public Palette Palette { get; set; } = new();

    /// <summary>
    /// Every block is saved regardless of Type, so switching types and back keeps earlier settings.
    /// </summary>
    [JsonPropertyName("spectrum")] public SpectrumParams Spectrum { get; set; } = new();

    [JsonPropertyName("waveform")] public WaveformParams Waveform { get; set; } = new();

    [JsonPropertyName("circle")] public CircleParams Circle { get; set; } = new();

    [JsonPropertyName("spherical")] public SphericalParams Spherical { get; set; } = new();

    [JsonPropertyName("progress")] public ProgressParams Progress { get; set; } = new();
}
