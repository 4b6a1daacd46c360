using System.Text.Json;
using System.Text.Json.Serialization;

namespace Jaltedex.Model;

/// <summary>
/// FillCanvas is how Project.BackgroundImageLayer finds the background photo.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum MediaFitMode { FillCanvas, Fit, Stretch }

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ImageFilter
{
    /// <summary>
    /// Saved as names, so renaming a filter breaks old projects.
    /// </summary>
    None, Mono, Noir, Vintage, Warm, Cool, Fade, Vivid,
    Sepia, Cyberpunk, Sunset, Forest, Dreamy, Matte, CrossProcess, Infrared,
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum StillMotion { None, KenBurnsIn, KenBurnsOut, Sway, SlowRotate, PulseToBeat }

/// <summary>A still image from the library. A project has exactly one artwork camera:
/// an image whose <see cref="IsArtwork"/> is true.</summary>
public class ImageContent : LayerContent
{
    [JsonIgnore]
    public override LayerKind Kind => LayerKind.Image;

    [JsonPropertyName("media")] public MediaReference Media { get; set; } = new();

    /// <summary>True for the project's one artwork camera.</summary>
    [JsonPropertyName("isArtwork")] public bool IsArtwork { get; set; }

    /// <summary>
    /// The FillCanvas default makes any new image a BackgroundImageLayer candidate until its mode
    /// is changed.
    /// </summary>
    [JsonPropertyName("fitMode")] public MediaFitMode FitMode { get; set; } = MediaFitMode.FillCanvas;

    /// <summary>+1.0 = brighter, -1.0 = darker.</summary>
    [JsonPropertyName("brightness")] public double Brightness { get; set; }

    /// <summary>0…1 blur amount.</summary>
    [JsonPropertyName("blur")] public double Blur { get; set; }

    [JsonPropertyName("filter")] public ImageFilter Filter { get; set; } = ImageFilter.None;

    [JsonPropertyName("motion")] public StillMotion Motion { get; set; } = StillMotion.None;

    /// <summary>Movement per second, as a fraction of the motion's natural travel.
    /// Irrelevant when <see cref="Motion"/> is None.</summary>
    [JsonPropertyName("motionSpeed")] public double MotionSpeed { get; set; }
}

/// <summary>A source video clip ("video loop"). Plays in sync with the project's audio
/// track from the layer's start; loops; its audio is never heard.</summary>
public class VideoContent : LayerContent
{
    [JsonIgnore]
    public override LayerKind Kind => LayerKind.Video;

    /// <summary>
    /// The clip's own audio is never used; the project's audio track drives timing.
    /// </summary>
    [JsonPropertyName("media")] public MediaReference Media { get; set; } = new();

    /// <summary>Playback speed multiplier.</summary>
    [JsonPropertyName("speed")] public double Speed { get; set; } = 1.0;
}
