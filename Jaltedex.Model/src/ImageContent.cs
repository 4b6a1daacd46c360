/*
 * Holds the settings of image and video layers, each a LayerContent subtype that reports its kind
 * through a property kept out of JSON. Both point at their source through a MediaReference and
 * share the ImageAdjustments bundle of filter and tone values, whose numeric fields start at zero.
 * Image layers add a border, a shadow, still-image motion with an intensity defaulting to 0.5, and
 * a normalized crop. Video layers add looping, muting, a source start offset and a playback rate
 * defaulting to 1.
 */
using System.Text.Json.Serialization;

namespace Jaltedex.Model;

public class ImageAdjustments
{
    [JsonPropertyName("filter")]
    public ImageFilter Filter { get; set; }

    [JsonPropertyName("brightness")]
    public float Brightness { get; set; }

    [JsonPropertyName("contrast")]
    public float Contrast { get; set; }

    [JsonPropertyName("saturation")]
    public float Saturation { get; set; }

    [JsonPropertyName("blur")]
    public float Blur { get; set; }

    [JsonPropertyName("dim")]
    public float Dim { get; set; }
}

public class ImageContent : LayerContent
{
    /// <summary>
    /// The kind comes from the subclass itself, so the contentKind discriminator on LayerContent,
    /// not this property, records it in JSON.
    /// </summary>
    [JsonIgnore]
    public override LayerKind Kind => LayerKind.Image;

    /// <summary>
    /// Starts as an empty reference, so a fresh layer never has a null Media.
    /// </summary>
    [JsonPropertyName("media")]
    public MediaReference Media { get; set; } = new();

    [JsonPropertyName("fitMode")]
    public MediaFitMode FitMode { get; set; }

    [JsonPropertyName("cornerRadius")]
    public float CornerRadius { get; set; }

    [JsonPropertyName("borderWidth")]
    public float BorderWidth { get; set; }

    /// <summary>
    /// Defaults to opaque white, although BorderWidth starts at zero and no border is drawn until
    /// it is widened.
    /// </summary>
    [JsonPropertyName("borderColor")]
    public RGBA BorderColor { get; set; } = RGBA.White;

    [JsonPropertyName("shadow")]
    public ShadowStyle Shadow { get; set; } = new();

    [JsonPropertyName("adjustments")]
    public ImageAdjustments Adjustments { get; set; } = new();

    [JsonPropertyName("motion")]
    public StillMotion Motion { get; set; }

    [JsonPropertyName("motionIntensity")]
    public float MotionIntensity { get; set; } = 0.5f;

    // Normalized source crop, not a screen position. CropSize defaults to
    // Full so a fresh layer shows the whole still until the user crops it.
    [JsonPropertyName("cropOrigin")]
    public NormalizedPoint CropOrigin { get; set; } = NormalizedPoint.Zero;

    [JsonPropertyName("cropSize")]
    public NormalizedSize CropSize { get; set; } = NormalizedSize.Full;

    [JsonPropertyName("isArtwork")]
    public bool IsArtwork { get; set; }
}

public class VideoContent : LayerContent
{
    [JsonIgnore]
    public override LayerKind Kind => LayerKind.Video;

    [JsonPropertyName("media")]
    public MediaReference Media { get; set; } = new();

    [JsonPropertyName("fitMode")]
    public MediaFitMode FitMode { get; set; }

    [JsonPropertyName("loops")]
    public bool Loops { get; set; } = true;

    // Defaults muted; unmuting is an explicit user choice.
    [JsonPropertyName("isMuted")]
    public bool IsMuted { get; set; } = true;

    [JsonPropertyName("sourceStart")]
    public double SourceStart { get; set; }

    [JsonPropertyName("playbackRate")]
    public double PlaybackRate { get; set; } = 1;

    [JsonPropertyName("cornerRadius")]
    public float CornerRadius { get; set; }

    [JsonPropertyName("adjustments")]
    public ImageAdjustments Adjustments { get; set; } = new();
}
